using System.Security.AccessControl;
using System.Text.Json;
using System.Text.Json.Serialization;
using MiriTo.Core.Archive;

namespace MiriTo.Rescue;

/// <summary>
/// Reads and extracts MiriTo's file backups, called "file sets" here.
///
/// A file set is an ordinary .zip like a database backup, with two differences: its entries are
/// files, and it carries one extra entry, mirito-manifest.json. That entry lists every file with
/// its size, its last-write time, its attributes and a SHA-256 recorded when the file was read.
///
/// The manifest is what lets a restore know where everything goes. It is also what this does:
///
///   1. open the archive               ZipArchiveReader
///   2. find and parse the manifest    at mirito-manifest.json, at the root
///   3. work out where each file goes  refusing any that would land outside the chosen folder
///   4. write each one there           under a part name, checked against its SHA-256, then renamed and stamped
///
/// It can also verify. Every file the archive holds is hashed again and compared with the SHA-256
/// the manifest recorded. See VerifyAsync.
///
/// A differential needs more on top. It checks that the full backup next to it is the one this
/// builds on (BaseInfo.Token), finds it, opens it, and takes the files it kept from there. See
/// BaseInfo and FindBaseAsync.
/// </summary>
public static class FileSets
{
    /// <summary>The entry the manifest is stored under — always at the root of the archive.</summary>
    public const string ManifestEntry = "mirito-manifest.json";

    /// <summary>What this program writes as its version, and the only one it reads.</summary>
    public const string FormatId = "mirito-files/1";

    /// <summary>What a differential's manifest says it is.</summary>
    public const string DifferentialFormatId = "mirito-files/2";

    /// <summary>What FileEntry.In means for a file a differential kept where it is.</summary>
    public const string InBaseMarker = "base";

    /// <summary>
    /// What a half-written copy is named while it is being made, and what is left behind when
    /// an extraction is stopped part-way. Deliberately not a real extension, so an interrupted
    /// restore cannot be mistaken for a finished one.
    /// </summary>
    public const string PartialSuffix = ".mirito-partial";

    /// <summary>
    /// What a copy is named when its bytes did not match the SHA-256 recorded when it was
    /// taken. Kept, not deleted: a file whose contents do not match what MiriTo declared
    /// finished is exactly the one that should not be silently overwritten.
    /// </summary>
    public const string MismatchSuffix = ".mirito-mismatch";

    /// <summary>
    /// Whether an archive is a file backup rather than a database one, so a restore can tell
    /// which kind it has been handed.
    /// </summary>
    public static bool IsFileSet(ZipArchiveReader reader) => reader.Find(ManifestEntry) is not null;

    /// <summary>
    /// Reads the manifest out of a file backup. Returns the raw text as well, for a caller that
    /// wants to store it.
    /// </summary>
    public static async Task<(Manifest Manifest, byte[] Raw)> ReadManifestAsync(ZipArchiveReader reader, string? password, CancellationToken ct = default)
    {
        var entry = reader.Find(ManifestEntry)
            ?? throw new InvalidDataException("This archive has no file list, so it is not a MiriTo file backup.");

        await using var buffer = new MemoryStream();
        await reader.ExtractAsync(entry, password, buffer, ct: ct).ConfigureAwait(false);
        byte[] raw = buffer.ToArray();

        Manifest? manifest;
        try
        {
            manifest = JsonSerializer.Deserialize<Manifest>(raw);
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("The file list inside this archive could not be read: " + ex.Message);
        }
        if (manifest is null) throw new InvalidDataException("The file list inside this archive is empty.");

        if (manifest.Format != FormatId && manifest.Format != DifferentialFormatId)
            throw new InvalidDataException($"The file list is in a format this version of MiriTo Rescue does not read ({manifest.Format}). Download the current version.");
        if (manifest.IsDifferential && string.IsNullOrWhiteSpace(manifest.Base?.Token))
            throw new InvalidDataException("This is a differential, but its file list does not say which full backup it builds on.");

        return (manifest, raw);
    }

    /// <summary>
    /// Turns an entry name back into where it goes, and refuses anything that would land outside
    /// the folder chosen.
    ///
    /// This is the Zip Slip check, and the whole reason extraction is not a one-liner. An entry
    /// called "C/x/../../Windows/evil" must not write over the running system, and one called
    /// "/etc/x" must not write anywhere at all. So every segment is inspected, and drive colons
    /// and both separators are refused outright. The result is then checked against the root
    /// again after normalisation, which also catches anything the segment checks missed.
    /// </summary>
    public static string? SafePath(string root, string entryName)
    {
        string rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        string[] parts = entryName.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return null;

        foreach (string p in parts)
        {
            if (p is "." or "..") return null;
            if (p.Contains(':') || p.Contains('\\') || IsDevice(p)) return null;
        }

        string combined = Path.GetFullPath(Path.Combine(new[] { rootFull + Path.DirectorySeparatorChar }.Concat(parts).ToArray()));
        return combined.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            ? combined
            : null;
    }

