/*
 * Recognises archive file names made of a database name, a date, a time and a kind, joined by
 * underscores and ending in .zip, and builds an ArchiveName from a match. The timestamp is parsed
 * exactly, and a name that does not fit yields null instead of an exception.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace MiriTo.Core.Archive;

/// <summary>
/// MiriTo's archive naming: <c>{Database}_{yyyyMMdd_HHmmss}_{full|diff|log}.zip</c>.
/// </summary>
public sealed partial class ArchiveName
{
    public required string Path { get; init; }
    public required string Database { get; init; }
    public required DateTime TakenAt { get; init; }
    public required string Kind { get; init; }

    /// <summary>
    /// The greedy db group backtracks to the last date-time-kind run, so database names containing
    /// underscores survive; a trailing _digits counter before .zip is allowed.
    /// </summary>
    [GeneratedRegex(@"^(?<db>.+)_(?<date>\d{8})_(?<time>\d{6})_(?<kind>full|diff|log)(_\d+)?\.zip$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Pattern();

    public static ArchiveName? Parse(string path)
    {
        var match = Pattern().Match(System.IO.Path.GetFileName(path));
        if (!match.Success)
        {
            return null;
        }

        if (!DateTime.TryParseExact(
                match.Groups["date"].Value + match.Groups["time"].Value,
                "yyyyMMddHHmmss",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var takenAt))
        {
            return null;
        }

        return new ArchiveName
        {
            Path = path,
            Database = match.Groups["db"].Value,
            TakenAt = takenAt,
            Kind = match.Groups["kind"].Value.ToLowerInvariant(),
        };
    }
}
