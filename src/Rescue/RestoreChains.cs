/*
 * Sorts archive names into restore groups keyed by each file's full folder path and its database,
 * both compared case-insensitively. Groups are ordered by database, then folder, and each group's
 * archives oldest first. From that ordered list it works out the chain a restore would replay.
 * Relative paths resolve against the current directory before grouping, so the same files reached
 * through different relative paths still land together.
 */
using MiriTo.Core.Archive;

namespace MiriTo.Rescue;

/// <summary>
/// Several archives can share one folder, for one database or for several, so a bare “oldest archive”
/// can pick the wrong chain. Chains are therefore assembled per database: the archives
/// that belong together and the order that replaying them means.
/// </summary>
public static class RestoreChains
{
    /// <summary>Archives that belong together, oldest first. <c>Chain</c> is what an actual restore replays.</summary>
    public sealed record Group(string Folder, string Database, IReadOnlyList<ArchiveName> Archives, IReadOnlyList<ArchiveName> Chain);

    /// <summary>
    /// Groups by <b>database and folder</b>: restoring one database from a shared folder never looks at
    /// another database's archives.
    /// </summary>
    public static List<Group> Build(IEnumerable<ArchiveName> archives) =>
        archives.GroupBy(a => (Folder: Path.GetDirectoryName(Path.GetFullPath(a.Path)) ?? "", a.Database), FolderAndName.Instance)
                .OrderBy(g => g.Key.Database, StringComparer.OrdinalIgnoreCase)
                .ThenBy(g => g.Key.Folder, StringComparer.OrdinalIgnoreCase)
                .Select(g => { var ordered = g.OrderBy(a => a.TakenAt).ToList(); return new Group(g.Key.Folder, g.Key.Database, ordered, ChainOf(ordered)); })
                .ToList();

    /// <summary>
    /// Newest full, then the newest differential taken after it, then the logs taken after whichever
    /// of the two comes last.
    /// </summary>
    private static List<ArchiveName> ChainOf(List<ArchiveName> ordered)
    {
        // Kinds are compared as exact lowercase strings, so "Full" would not count. Because the
        // list is oldest first, the last match is the newest.
        var newestFull = ordered.LastOrDefault(a => a.Kind == "full");
        // A group with only differentials or logs has nothing to build on, so its chain is empty.
        if (newestFull is null) return [];

        var chain = new List<ArchiveName> { newestFull };
        // TakeLast(1) keeps only the newest differential after the full. For example, full Mon,
        // diff Tue, diff Wed gives full Mon, diff Wed.
        chain.AddRange(ordered.Where(a => a.Kind == "diff" && a.TakenAt > newestFull.TakenAt)
                              .OrderBy(a => a.TakenAt).TakeLast(1));
        // chain[^1] is the differential if one was added, otherwise the full. Continuing the
        // example, logs Tue, Wed 18:00 and Thu give Wed 18:00 and Thu. A log stamped exactly at
        // the chain's last time is left out, because the comparison is strict.
        chain.AddRange(ordered.Where(a => a.Kind == "log"
                                          && a.TakenAt > chain[^1].TakenAt)
                              .OrderBy(a => a.TakenAt));
        return chain;
    }

    /// <summary>Two (folder, database) groups collide only when the folder is the same and the database is the same.</summary>
    private sealed class FolderAndName : IEqualityComparer<(string Folder, string Database)>
    {
        public static readonly FolderAndName Instance = new();

        public bool Equals((string Folder, string Database) x, (string Folder, string Database) y) =>
            StringComparer.OrdinalIgnoreCase.Equals(x.Folder, y.Folder)
            && StringComparer.OrdinalIgnoreCase.Equals(x.Database, y.Database);

        /// <summary>
        /// Hashes each part with the same case-insensitive comparer that Equals uses, so keys that
        /// are equal also hash equal.
        /// </summary>
        public int GetHashCode((string Folder, string Database) key) =>
            HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(key.Folder),
                             StringComparer.OrdinalIgnoreCase.GetHashCode(key.Database));
    }
}
