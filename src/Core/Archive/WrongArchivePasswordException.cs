using System.Security.Cryptography;

namespace MiriTo.Core.Archive;

/// <summary>
/// The archive had no password, or one that does not open it, and could not be read.
///
/// <para>
/// Built out of <see cref="CryptographicException"/> so a caller that already
/// handles that one still works.
/// </para>
/// </summary>
public sealed class WrongArchivePasswordException : CryptographicException
{
    public WrongArchivePasswordException(string message)
        : base(message)
    {
    }
}
