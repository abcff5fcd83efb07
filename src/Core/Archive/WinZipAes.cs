using System.Security.Cryptography;
using System.Text;

namespace MiriTo.Core.Archive;

/// <summary>
/// The keys of a WinZip AE entry. PBKDF2 with HMAC-SHA1 and 1000 iterations
/// over the password and the entry's salt gives the AES key, then the
/// HMAC-SHA1 key, then the 2-byte password verifier, in that order.
/// </summary>
internal static class WinZipAes
{
    private const int Iterations = 1000;
    private const int VerifierLength = 2;

    public sealed record Keys(byte[] Encryption, byte[] Mac, byte[] Verifier);

    /// <summary>
    /// The salt's length says the key's: 8 bytes for AES-128, 12 for AES-192,
    /// 16 for AES-256.
    /// </summary>
    public static Keys DeriveKeys(string password, byte[] salt)
    {
        var keyLength = salt.Length * 2;
        var derived = Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(password), salt, Iterations, HashAlgorithmName.SHA1,
            keyLength * 2 + VerifierLength);

        return new Keys(
            derived[..keyLength],
            derived[keyLength..(keyLength * 2)],
            derived[(keyLength * 2)..]);
    }
}
