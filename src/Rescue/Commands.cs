using System.Security.Cryptography;
using MiriTo.Core.Archive;

namespace MiriTo.Rescue;

/// <summary>
/// What each command does, as the help text in <see cref="Cli"/> promises it. Each returns one of
/// Cli's exit codes. A failure the person can act on is a <see cref="RescueException"/> saying what
/// to do about it, and everything shown goes through <see cref="Out"/>.
/// </summary>
public static class Commands
{
    /// <summary>Where else the password may be found, since nobody else holds it.</summary>
    private const string WherePasswordComesFrom =
        "Look on the archive password sheet printed when MiriTo was set up, in any surviving MiriTo installation " +
        "(Settings, Reveal archive password) and in your password manager.";

    private const string NameTheFull = "Name it with --base \"<full.zip>\".";

    public static async Task<int> OpenAsync(Options options)
    {
        string archive = options.RequireTarget("an archive");
        using ZipArchiveReader reader = ZipArchiveReader.OpenFile(archive);
        string? password = await PasswordAsync(reader, options);
        string outFolder = options.OutFolder ?? Path.GetDirectoryName(Path.GetFullPath(archive))!;

        return FileSets.IsFileSet(reader)
            ? await OpenFileSetAsync(archive, reader, password, outFolder, options)
            : await OpenDatabaseAsync(reader, password, outFolder, options.AssumeYes);
    }

