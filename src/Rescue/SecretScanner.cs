/*
 * Reads the product's data store while other processes may hold it open, and picks out the value
 * stored after the last archive-password key. Unprotect then turns that base64 value back into the
 * clear password on this machine. The two calls are separate: FindArchivePassword returns the
 * captured base64 run, not clear text.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace MiriTo.Rescue;

/// <summary>
/// Finds and unwraps the archive password in the MiriTo data store.
///
/// <para>The record key appears as plain text in the store file, followed by the protected value as a
/// base64 run. So this scans for the key and takes the base64 run that follows it.</para>
/// </summary>
public static partial class SecretScanner
{
    /// <summary>The archive password the program wrote, without ever printing it.</summary>
    public static string? FindArchivePassword(string databasePath)
    {
        var bytes = ReadSharing(databasePath);
        // Turns the bytes into text so the regex can scan the store, binary parts included.
        var text = Encoding.Latin1.GetString(bytes);

        var matches = KeyThenBlob().Matches(text);
        if (matches.Count == 0) return null;

        // When a save failed the old value can still be in the log; the newest record is the one that counts.
        var hit = matches[^1];
        // Group 1 is the base64 run. It has not been unwrapped yet and must go through Unprotect.
        return hit.Groups[1].Value;
    }

    /// <summary>
    /// Unwraps a password protected for the local machine, with entropy tied to the machine name.
    /// </summary>
    public static string Unprotect(string base64)
    {
        // The entropy depends on the machine name, so unwrapping only works under the same name
        // the value was protected with. A bad base64 string throws FormatException, and a failed
        // unwrap throws CryptographicException.
        var entropy = SHA256.HashData(Encoding.UTF8.GetBytes("MiriTo.Backup.v1|" + Environment.MachineName));
        var clear = ProtectedData.Unprotect(Convert.FromBase64String(base64), entropy, DataProtectionScope.LocalMachine);
        // The clear bytes are zeroed once the string is built; the returned string itself stays in
        // memory.
        try { return Encoding.UTF8.GetString(clear); }
        finally { CryptographicOperations.ZeroMemory(clear); }
    }

    /// <summary>
    /// The store may be open for writing while this runs, so it is read through a share that lets that
    /// happen.
    /// </summary>
    private static byte[] ReadSharing(string path)
    {
        // Allowing ReadWrite and Delete sharing means a writer holding the store open does not
        // block this read. The whole file is loaded into memory.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                                          FileShare.ReadWrite | FileShare.Delete);
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }

    /// <summary>
    /// The record key, then the base64 value that follows it.
    ///
    /// <para><c>(?&lt;![A-Za-z0-9_-])</c> keeps longer names that merely contain <c>archive-password</c>
    /// out of the hits: they are not the record key.</para>
    /// </summary>
    [GeneratedRegex(@"(?<![A-Za-z0-9_-])archive-password([A-Za-z0-9+/=]{40,})", RegexOptions.CultureInvariant)]
    private static partial Regex KeyThenBlob();
}
