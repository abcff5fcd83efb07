/*
 * Exercises the rescue tool's restore rules: path refusal, password and integrity failures,
 * SHA-256 mismatches, existing files, chain selection and differential restores. Most tests build
 * archives in a scratch folder with the Archives helpers (Zip, FileSet, Full, Listed). They run
 * the command line through RunAsync, then check the exit code, the output or error text, and what
 * is on disk. The chain tests call RestoreChains.Build directly on parsed names and touch no
 * files.
 */
using System.Text;
using MiriTo.Core.Archive;
using static MiriTo.Rescue.Tests.Archives;

namespace MiriTo.Rescue.Tests;

/// <summary>What a restore must refuse or keep, whatever it was handed.</summary>
public sealed class RestoreRuleTests : InScratchFolder
{
    /// <summary>
    /// Each case must give null: parent steps with either slash, a drive-rooted path, a device name
    /// (bare or with an extension) and the bare root.
    /// </summary>
    [Theory]
    [InlineData("../evil.txt")]
    [InlineData("D/Data/../../../evil.txt")]
    [InlineData("C:/Windows/evil.dll")]
    [InlineData("D/Data\\..\\evil.txt")]
    [InlineData("D/Data/NUL.txt")]
    [InlineData("COM1")]
    [InlineData("/")]
    public void SafePath_refuses_what_would_land_outside_the_folder_or_on_a_device(string entry) =>
        Assert.Null(FileSets.SafePath(Folder, entry));

    [Fact]
    public async Task A_wrong_password_is_reported_as_that_and_nothing_is_written()
    {
        // The archive is sealed with the helpers' password, so "not it" must fail, and no
        // Sales.bak may appear beside it.
        string archive = Zip(At("Sales_20260901_020000_full.zip"), ("Sales.bak", [1, 2, 3]));

        var (code, _, error) = await RunAsync("open", archive, "-p", "not it");

        Assert.Equal(Cli.BadArchive, code);
        Assert.Contains("password does not open this archive", error);
        Assert.False(File.Exists(At("Sales.bak")));
    }

    [Fact]
    public async Task A_tampered_entry_fails_verify()
    {
        byte[] dump = new byte[20_000];
        new Random(7).NextBytes(dump);
        string archive = Zip(At("Sales_20260901_020000_full.zip"), ("Sales.bak", dump));
        byte[] bytes = File.ReadAllBytes(archive);
        // Random bytes barely compress, so offset 10,000 should fall inside the entry's stored
        // data. Seed 7 keeps the bytes the same on every run.
        bytes[10_000] ^= 0x40;
        File.WriteAllBytes(archive, bytes);

        var (code, _, error) = await RunAsync("verify", archive, "-p", Password);

        Assert.Equal(Cli.BadArchive, code);
        // Only the archive-name prefix is asserted, so any reason text after it passes.
        Assert.Contains("Sales_20260901_020000_full.zip: ", error);
    }

    [Fact]
    public async Task A_file_that_does_not_match_its_SHA256_is_kept_aside_as_a_mismatch()
    {
        var manifest = Full("T1");
        // The listed hash is taken from "what was backed up", while the archive stores "something
        // else" under the same path.
        manifest.Files.Add(Listed("D/Data/a.txt", "what was backed up"));
        string archive = FileSet(At("Office_20260901_020000_full.zip"), manifest, ("D/Data/a.txt", "something else"), ("D/Data/b.txt", "bravo"));

        var (code, _, error) = await RunAsync("open", archive, "-p", Password, "-o", At("out"));

        // The run ends as BadArchive, yet b.txt is still expected on disk, so one mismatch does
        // not stop the rest of the set.
        Assert.Equal(Cli.BadArchive, code);
        Assert.Contains("D/Data/a.txt: does not match the SHA-256", error);
        Assert.False(File.Exists(At("out/D/Data/a.txt")));
        // The rejected content is kept under its name plus MismatchSuffix rather than under its
        // own name.
        Assert.Equal("something else", File.ReadAllText(At("out/D/Data/a.txt" + FileSets.MismatchSuffix)));
        Assert.Equal("bravo", File.ReadAllText(At("out/D/Data/b.txt")));
    }

    [Fact]
    public async Task A_file_already_there_is_kept_unless_overwriting_is_asked_for()
    {
        string archive = FileSet(At("Office_20260901_020000_full.zip"), Full("T1"), ("D/Data/a.txt", "alpha"), ("D/Data/b.txt", "bravo"));
        Directory.CreateDirectory(At("out/D/Data"));
        // A file already at the target stands in for what an interrupted earlier run left behind.
        File.WriteAllText(At("out/D/Data/a.txt"), "written by the stopped restore");

        var (code, output, _) = await RunAsync("open", archive, "-p", Password, "-o", At("out"));

        Assert.Equal(Cli.Ok, code);
        // Five bytes is the length of "bravo", the only file written.
        Assert.Contains("1 files written (5 B), 1 kept", output);
        Assert.Equal("written by the stopped restore", File.ReadAllText(At("out/D/Data/a.txt")));

        // With -y, the same restore replaces a.txt with the archived content.
        Assert.Equal(Cli.Ok, (await RunAsync("open", archive, "-p", Password, "-o", At("out"), "-y")).Code);
        Assert.Equal("alpha", File.ReadAllText(At("out/D/Data/a.txt")));
    }
}