    /// <summary>
    /// A database backup's entries, each under its own name in <paramref name="outFolder"/>. A file
    /// already there is replaced only when the person says so. Each is written under a part name
    /// first, so a stopped extraction never leaves a dump that looks finished.
    /// </summary>
    private static async Task<int> OpenDatabaseAsync(ZipArchiveReader reader, string? password, string outFolder, bool assumeYes)
    {
        foreach (ZipEntryInfo entry in reader.Entries.Where(e => !e.Name.EndsWith('/')))
        {
            string path = FileSets.SafePath(outFolder, entry.Name) ?? throw FileSets.Escapes(outFolder, entry.Name);
            if (File.Exists(path) && !Out.Confirm($"{path} already exists. Overwrite it?", assumeYes))
            {
                Out.Warn($"{path} kept as it was.");
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            string partPath = path + FileSets.PartialSuffix;
            long bytes;
            try
            {
                await using (FileStream sink = File.Create(partPath))
                    bytes = await reader.ExtractAsync(entry, password, sink);
                File.Move(partPath, path, overwrite: true);
            }
            finally
            {
                File.Delete(partPath);
            }
            Out.Good($"{path}  {Out.Size(bytes)}");
        }
        return Cli.Ok;
    }

    /// <summary>
    /// A file set, through its manifest: every file back where it was, checked against its SHA-256.
    /// A differential brings back the whole set as it was then, the rest coming from its full.
    /// Files already there are what an earlier, stopped restore wrote; they are kept unless the
    /// person says otherwise, so that restore can go on.
    /// </summary>
    private static async Task<int> OpenFileSetAsync(string archive, ZipArchiveReader reader, string? password, string outFolder, Options options)
    {
        var (manifest, _) = await FileSets.ReadManifestAsync(reader, password);
        var (full, refused) = await FindFullAsync(archive, manifest, password, options.BasePath);
        using (full)
        {
            if (manifest.IsDifferential && full is null)
                throw new RescueException(FullNeeded(manifest, refused), NameTheFull, Cli.BadRequest);

            FileSets.Plan plan = FileSets.PlanExtraction(manifest, outFolder);
            bool overwrite = plan.Existing > 0
                && Out.Confirm($"{plan.Existing} of these files already exist under {Path.GetFullPath(outFolder)}. Overwrite them?", options.AssumeYes);

            FileSets.ExtractResult result = await FileSets.ExtractAsync(reader, manifest, plan, password, overwrite,
                baseReader: full?.Reader, basePassword: full?.Password, permissions: options.Permissions);

            Out.Good($"{result.Written} files written ({Out.Size(result.Bytes)}), {result.Kept} kept as they were, "
                + $"{result.Folders} folders, under {Path.GetFullPath(outFolder)}");
            if (full is not null) Out.Line($"The files the differential left in its full came from {full.Path}.");
            if (result.Unlisted > 0) Out.Warn($"{result.Unlisted} entries in the archive are not in its file list and were not written.");
            if (options.Permissions)
                Out.Line(result.OwnersSkipped
                    ? $"Permissions set on {result.PermissionsSet} files and folders, owners left out: run elevated to restore them."
                    : $"Permissions set on {result.PermissionsSet} files and folders.");
            foreach (string problem in result.Problems) Out.Error(problem);
            return result.Problems.Count > 0 ? Cli.BadArchive : Cli.Ok;
        }
    }

    public static async Task<int> ListAsync(Options options)
    {
        string archive = options.RequireTarget("an archive");
        using ZipArchiveReader reader = ZipArchiveReader.OpenFile(archive);

        // A database backup's names, sizes and dates are not encrypted, so no password is needed.
        if (!FileSets.IsFileSet(reader))
        {
            foreach (ZipEntryInfo entry in reader.Entries)
                Out.Line(options.Bare ? entry.Name : $"{entry.LastWriteLocal:yyyy-MM-dd HH:mm}  {Out.Size(entry.UncompressedSize),10}  {entry.Name}");
            return Cli.Ok;
        }

        var (manifest, _) = await FileSets.ReadManifestAsync(reader, await PasswordAsync(reader, options));
        if (options.Bare)
        {
            foreach (FileSets.FileEntry file in manifest.Files) Out.Line(file.Entry);
            return Cli.Ok;
        }

        Out.Line($"{manifest.Set} on {manifest.Machine}, taken {manifest.CreatedUtc.ToLocalTime():yyyy-MM-dd HH:mm}, "
            + (manifest.IsDifferential ? "differential" : "full"));
        if (manifest.IsDifferential)
            Out.Line($"Builds on the full taken {manifest.Base!.CreatedUtc.ToLocalTime():yyyy-MM-dd HH:mm}: {manifest.Base.Archive}");

        foreach (var source in manifest.Files.GroupBy(f => FileSets.SourceFolderOf(f.Entry)))
        {
            Out.Heading(FileSets.OriginalHint(source.Key));
            foreach (FileSets.FileEntry file in source)
                Out.Line($"{file.ModifiedUtc.ToLocalTime():yyyy-MM-dd HH:mm}  {Out.Size(file.Size),10}  {FileSets.OriginalHint(file.Entry)}"
                    + (file.InBase ? "  full" : ""));
        }

        if (manifest.SkippedItems.Count > 0)
        {
            Out.Heading("Skipped when it was backed up");
            foreach (FileSets.Skipped item in manifest.SkippedItems) Out.Warn($"{item.Path}: {item.Reason}");
        }

        Out.Line();
        Out.Line($"{manifest.Files.Count} files, {Out.Size(manifest.TotalBytes)}"
            + (manifest.IsDifferential ? $", {manifest.HeldInBase} of them held in the full" : ""));
        return Cli.Ok;
    }

    /// <summary>
    /// A database backup is read to the end of every entry. A file set is checked file by file,
    /// and a differential's files in its full too when the full is there; when it is not, they are
    /// reported as not checked, never as passed.
    /// </summary>
    public static async Task<int> VerifyAsync(Options options)
    {
        string archive = options.RequireTarget("an archive");
        using ZipArchiveReader reader = ZipArchiveReader.OpenFile(archive);
        string? password = await PasswordAsync(reader, options);

        if (!FileSets.IsFileSet(reader))
        {
            try
            {
                await reader.VerifyAsync(password);
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or CryptographicException)
            {
                Out.Error($"{Path.GetFileName(archive)}: {ex.Message.Trim()}");
                return Cli.BadArchive;
            }
            Out.Good($"{reader.Entries.Count} entries checked: the archive is intact and the password is right.");
            return Cli.Ok;
        }

        var (manifest, _) = await FileSets.ReadManifestAsync(reader, password);
        var (full, refused) = await FindFullAsync(archive, manifest, password, options.BasePath);
        using (full)
        {
            FileSets.VerifyResult result = await FileSets.VerifyAsync(reader, manifest, password,
                baseReader: full?.Reader, basePassword: full?.Password);

            if (result.Problems.Count == 0 && result.NotChecked == 0)
                Out.Good($"{result.Checked} files checked: each matches the SHA-256 recorded when it was backed up.");
            else
                Out.Line($"{result.Checked} files checked.");
            foreach (string problem in result.Problems) Out.Error(problem);

            if (result.NotChecked > 0)
            {
                Out.Warn($"{result.NotChecked} files held in the full were NOT checked. {FullNeeded(manifest, refused)}");
                Out.Hint(NameTheFull);
            }
            return result.Problems.Count > 0 ? Cli.BadArchive : result.NotChecked > 0 ? Cli.BadRequest : Cli.Ok;
        }
    }

    /// <summary>
    /// Every archive under the folder, sorted into what can be restored: per database or file set,
    /// and in the order the files go back.
    /// </summary>
    public static int Scan(Options options)
    {
        string folder = options.RequireTarget("a folder of archives");
        if (!Directory.Exists(folder)) throw new RescueException($"No folder at {folder}.", exitCode: Cli.BadRequest);

        List<RestoreChains.Group> groups = RestoreChains.Build(
            Directory.EnumerateFiles(folder, "*.zip", new EnumerationOptions { RecurseSubdirectories = true })
                .Select(ArchiveName.Parse).OfType<ArchiveName>());
        if (options.Bare)
        {
            foreach (ArchiveName archive in groups.SelectMany(g => g.Chain)) Out.Line(archive.Path);
            return Cli.Ok;
        }

        if (groups.Count == 0) Out.Warn($"No MiriTo archives under {Path.GetFullPath(folder)}.");
        foreach (RestoreChains.Group group in groups)
        {
            Out.Heading($"{group.Database} in {group.Folder}");
            foreach (ArchiveName archive in group.Archives)
                Out.Line($"  {archive.TakenAt:yyyy-MM-dd HH:mm:ss}  {archive.Kind,-4}  {Path.GetFileName(archive.Path)}");
            if (group.Chain.Count == 0)
            {
                Out.Warn("Nothing here can be restored: there is no full backup to start from.");
                continue;
            }
            Out.Good("To restore, in this order:");
            for (int i = 0; i < group.Chain.Count; i++) Out.Line($"  {i + 1}. {Path.GetFileName(group.Chain[i].Path)}");
        }
        return Cli.Ok;
    }

    /// <summary>
    /// The archive password, out of the database of the MiriTo that made the backups. It is bound to
    /// that machine, so anywhere else this says so rather than printing something wrong.
    /// </summary>
    public static int Password(Options options)
    {
        string database = options.DatabasePath
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MiriTo", "mirito.db");
        if (!File.Exists(database))
            throw new RescueException($"No MiriTo database at {database}.",
                "Run this on the machine that made the backups, or name its mirito.db with --database.");

        string wrapped = SecretScanner.FindArchivePassword(database)
            ?? throw new RescueException($"There is no archive password in {database}.",
                "Name the mirito.db of the MiriTo that made the backups with --database.");
        string password;
        try
        {
            password = SecretScanner.Unprotect(wrapped);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            throw new RescueException($"The archive password in {database} does not unwrap on this machine.",
                "It only unwraps on the machine that made the backups, under the name it had then: run this there. " + WherePasswordComesFrom);
        }

        Out.Line(options.Bare ? password : $"Archive password: {password}");
        return Cli.Ok;
    }

    /// <summary>One line an archive: what was done to it, and what was written.</summary>
    public static int Repair(Options options)
    {
        string target = options.RequireTarget("an archive or a folder of archives");
        string[] archives = Directory.Exists(target) ? Directory.GetFiles(target, "*.zip") : [target];
        if (archives.Length == 0) Out.Warn($"No .zip files in {target}.");

        int notRepairable = 0;
        foreach (string archive in archives)
        {
            ZipFlagRepair.Result result = ZipFlagRepair.Repair(archive, options.InPlace);
            switch (result.Outcome)
            {
                case ZipFlagRepair.Result.Kind.Repaired:
                    Out.Good($"{archive}: {result.Message}, {result.Entries} entries, written to {result.Written}");
                    break;
                case ZipFlagRepair.Result.Kind.AlreadyCorrect:
                    Out.Line($"{archive}: {result.Message}, nothing written");
                    break;
                default:
                    Out.Error($"{archive}: not repairable, {result.Message}");
                    notRepairable++;
                    break;
            }
        }
        return notRepairable > 0 ? Cli.BadArchive : Cli.Ok;
    }

    /// <summary>
    /// The password from -p or --password-file, else asked for, and only when something in the
    /// archive is encrypted. It is tried first, so a wrong one is reported as that and not as a
    /// damaged archive.
    /// </summary>
    private static async Task<string?> PasswordAsync(ZipArchiveReader reader, Options options)
    {
        if (!reader.Entries.Any(e => e.Encrypted)) return options.Password;
        string password = options.Password ?? Out.ReadPassword("Archive password: ");
        if (!await FileSets.OpensWithAsync(reader, password))
            throw new RescueException("That password does not open this archive.", WherePasswordComesFrom
                + " On the machine that made the backups, \"mirito-rescue password\" prints it.");
        return password;
    }

    /// <summary>
    /// The full a differential builds on: the one named with --base, checked to be it, or else the
    /// first that fits beside the differential, tried with the password the person gave. What was
    /// refused comes back with its reason. A full backup builds on nothing and gets nothing.
    /// </summary>
    private static async Task<(FileSets.BaseArchive? Full, IReadOnlyList<string> Refused)> FindFullAsync(
        string archive, FileSets.Manifest manifest, string? password, string? basePath)
    {
        if (!manifest.IsDifferential) return (null, []);
        string[] passwords = [password ?? ""];
        if (basePath is null) return await FileSets.FindBaseAsync(archive, manifest, passwords);

        var (full, why) = await FileSets.TryBaseAsync(basePath, manifest, passwords);
        return (full, full is null ? [$"{Path.GetFileName(basePath)}: {why}"] : []);
    }

    /// <summary>Which full a differential needs, by name and date, and why each file tried was not it.</summary>
    private static string FullNeeded(FileSets.Manifest diff, IReadOnlyList<string> refused) =>
        $"This differential builds on the full backup {diff.Base!.Archive}, taken {diff.Base.CreatedUtc.ToLocalTime():yyyy-MM-dd HH:mm}, "
        + "which was not found."
        + string.Concat(refused.Select(r => $"{Environment.NewLine}  Refused {r}"));
}
