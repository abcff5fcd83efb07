using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ICSharpCode.SharpZipLib.Zip;

// The commands write to the one Console, which the tests capture in turn.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MiriTo.Rescue.Tests;

/// <summary>
/// Archives the tests write themselves, AES-256 (or AES-128) with SharpZipLib, so the reader is
/// checked against a writer that is not its own; and the tool run as a person runs it, with what it
/// prints.
/// </summary>
public static class Archives
{
    public const string Password = "correct horse battery";

    public static string Zip(string path, params (string Name, byte[] Bytes)[] entries) => Zip(path, 256, entries);

    public static string Zip(string path, int aesKeySize, params (string Name, byte[] Bytes)[] entries)
    {
        using var zip = new ZipOutputStream(File.Create(path)) { Password = Password };
        foreach (var (name, bytes) in entries)
        {
            zip.PutNextEntry(new ZipEntry(name) { AESKeySize = aesKeySize, DateTime = new DateTime(2026, 9, 1, 2, 0, 0) });
            zip.Write(bytes);
            zip.CloseEntry();
        }
        return path;
    }

    /// <summary>
    /// A file set: the manifest and each file. A file the manifest does not list yet is listed with
    /// its real size and SHA-256.
    /// </summary>
    public static string FileSet(string path, FileSets.Manifest manifest, params (string Entry, string Text)[] files)
    {
        foreach (var (entry, text) in files.Where(f => !manifest.Files.Any(l => l.Entry == f.Entry)))
            manifest.Files.Add(Listed(entry, text));
        return Zip(path, [(FileSets.ManifestEntry, JsonSerializer.SerializeToUtf8Bytes(manifest)),
                          .. files.Select(f => (f.Entry, Encoding.UTF8.GetBytes(f.Text)))]);
    }

    public static FileSets.FileEntry Listed(string entry, string text, string? inArchive = null)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        return new FileSets.FileEntry
        {
            Entry = entry, Size = bytes.Length, In = inArchive,
            Sha256 = Convert.ToHexString(SHA256.HashData(bytes)),
            ModifiedUtc = new DateTime(2026, 8, 30, 12, 0, 0, DateTimeKind.Utc),
        };
    }

    public static FileSets.Manifest Full(string token) => new()
    {
        Format = FileSets.FormatId, Kind = "full", Token = token, Set = "Office", Machine = "FRONTDESK",
        CreatedUtc = new DateTime(2026, 9, 1, 2, 0, 0, DateTimeKind.Utc),
    };

    public static async Task<(int Code, string Out, string Error)> RunAsync(params string[] args)
    {
        TextWriter stdout = Console.Out, stderr = Console.Error;
        StringWriter output = new(), error = new();
        Console.SetOut(output);
        Console.SetError(error);
        try
        {
            int code = await Cli.RunAsync(args);
            return (code, output.ToString(), error.ToString());
        }
        finally
        {
            Console.SetOut(stdout);
            Console.SetError(stderr);
        }
    }
}

/// <summary>A folder of its own for each test, gone afterwards.</summary>
public abstract class InScratchFolder : IDisposable
{
    protected string Folder { get; } = Directory.CreateTempSubdirectory("mirito-rescue-").FullName;

    protected string At(string name) => Path.Combine(Folder, name);

    public void Dispose() => Directory.Delete(Folder, recursive: true);
}