/// <summary>Which archives a restore replays, and in what order.</summary>
public sealed class RestoreChainTests
{
    /// <summary>
    /// Every name sits under "backups", so the same database's archives share one folder and one
    /// group.
    /// </summary>
    private static ArchiveName Named(string name) => ArchiveName.Parse(Path.Combine("backups", name))!;

    [Fact]
    public void A_chain_is_the_newest_full_its_newest_differential_and_the_logs_after_that()
    {
        // For Sales the newest full is 0903, and 0905 is its newest later differential. The 0905
        // log has the same timestamp as that differential and is left out, so only the 0906 and
        // 0907 logs follow. Stock has a differential but no full, so its chain is empty.
        var groups = RestoreChains.Build(new[]
        {
            "Sales_20260907_020000_log.zip", "Sales_20260901_020000_full.zip", "Sales_20260903_020000_full.zip",
            "Sales_20260904_020000_diff.zip", "Sales_20260905_020000_diff.zip", "Sales_20260905_020000_log.zip",
            "Sales_20260906_020000_log.zip", "Stock_20260905_020000_diff.zip",
        }.Select(Named));

        Assert.Equal(["Sales", "Stock"], groups.Select(g => g.Database));
        Assert.Equal(["Sales_20260903_020000_full.zip", "Sales_20260905_020000_diff.zip", "Sales_20260906_020000_log.zip", "Sales_20260907_020000_log.zip"],
            groups[0].Chain.Select(a => Path.GetFileName(a.Path)));
        Assert.Empty(groups[1].Chain);
    }

    [Fact]
    public void The_same_database_in_two_folders_is_two_groups() =>
        Assert.Equal(2, RestoreChains.Build([Named("Sales_20260901_020000_full.zip"), ArchiveName.Parse("copies/Sales_20260901_020000_full.zip")!]).Count);
}

/// <summary>A differential and the full it builds on.</summary>
public sealed class DifferentialTests : InScratchFolder
{
    /// <summary>
    /// Builds a differential whose base names token FULL-1 and the full archive. It stores only the
    /// changed a.txt; b.txt is listed with InBaseMarker as held in the full.
    /// </summary>
    private string Differential(string folder)
    {
        Directory.CreateDirectory(At(folder));
        var diff = Full("DIFF");
        diff.Format = FileSets.DifferentialFormatId;
        diff.Kind = "differential";
        diff.Base = new FileSets.BaseInfo { Token = "FULL-1", CreatedUtc = diff.CreatedUtc, Archive = "Office_20260901_020000_full.zip" };
        diff.Files.Add(Listed("D/Data/b.txt", "bravo", FileSets.InBaseMarker));
        return FileSet(At(folder + "/Office_20260905_020000_diff.zip"), diff, ("D/Data/a.txt", "alpha, changed"));
    }

    private string FullOne(string path, string token) => FileSet(At(path), Full(token), ("D/Data/a.txt", "alpha"), ("D/Data/b.txt", "bravo"));

    [Fact]
    public async Task A_differential_opens_with_the_full_beside_it_to_the_complete_set()
    {
        // The full is written beside the differential (folder "."), so open finds it without
        // --base.
        FullOne("Office_20260901_020000_full.zip", "FULL-1");
        string diff = Differential(".");

        var (code, _, _) = await RunAsync("open", diff, "-p", Password, "-o", At("out"));

        Assert.Equal(Cli.Ok, code);
        Assert.Equal("alpha, changed", File.ReadAllText(At("out/D/Data/a.txt")));
        Assert.Equal("bravo", File.ReadAllText(At("out/D/Data/b.txt")));
    }

    [Fact]
    public async Task A_base_that_is_another_full_is_refused_with_its_reason()
    {
        // This full carries token FULL-0, not FULL-1, so it cannot serve as the base.
        string other = FullOne("Office_20260801_020000_full.zip", "FULL-0");
        string diff = Differential("alone");

        var (code, _, error) = await RunAsync("open", diff, "-p", Password, "-o", At("out"), "--base", other);

        Assert.Equal(Cli.BadRequest, code);
        Assert.Contains("Office_20260901_020000_full.zip", error);
        Assert.Contains("Office_20260801_020000_full.zip: it is a different full backup", error);
        // A refused base stops the restore before any output folder is made.
        Assert.False(Directory.Exists(At("out")));
    }

    [Fact]
    public async Task Verify_without_the_full_says_its_files_were_not_checked()
    {
        // In "alone" no full sits beside it, so b.txt cannot be checked and the exit code is
        // BadRequest.
        string diff = Differential("alone");

        var (code, output, _) = await RunAsync("verify", diff, "-p", Password);

        Assert.Equal(Cli.BadRequest, code);
        Assert.Contains("1 files held in the full were NOT checked", output);
    }
}
