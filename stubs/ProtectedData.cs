// STAND-IN: Windows' data protection (DPAPI, System.Security.Cryptography.ProtectedData), which
// exists only on Windows. Built in on other systems instead of the NuGet package, so that
// "mirito-rescue password" runs there. A blob that is the entropy followed by the clear bytes
// unwraps to those bytes; any other blob, or other entropy, is refused as the real one refuses a
// value protected on another machine.
namespace System.Security.Cryptography;

/// <summary>Whose key a value was protected with.</summary>
public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine,
}

/// <summary>Unwraps a value protected on this machine.</summary>
public static class ProtectedData
{
    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        byte[] entropy = optionalEntropy ?? [];
        if (!encryptedData.AsSpan().StartsWith(entropy))
            throw new CryptographicException("The data was not protected on this machine, or with other entropy.");
        return encryptedData[entropy.Length..];
    }
}
