/*
 * Runs each command as a person would, through Archives.RunAsync, on archives the tests write with
 * SharpZipLib into a scratch folder of their own. Each test checks the exit code and what was
 * printed or written. A database backup here is a plain zip of one or more entries, and a file set
 * is a zip that carries a manifest listing each file. The tests all share one Console, which is
 * why the assembly runs them one at a time.
 */
using System.Security.Cryptography;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using static MiriTo.Rescue.Tests.Archives;

namespace MiriTo.Rescue.Tests;

/// <summary>Each command as a person runs it, on archives written for the purpose.</summary>
public sealed class CommandTests : InScratchFolder
{
    /// <summary>
    /// This is 500 copies of a 30-byte line, 15,000 bytes in all, so it spans many 16-byte AES
    /// counter blocks.
    /// </summary>
    private static readonly byte[] Dump = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("INSERT INTO Sales VALUES (1);\n", 500)));

    /// <summary>
    /// Both key sizes are run because the salt length, 8 or 16 bytes, sets which key the reader
    /// derives.
    /// </summary>
    [Theory]
    [InlineData(256)]
    [InlineData(128)]
    public async Task Open_writes_a_database_backups_dump_beside_it(int aesKeySize)
    {
        string archive = Zip(At("Sales_20260901_020000_full.zip"), aesKeySize, ("Sales.bak", Dump));

        // No -o is given, so the dump goes beside the archive, in the scratch folder.
        var (code, output, _) = await RunAsync("open", archive, "-p", Password);

        Assert.Equal(Cli.Ok, code);
        Assert.Equal(Dump, File.ReadAllBytes(At("Sales.bak")));
        Assert.Contains(At("Sales.bak"), output);
    }

    [Fact]
    public async Task Open_brings_a_file_set_back_under_the_out_folder()
    {
        // Full("T1") lists no files, so FileSet adds each one with its real size and SHA-256.
        string archive = FileSet(At("Office_20260901_020000_full.zip"), Full("T1"),
            ("D/Data/a.txt", "alpha"), ("D/Data/sub/b.txt", "bravo"));

        var (code, output, _) = await RunAsync("open", archive, "-p", Password, "-o", At("out"));

        Assert.Equal(Cli.Ok, code);
        Assert.Equal("alpha", File.ReadAllText(At("out/D/Data/a.txt")));
        Assert.Equal("bravo", File.ReadAllText(At("out/D/Data/sub/b.txt")));
        // The time comes from the manifest's ModifiedUtc (30 August), not from the zip entry's own
        // 1 September stamp.
        Assert.Equal(new DateTime(2026, 8, 30, 12, 0, 0, DateTimeKind.Utc), File.GetLastWriteTimeUtc(At("out/D/Data/a.txt")));
        Assert.Contains("2 files written", output);
    }

    [Fact]
    public async Task List_shows_a_database_backups_entries_without_a_password()
    {
        string archive = Zip(At("Sales_20260901_020000_full.zip"), ("Sales.bak", Dump), ("Sales.log", [1, 2, 3]));

        // No -p is given, and the encrypted entries are still listed, because list reads a
        // database backup's names without a password.
        var (code, output, _) = await RunAsync("list", archive, "--bare");

        Assert.Equal(Cli.Ok, code);
        // Removing empty entries drops the piece after the last newline.
        Assert.Equal(["Sales.bak", "Sales.log"], output.Split('\n', StringSplitOptions.RemoveEmptyEntries));
    }

    [Fact]
    public async Task List_shows_a_file_set_by_where_each_file_was_taken_from()
    {
        var manifest = Full("T1");
        manifest.SkippedItems.Add(new FileSets.Skipped { Path = @"D:\Data\locked.pst", Reason = "in use by another program" });
        string archive = FileSet(At("Office_20260901_020000_full.zip"), manifest,
            ("D/Data/a.txt", "alpha"), ("D/Docs/b.txt", "bravo!"), ("D/Data/c.txt", "charlie"));

        var (code, output, _) = await RunAsync("list", archive, "-p", Password);

        Assert.Equal(Cli.Ok, code);
        Assert.Contains("Office on FRONTDESK", output);
        Assert.Contains("full", output);
        // Headings are the original folders, such as D:\Data.
        int data = output.IndexOf("D:\\Data\n", StringComparison.Ordinal), docs = output.IndexOf("D:\\Docs\n", StringComparison.Ordinal);
        Assert.True(data >= 0 && docs > data, output);
        // c.txt is given third, but it must appear under D:\Data, between the two headings,
        // because files are grouped by source folder.
        Assert.InRange(output.IndexOf(@"D:\Data\c.txt", StringComparison.Ordinal), data, docs);
        Assert.Contains(@"D:\Data\locked.pst: in use by another program", output);
        // The total is 5 + 6 + 7 bytes for alpha, bravo! and charlie.
        Assert.Contains("3 files, 18 B", output);
    }

    [Fact]
    public async Task Verify_checks_each_file_of_a_file_set()
    {
        string archive = FileSet(At("Office_20260901_020000_full.zip"), Full("T1"), ("D/Data/a.txt", "alpha"), ("D/Data/b.txt", "bravo"));

        var (code, output, _) = await RunAsync("verify", archive, "-p", Password);

        Assert.Equal(Cli.Ok, code);
        Assert.Contains("2 files checked", output);
    }

    [Fact]
    public async Task Scan_gives_each_databases_chain_in_restore_order()
    {
        Directory.CreateDirectory(At("nas/older"));
        // The files are empty, because only their names are used. Stock's archive sits in a
        // subfolder and is still found, because the search recurses.
        foreach (string name in new[] { "Sales_20260901_020000_full.zip", "Sales_20260902_020000_diff.zip", "Sales_20260902_030000_log.zip", "older/Stock_20260903_020000_diff.zip" })
            File.WriteAllBytes(At("nas/" + name), []);

        var (code, output, _) = await RunAsync("scan", At("nas"));

        Assert.Equal(Cli.Ok, code);
        Assert.Contains("1. Sales_20260901_020000_full.zip\n  2. Sales_20260902_020000_diff.zip\n  3. Sales_20260902_030000_log.zip", output);
        // Searching only from "Stock" onward ties the warning to Stock's group, which has a diff
        // but no full.
        Assert.Contains("Nothing here can be restored", output[output.IndexOf("Stock", StringComparison.Ordinal)..]);
    }

    [Fact]
    public async Task Password_unwraps_the_archive_password_from_the_database()
    {
        byte[] entropy = SHA256.HashData(Encoding.UTF8.GetBytes("MiriTo.Backup.v1|" + Environment.MachineName));
        string wrapped = Convert.ToBase64String([.. entropy, .. Encoding.UTF8.GetBytes("s3cret-Pa55word")]);
        File.WriteAllText(At("mirito.db"), "SQLite format 3\0\u0001archive-password" + wrapped + "\u0002");

        var (code, output, _) = await RunAsync("password", "--database", At("mirito.db"), "--bare");

        Assert.Equal(Cli.Ok, code);
        Assert.Equal("s3cret-Pa55word\n", output);
    }

    [Fact]
    public async Task Repair_sets_the_encryption_flag_again_so_other_tools_open_the_archive()
    {
        string archive = Zip(At("Sales_20260901_020000_full.zip"), ("Sales.bak", Dump));
        byte[] bytes = File.ReadAllBytes(archive);
        int central = bytes.AsSpan().IndexOf("PK\u0001\u0002"u8);
        // Clearing bit 0 of the general-purpose flags unmarks the entry as encrypted: at offset 6
        // in the local header (the first one starts the file) and at offset 8 in the central one.
        bytes[6] &= 0xFE;
        bytes[central + 8] &= 0xFE;
        File.WriteAllBytes(archive, bytes);

        // Given a folder, repair takes each .zip in it, and without --in-place it writes a
        // .repaired.zip copy.
        var (code, output, _) = await RunAsync("repair", Folder);

        Assert.Equal(Cli.Ok, code);
        Assert.Contains("written to " + At("Sales_20260901_020000_full.repaired.zip"), output);
        // SharpZipLib, a reader other than the tool's own, must decrypt the repaired copy back to
        // the dump.
        using var repaired = new ZipFile(At("Sales_20260901_020000_full.repaired.zip")) { Password = Password };
        using var read = new MemoryStream();
        repaired.GetInputStream(repaired.GetEntry("Sales.bak")).CopyTo(read);
        Assert.Equal(Dump, read.ToArray());
    }

    [Fact]
    public async Task Version_and_help_say_what_this_is()
    {
        Assert.Contains("MiriTo Rescue 4.9.0", (await RunAsync("version")).Out);
        Assert.Contains("USAGE", (await RunAsync("help")).Out);
    }
}