    /// <summary>CON, NUL, COM1… — writing to one of these hangs or fails rather than creating a file.</summary>
    private static bool IsDevice(string segment)
    {
        string stem = segment.Split('.')[0].TrimEnd(' ').ToUpperInvariant();
        if (stem is "CON" or "PRN" or "AUX" or "NUL" or "CONIN$" or "CONOUT$") return true;
        return stem.Length == 4 && (stem.StartsWith("COM") || stem.StartsWith("LPT")) && stem[3] is >= '1' and <= '9';
    }

    /// <summary>
    /// Where every manifest file will land, without writing anything. It tells "all new" from
    /// "some already exist here" (an interrupted or repeated restore), so the restore screen can
    /// offer to keep what is already there.
    ///
    /// Throws rather than dropping an entry, because a wrong restore that says it worked is exactly
    /// what this whole project exists to prevent.
    /// </summary>
    public static Plan PlanExtraction(Manifest manifest, string outFolder)
    {
        var files = new List<(FileEntry File, string Path)>();
        foreach (var f in manifest.Files)
            files.Add((f, SafePath(outFolder, f.Entry) ?? throw Escapes(outFolder, f.Entry)));

        var folders = new List<string>();
        foreach (var d in manifest.Folders)
            folders.Add(SafePath(outFolder, d) ?? throw Escapes(outFolder, d));

        return new Plan(files, folders, outFolder);
    }

    internal static UnsafeEntryException Escapes(string root, string entry) => new(
        entry,
        $"The archive contains an entry that would be written outside {Path.GetFullPath(root)}: \"{entry}\".");

    /// <summary>
    /// Writes a file set's files where <paramref name="plan"/> puts them. Each one gets back its
    /// recorded last-write time, so a later incremental backup does not see the whole tree as
    /// changed.
    ///
    /// <para><b>Safe against an interruption.</b> Each file is written under a part name. It is
    /// only renamed into place once its bytes are fully down and match the SHA-256 recorded when
    /// it was taken. Cancelling, or losing the disk, leaves at most one ".mirito-partial" next to
    /// its name and never a file that looks finished. That is what makes "continue from what is
    /// already there" safe. A mismatch is kept as ".mirito-mismatch" rather than deleted: a file
    /// whose contents do not match what MiriTo declared is exactly the one that should not be
    /// quietly overwritten.</para>
    ///
    /// <para>A differential may keep a file from the full backup it builds on rather than send it
    /// again. Such a file's bytes are in <paramref name="baseReader"/>, which must be the archive
    /// that manifest names. A file already at its path is kept unless <paramref name="overwrite"/>
    /// is set, so cancelling and continuing copies again only what is missing.</para>
    ///
    /// <para>Folders are created after the files, so empty ones are restored too.</para>
    ///
    /// <para><paramref name="permissions"/> restores who may use each file and folder as well. It
    /// is opt in, because it changes what a copy means. Owners are set only where this account may
    /// set them; elsewhere Access alone is set.</para>
    /// </summary>
    public static async Task<ExtractResult> ExtractAsync(
        ZipArchiveReader reader,
        Manifest manifest,
        Plan plan,
        string? password,
        bool overwrite,
        IProgress<int>? progress = null,
        CancellationToken ct = default,
        ZipArchiveReader? baseReader = null,
        string? basePassword = null,
        bool permissions = false)
    {
        List<(string OutPath, FileEntry File)> restored = [];
        ExtractResult result = new();

        // Only the listed files are written. Anything else in the archive is counted and
        // reported rather than silently written.
        Dictionary<string, ZipEntryInfo> byName = reader.Entries.ToDictionary(e => e.Name, StringComparer.OrdinalIgnoreCase);
        Dictionary<string, ZipEntryInfo>? baseByName = baseReader?.Entries.ToDictionary(e => e.Name, StringComparer.OrdinalIgnoreCase);
        HashSet<string> listed = manifest.Files.Where(f => !f.InBase).Select(f => f.Entry)
            .Append(FileSets.ManifestEntry).ToHashSet(StringComparer.OrdinalIgnoreCase);
        result.Unlisted = reader.Entries.Count(e => !listed.Contains(e.Name) && !e.Name.EndsWith('/'));

        int done = 0;
        foreach (var (file, outPath) in plan.Files)
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report(++done);

            ZipArchiveReader? source = file.InBase ? baseReader : reader;
            string? srcPassword = file.InBase ? basePassword : password;
            Dictionary<string, ZipEntryInfo>? sourceEntries = file.InBase ? baseByName : byName;
            if (source is null || sourceEntries is null)
            {
                result.Problems.Add($"{file.Entry}: held in the full backup this differential builds on, which was not opened");
                continue;
            }
            if (!sourceEntries.TryGetValue(file.Entry, out ZipEntryInfo? entry))
            {
                result.Problems.Add(file.InBase
                    ? $"{file.Entry}: in the file list but missing from the full backup that should hold it"
                    : $"{file.Entry}: in the file list but missing from the archive");
                continue;
            }

            // Resuming: a file already at its path is kept unless overwriting was asked for. A copy
            // made here only gets its real name once its bytes matched.
            if (File.Exists(outPath) && !overwrite)
            {
                result.Kept++;
                continue;
            }

            string partPath = outPath + PartialSuffix;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(outPath)!);

