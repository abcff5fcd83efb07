namespace MiriTo.Core.Archive;

/// <summary>
/// One entry as the central directory describes it. The central directory is
/// what the reader trusts, since a local header may leave its sizes to a data
/// descriptor.
/// </summary>
public sealed class ZipEntryInfo
{
    public required string Name { get; init; }

    /// <summary>The method the header names: 99 for an AES-encrypted entry.</summary>
    public required ushort HeaderMethod { get; init; }

    /// <summary>How the bytes are compressed underneath any encryption: 0 stored, 8 deflated.</summary>
    public required ushort ActualMethod { get; init; }

    public required uint Crc { get; init; }
    public required long CompressedSize { get; init; }
    public required long UncompressedSize { get; init; }
    public required long LocalHeaderOffset { get; init; }
    public required bool Encrypted { get; init; }

    /// <summary>
    /// The key size an AES entry's 0x9901 field names: 1 for AES-128, 2 for AES-192, 3 for AES-256.
    /// It says how long the entry's salt is, so it is needed before a byte can be decrypted.
    /// </summary>
    public required byte AesStrength { get; init; }

    /// <summary>The DOS time stamp, which has no zone: it is the writing machine's local time.</summary>
    public required DateTime LastWriteLocal { get; init; }
}
