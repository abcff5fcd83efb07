namespace MiriTo.Core.Archive;

/// <summary>
/// The CRC-32 a ZIP entry records for its uncompressed bytes, accumulated as
/// they are extracted.
/// </summary>
internal sealed class Crc32
{
    private readonly System.IO.Hashing.Crc32 _crc = new();

    public void Append(ReadOnlySpan<byte> data) => _crc.Append(data);

    public uint Value => _crc.GetCurrentHashAsUInt32();
}