                await using (var sink = new FileStream(partPath, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 64 * 1024, useAsync: true))
                using (var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256))
                {
                    long size = await source.ExtractAsync(entry, srcPassword, new HashingWriter(sink, hash), ct: ct).ConfigureAwait(false);
                    string sha = Convert.ToHexString(hash.GetHashAndReset());
                    bool match = size == file.Size
                              && sha.Equals(file.Sha256, StringComparison.OrdinalIgnoreCase);

                    result.Bytes += size;
                    await sink.DisposeAsync();

                    // Set where it will be, not on the part's name: a rename would otherwise hand over
                    // a file stamped "now".
                    string finalPath = match ? outPath : outPath + MismatchSuffix;
                    if (File.Exists(finalPath)) File.SetAttributes(finalPath, File.GetAttributes(finalPath) & ~FileAttributes.ReadOnly);
                    File.Move(partPath, finalPath, overwrite: true);
                    Stamp(finalPath, file);

                    // Recorded so its permissions can be set once every file is written.
                    if (match)
                    {
                        result.Written++;
                        restored.Add((finalPath, file));
                    }
                    else
                    {
                        // Not a resume-skip candidate on the next run, and clearly named for the
                        // operator: a file whose bytes do not match what MiriTo declared finished.
                        result.Problems.Add($"{file.Entry}: does not match the SHA-256 recorded when it was backed up; kept as {Path.GetFileName(finalPath)}");
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or System.Security.Cryptography.CryptographicException)
            {
                // One unreadable file should not cost all the others.
                result.Problems.Add($"{file.Entry}: {ex.Message.Trim()}");
            }
            finally
            {
                // No path out of here leaves a partial behind.
                try { if (File.Exists(partPath)) File.Delete(partPath); } catch (IOException) { }
            }
        }

        foreach (string folder in plan.Folders)
        {
            try
            {
                Directory.CreateDirectory(folder);
                result.Folders++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                result.Problems.Add($"{folder}: {ex.Message.Trim()}");
            }
        }

        // Files before their folders, and parents before the folders inside them. All of it comes
        // after every file has been written and stamped.
        if (permissions && OperatingSystem.IsWindows())
        {
            foreach (var (outPath, file) in restored)
            {
                string? sddl = manifest.PermissionAt(file.Permissions);
                if (sddl is not null) SetPermissions(outPath, isFolder: false, sddl, result);
            }
            foreach (var (folder, index) in (manifest.FolderPermissions ?? new Dictionary<string, int>()).OrderBy(f => f.Key.Count(c => c == '/')))
            {
                string? sddl = manifest.PermissionAt(index);
                if (sddl is null) continue;
                string? path = SafePath(plan.OutFolder, folder);
                if (path is not null && Directory.Exists(path)) SetPermissions(path, isFolder: true, sddl, result);
            }
        }

        return result;
    }

    /// <summary>
    /// Applies a manifest's recorded access to one path. Where this account may not set the Owner,
    /// the Owner is left out.
    /// </summary>
    private static void SetPermissions(string path, bool isFolder, string sddl, ExtractResult result)
    {
        if (!OperatingSystem.IsWindows()) return;

        // The order matters. Ownership is tried first, and Access on its own is tried only if
        // that was refused.
        foreach (AccessControlSections sections in (AccessControlSections[])
            [AccessControlSections.Access | AccessControlSections.Owner, AccessControlSections.Access])
        {
            try
            {
                if (isFolder)
                {
                    var security = new DirectorySecurity();
                    security.SetSecurityDescriptorSddlForm(sddl, sections);
                    new DirectoryInfo(path).SetAccessControl(security);
                }
                else
                {
                    var security = new FileSecurity();
                    security.SetSecurityDescriptorSddlForm(sddl, sections);
                    new FileInfo(path).SetAccessControl(security);
                }
                result.PermissionsSet++;
                if (!sections.HasFlag(AccessControlSections.Owner)) result.OwnersSkipped = true;
            }
            catch (Exception ex) when ((ex is UnauthorizedAccessException or InvalidOperationException)
                                       && sections.HasFlag(AccessControlSections.Owner))
            {
                // Without the rights to take ownership: keep what can be set, with Access alone on
                // the next pass. This is not an error.
                continue;
            }
            catch (SystemException ex)
            {
                result.Problems.Add($"{path}: permissions not set ({ex.Message.Trim()})");
            }
            break;
        }
    }

    /// <summary>
    /// The last-write time and the read-only and hidden bits go back as MiriTo recorded them.
    /// Only those: the other attribute bits are state.
    /// </summary>
    private static void Stamp(string path, FileEntry file)
    {
        try
        {
            if (file.ModifiedUtc > DateTime.MinValue)
            {
                var utc = file.ModifiedUtc.Kind == DateTimeKind.Local
                    ? file.ModifiedUtc.ToUniversalTime()
                    : file.ModifiedUtc;
                File.SetLastWriteTimeUtc(path, DateTime.SpecifyKind(utc, DateTimeKind.Utc));
            }
            var attrs = (FileAttributes)(file.Attributes & (int)(FileAttributes.ReadOnly | FileAttributes.Hidden));
            if (attrs != 0) File.SetAttributes(path, File.GetAttributes(path) | attrs);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // The bytes are what matter; losing a timestamp should not abort the restore.
        }
    }

    /// <summary>
    /// Checks an archive. Every file it holds must open and hash to its own recorded SHA-256.
    /// Every entry it does not list must still open. Nothing listed may be missing.
    ///
    /// <para>For a differential, the same is done for the files it marks as kept in the full
    /// backup next to it, since marking a file "in the base" is a claim that the base really holds
    /// it. That pass needs <paramref name="baseReader"/>. Without it, the count is reported in
    /// <see cref="VerifyResult.NotChecked"/> rather than passed, because a skipped check must
    /// never read as a clean one.</para>
    /// </summary>
    public static async Task<VerifyResult> VerifyAsync(ZipArchiveReader reader, Manifest manifest, string? password, CancellationToken ct = default,
        ZipArchiveReader? baseReader = null, string? basePassword = null)
    {
        var problems = new List<string>();

        // Files this archive holds. A differential's base files are checked against ITS base, below — the
        // two are different files that may share an entry name.
        List<FileEntry> own = manifest.Files.Where(f => !f.InBase).ToList();
        var byEntry = own.ToDictionary(f => f.Entry, StringComparer.OrdinalIgnoreCase);
        var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int checkedFiles = 0;

        foreach (ZipEntryInfo entry in reader.Entries)
        {
            ct.ThrowIfCancellationRequested();
            present.Add(entry.Name);
            try
            {
                if (byEntry.TryGetValue(entry.Name, out FileEntry? file))
                {
                    if (!await MatchesAsync(reader, entry, file, password, ct).ConfigureAwait(false))
                        problems.Add($"{entry.Name}: does not match the SHA-256 recorded when it was backed up");
                    checkedFiles++;
                    continue;
                }
                // Not one MiriTo listed, but it is shown to open and decompress all the same. A
                // damaged stream fails here, not only at its listed neighbour.
                await reader.ExtractAsync(entry, password, Stream.Null, ct: ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or System.Security.Cryptography.CryptographicException)
            {
                problems.Add($"{entry.Name}: {ex.Message.Trim()}");
            }
        }

        foreach (FileEntry file in own.Where(f => !present.Contains(f.Entry)))
            problems.Add($"{file.Entry}: in the file list but missing from the archive");

        // Files kept in the full backup are checked against it only when it was opened. Otherwise
        // they are counted as not checked.
        List<FileEntry> fromBase = manifest.Files.Where(f => f.InBase).ToList();
        if (fromBase.Count == 0 || baseReader is null)
            return new VerifyResult(checkedFiles, problems, fromBase.Count);

        var baseByEntry = baseReader.Entries.ToDictionary(e => e.Name, StringComparer.OrdinalIgnoreCase);
        foreach (FileEntry file in fromBase)
        {
            ct.ThrowIfCancellationRequested();
            if (!baseByEntry.TryGetValue(file.Entry, out ZipEntryInfo? entry))
            {
                problems.Add($"{file.Entry}: in the file list but missing from the full backup that should hold it");
                continue;
            }
            try
            {
                if (!await MatchesAsync(baseReader, entry, file, basePassword, ct).ConfigureAwait(false))
                    problems.Add($"{file.Entry} (in the full): does not match the SHA-256 recorded when it was backed up");
                checkedFiles++;
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or System.Security.Cryptography.CryptographicException)
            {
                problems.Add($"{file.Entry} (in the full): {ex.Message.Trim()}");
            }
        }

        return new VerifyResult(checkedFiles, problems, 0);
    }

    /// <summary>
    /// Whether what an archive holds for this file opens, hashes to what the backup recorded, and
    /// is the right size. The same test serves for the archive's own files and, for a
    /// differential, for the ones it marks as kept from its base.
    /// </summary>
    private static async Task<bool> MatchesAsync(ZipArchiveReader reader, ZipEntryInfo entry, FileEntry file, string? password, CancellationToken ct)
    {
        using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        long size = await reader.ExtractAsync(entry, password, new HashingWriter(Stream.Null, hash), ct: ct).ConfigureAwait(false);
        string sha = Convert.ToHexString(hash.GetHashAndReset());
        return size == file.Size && sha.Equals(file.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Whether <paramref name="candidate"/> is the full backup <paramref name="diff"/> builds on.
    /// Returns null when it is, and the reason when it is not. The token is what is compared, not
    /// names, dates or size. A differential cannot be anyone's base.
    /// </summary>
    public static string? BaseMismatch(Manifest candidate, Manifest diff)
    {
        if (candidate.IsDifferential)
            return "it is a differential itself, not a full backup";
        if (candidate.Token.Length == 0 || !string.Equals(candidate.Token, diff.Base?.Token, StringComparison.OrdinalIgnoreCase))
            return $"it is a different full backup (taken {candidate.CreatedUtc.ToLocalTime():yyyy-MM-dd HH:mm}); "
                + $"this differential builds on the one taken {diff.Base?.CreatedUtc.ToLocalTime():yyyy-MM-dd HH:mm}";
        return null;
    }

    /// <summary>
    /// The full backups next to a differential, best guess first. The one the manifest names comes
    /// first, then the other full backups in that folder, the same database's first and newest
    /// first. Only names are read; nothing is opened here, because what matters is the token, not
    /// what the file claims to be.
    /// </summary>
    public static IReadOnlyList<string> BaseCandidates(string diffPath, Manifest diff)
    {
        string folder = Path.GetDirectoryName(Path.GetFullPath(diffPath))!;
        string self = Path.GetFullPath(diffPath);
        var result = new List<string>();

        // Exactly where the client said it put it, if it is there.
        string named = Path.GetFileName(diff.Base?.Archive ?? "");
        if (named.Length > 0)
        {
            string hinted = Path.Combine(folder, named);
            if (File.Exists(hinted) && !hinted.Equals(self, StringComparison.OrdinalIgnoreCase))
                result.Add(hinted);
        }

        List<string> archives;
        try
        {
            archives = [.. Directory.EnumerateFiles(folder, "*.zip")];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return result;
        }

        // Only full backups. The same database comes first, then newest first, by the stamp in the
        // name rather than the file time, since a restore may have given every file a new one.
        string? set = ArchiveName.Parse(self)?.Database;
        result.AddRange(archives
            .Select(ArchiveName.Parse)
            .Where(a => a is not null && a.Kind == "full")
            .Select(a => a!)
            .Where(a => !result.Contains(a.Path, StringComparer.OrdinalIgnoreCase) && !Path.GetFullPath(a.Path).Equals(self, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(a => set is not null && a.Database.Equals(set, StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(a => a.TakenAt)
            .Select(a => a.Path));
        return result;
    }

    /// <summary>
    /// Opens a candidate and finds which of the passwords given opens it. Every entry in a backup
    /// is encrypted with the same one, so one opened entry settles it. It then reads the manifest
    /// and says whether this is the base. On a mismatch the archive is closed and the reason comes
    /// back instead, so a chosen file can be refused with a reason.
    /// </summary>
    public static async Task<(BaseArchive? Base, string Reason)> TryBaseAsync(string path, Manifest diff, IEnumerable<string> passwords, CancellationToken ct = default)
    {
        ZipArchiveReader reader;
        try { reader = ZipArchiveReader.OpenFile(path); }
        catch (Exception ex) { return (null, $"it could not be read as an archive ({ex.Message.Trim()})"); }

        try
        {
            if (!IsFileSet(reader)) return Refuse("it is not a file backup");

            string? password = null;
            if (reader.Entries.Any(e => e.Encrypted))
            {
                bool opened = false;
                foreach (string candidate in passwords.Where(p => !string.IsNullOrEmpty(p)).Distinct())
                    if (await OpensWithAsync(reader, candidate, ct).ConfigureAwait(false)) { password = candidate; opened = true; break; }
                if (!opened) return Refuse("the password does not open it");
            }

            var (manifest, _) = await ReadManifestAsync(reader, password, ct).ConfigureAwait(false);
            if (BaseMismatch(manifest, diff) is { } why) return Refuse(why);
            return (new BaseArchive(reader, password, path, manifest), "");
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or System.Security.Cryptography.CryptographicException)
        {
            return Refuse(ex.Message.Trim());
        }
        catch
        {
            // Cancelled, or anything else: the archive is closed all the same.
            reader.Dispose();
            throw;
        }

        (BaseArchive? Base, string Reason) Refuse(string why)
        {
            reader.Dispose();
            return (null, why);
        }
    }

    /// <summary>
    /// Finds the full backup a differential builds on. <see cref="BaseCandidates"/> says where to
    /// look and in what order, and <see cref="TryBaseAsync"/> accepts the first that matches. A
    /// stale one from an earlier day is passed over rather than accepted. What was refused is
    /// reported, since "not found" alone is useless to an operator who knows it is there.
    /// </summary>
    public static async Task<(BaseArchive? Base, IReadOnlyList<string> Notes)> FindBaseAsync(string diffPath, Manifest diff, IReadOnlyList<string> passwords, CancellationToken ct = default)
    {
        List<string> notes = [];
        foreach (string candidate in BaseCandidates(diffPath, diff))
        {
            ct.ThrowIfCancellationRequested();
            var (opened, why) = await TryBaseAsync(candidate, diff, passwords, ct).ConfigureAwait(false);
            if (opened is not null) return (opened, notes);
            notes.Add($"{Path.GetFileName(candidate)}: {why}");
        }
        return (null, notes);
    }

    /// <summary>
    /// Whether this password opens a backup. It reads one byte from the first encrypted entry,
    /// which is enough, because a wrong password fails on the first read rather than after the
    /// whole file. Every entry in a backup uses the same password, so this settles the archive
    /// either way.
    /// </summary>
    public static async Task<bool> OpensWithAsync(ZipArchiveReader reader, string password, CancellationToken ct = default)
    {
        ZipEntryInfo? probe = reader.Entries.FirstOrDefault(e => e.Encrypted);
        if (probe is null) return true; // nothing to decrypt, so nothing to be wrong
        try
        {
            await using Stream stream = reader.OpenEntry(probe, password);
            byte[] one = new byte[1];
            await stream.ReadAsync(one, ct).ConfigureAwait(false);
            return true;
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// Where an entry most likely came from on the machine it was backed up. A drive letter, or UNC
    /// with a server and share, at its head becomes a Windows path again. Anything else only gets
    /// backslashes.
    /// </summary>
    public static string OriginalHint(string entry)
    {
        string[] parts = entry.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length >= 3 && parts[0] == "UNC")
            return @"\\" + string.Join('\\', parts[1..]);
        if (parts.Length >= 1 && parts[0].Length == 1 && char.IsAsciiLetter(parts[0][0]))
            return parts[0].ToUpperInvariant() + @":\" + string.Join('\\', parts[1..]);
        return entry.Replace('/', '\\');
    }

    /// <summary>
    /// The part of an entry that names where it was taken from. For UNC, that is the server and
    /// share. For a drive letter, it is the drive and its first folder. Otherwise it is the first
    /// segment. The last segment is always left out, unless there is only one.
    /// </summary>
    public static string SourceFolderOf(string entry)
    {
        string[] parts = entry.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length <= 1) return entry;

        int depth = parts[0] == "UNC" ? 3 : LooksLikeOldNaming(entry) ? 2 : 1;
        return string.Join('/', parts.Take(Math.Min(depth, parts.Length - 1)));
    }

    /// <summary>
    /// Whether an entry is named the older way, after its full source path: a drive letter, or UNC
    /// with a server and share, at its head.
    /// </summary>
    public static bool LooksLikeOldNaming(string entry)
    {
        string[] parts = entry.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length >= 3 && parts[0] == "UNC") return true;
        return parts.Length >= 1 && parts[0].Length == 1 && char.IsAsciiLetter(parts[0][0]);
    }

    /// <summary>
    /// What <see cref="ManifestEntry"/> holds: the file list of a file backup.
    /// </summary>
    public sealed class Manifest
    {
        /// <summary>Which mirito-files format this is — see <see cref="FormatId"/> and <see cref="DifferentialFormatId"/>.</summary>
        [JsonPropertyName("format")] public string Format { get; set; } = "";
        [JsonPropertyName("createdUtc")] public DateTime CreatedUtc { get; set; }
        [JsonPropertyName("job")] public string Job { get; set; } = "";

        /// <summary>What the whole thing was grouped under.</summary>
        [JsonPropertyName("set")] public string Set { get; set; } = "";

        /// <summary>The computer MiriTo ran on, so this is readable without running anything on it.</summary>
        [JsonPropertyName("machine")] public string Machine { get; set; } = "";

        /// <summary>"full" or "differential".</summary>
        [JsonPropertyName("kind")] public string Kind { get; set; } = "";

        /// <summary>What identifies this backup; a differential names the full one it builds on by this.</summary>
        [JsonPropertyName("token")] public string Token { get; set; } = "";

        /// <summary>The full backup this differential builds on (absent in a full): the proof it is the right one, and where to look for it.</summary>
        [JsonPropertyName("base")] public BaseInfo? Base { get; set; }

        /// <summary>What was asked for, and whether the thing found was a file or a folder.</summary>
        [JsonPropertyName("sources")] public List<Source> Sources { get; set; } = [];

        /// <summary>
        /// One <c>O:…G:…D:…</c> descriptor per entry (null for one recorded without), de-duplicated.
        /// It is indexed by <see cref="FileEntry.Permissions"/> rather than carried per entry,
        /// because a tree has thousands of files sharing a few dozen ACLs. Restored only when asked.
        /// </summary>
        [JsonPropertyName("acl")] public List<string?>? Permissions { get; set; }

        /// <summary>
        /// The folders' permissions, by path relative to the source. Folders have no entry in the
        /// archive, so they need their own list. Applied parents first, so a folder's own access is
        /// set after what it gets from above.
        /// </summary>
        [JsonPropertyName("folderAcl")] public Dictionary<string, int>? FolderPermissions { get; set; }

        /// <summary>
        /// The descriptor at this index, or null when there is none or the index is out of range.
        /// </summary>
        public string? PermissionAt(int? index)
            => index is { } i && Permissions is { } all && i >= 0 && i < all.Count ? all[i] : null;

        [JsonPropertyName("files")] public List<FileEntry> Files { get; set; } = [];
        [JsonPropertyName("folders")] public List<string> Folders { get; set; } = [];
        [JsonPropertyName("skipped")] public List<Skipped> SkippedItems { get; set; } = [];

        /// <summary>Uncompressed bytes of every file named.</summary>
        public long TotalBytes => Files.Sum(f => f.Size);

        public bool IsDifferential => Format == DifferentialFormatId;

        /// <summary>
        /// How many of these files this archive does not carry, because the full backup it builds on
        /// does. This is the reason these archives are small.
        /// </summary>
        public int HeldInBase => Files.Count(f => f.InBase);
    }

    /// <summary>
    /// Which full backup a differential builds on, by a token rather than by name, time or size.
    /// </summary>
    public sealed class BaseInfo
    {
        /// <summary>The full backup's own <see cref="Manifest.Token"/>.</summary>
        [JsonPropertyName("token")] public string Token { get; set; } = "";

        [JsonPropertyName("createdUtc")] public DateTime CreatedUtc { get; set; }

        /// <summary>
        /// The base archive's file name, and where to look first when finding it, since both sit in
        /// the same destination folder.
        /// </summary>
        [JsonPropertyName("archive")] public string Archive { get; set; } = "";
    }

    public sealed class Source
    {
        [JsonPropertyName("file")] public bool IsFile { get; set; }
        [JsonPropertyName("path")] public string Path { get; set; } = "";
        [JsonPropertyName("entry")] public string Entry { get; set; } = "";
    }

    public sealed class FileEntry
    {
        /// <summary>What the file holds inside the archive — also where it goes, made relative.</summary>
        [JsonPropertyName("e")] public string Entry { get; set; } = "";

        [JsonPropertyName("s")] public long Size { get; set; }
        [JsonPropertyName("m")] public DateTime ModifiedUtc { get; set; }
        [JsonPropertyName("a")] public int Attributes { get; set; }

        /// <summary>SHA-256 of the <em>uncompressed</em> bytes. There is no per-entry CRC, so this is what verifies a file.</summary>
        [JsonPropertyName("h")] public string Sha256 { get; set; } = "";

        /// <summary>
        /// <see cref="InBaseMarker"/> when a differential left this file in the full backup it
        /// builds on. Left off when the file is in this archive as usual.
        /// </summary>
        [JsonPropertyName("in")] public string? In { get; set; }

        /// <summary>
        /// Index into <see cref="Manifest.Permissions"/> for this file, or null when none was recorded.
        /// </summary>
        [JsonPropertyName("p")] public int? Permissions { get; set; }

        [JsonIgnore] public bool InBase => In == InBaseMarker;
    }

    public sealed class Skipped
    {
        [JsonPropertyName("p")] public string Path { get; set; } = "";
        [JsonPropertyName("why")] public string Reason { get; set; } = "";
    }

    /// <summary>
    /// Every path a restore would write, worked out before the first one is touched.
    /// </summary>
    public sealed record Plan(
        IReadOnlyList<(FileEntry File, string Path)> Files,
        IReadOnlyList<string> Folders,
        string OutFolder = "")
    {
        /// <summary>How many of this plan's files already exist at their path.</summary>
        public int Existing => Files.Count(f => File.Exists(f.Path));
    }

    /// <summary>
    /// An entry whose path would have left the chosen folder. It is surfaced with the offending
    /// name, not swallowed: a wrong restore that says it worked is the one outcome this whole
    /// project exists to prevent.
    /// </summary>
    public sealed class UnsafeEntryException(string entry, string message) : IOException(message)
    {
        public string Entry { get; } = entry;
    }

    /// <summary>What <see cref="ExtractAsync"/> actually did — counted, because "done" has to mean something an operator can check.</summary>
    public sealed class ExtractResult
    {
        public int Written { get; set; }

        /// <summary>Files already at the destination, left alone rather than copied again because overwriting was not asked for.</summary>
        public int Kept { get; set; }

        public int Folders { get; set; }
        public long Bytes { get; set; }

        /// <summary>
        /// Files in the archive the manifest did not name. They are not in the plan and not
        /// written, because this manifest is the contract for what a folder's backup is. They are
        /// still surfaced.
        /// </summary>
        public int Unlisted { get; set; }

        /// <summary>
        /// Entries whose recorded access was put back (only when asked for — see
        /// <see cref="ExtractAsync"/>'s permissions option).
        /// </summary>
        public int PermissionsSet { get; set; }

        /// <summary>
        /// True when a recorded Owner could not be restored by this account, so only Access was set.
        /// </summary>
        public bool OwnersSkipped { get; set; }

        /// <summary>Files and folders that could not be written or did not match, each with its reason.</summary>
        public List<string> Problems { get; } = [];
    }

    /// <summary>What <see cref="VerifyAsync"/> found, so a caller can report it without throwing.</summary>
    public sealed record VerifyResult(int Checked, IReadOnlyList<string> Problems, int NotChecked = 0);

    /// <summary>
    /// A full backup opened for checking differentials against. It holds its reader, so
    /// <see cref="VerifyAsync"/> and <see cref="ExtractAsync"/> can take files from it, and closes
    /// it when disposed.
    /// </summary>
    public sealed class BaseArchive(ZipArchiveReader reader, string? password, string path, Manifest manifest) : IDisposable
    {
        public ZipArchiveReader Reader { get; } = reader;
        public string? Password { get; } = password;
        public string Path { get; } = path;
        public Manifest Manifest { get; } = manifest;
        public void Dispose() => Reader.Dispose();
    }

    /// <summary>Forwards writes to the extraction while folding the same bytes into a hash, so the copy is checked without a second pass.</summary>
    private sealed class HashingWriter(Stream inner, System.Security.Cryptography.IncrementalHash hash) : Stream
    {
        public override void Write(byte[] buffer, int offset, int count)
        {
            hash.AppendData(buffer, offset, count);
            inner.Write(buffer, offset, count);
        }

        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default)
        {
            hash.AppendData(buffer.Span);
            await inner.WriteAsync(buffer, ct).ConfigureAwait(false);
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct) => WriteAsync(buffer.AsMemory(offset, count), ct).AsTask();
        public override void Flush() => inner.Flush();
        public override Task FlushAsync(CancellationToken ct) => inner.FlushAsync(ct);

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
