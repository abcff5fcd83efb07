using System.Buffers.Binary;

namespace MiriTo.Core.Archive;

/// <summary>
/// Little-endian reads at an offset into a byte array, which is how every
/// number in a ZIP record is stored.
/// </summary>
internal static class BinaryPrimitivesLE
{
    public static ushort ReadUInt16(byte[] buffer, int offset) =>
        BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(offset));

    public static uint ReadUInt32(byte[] buffer, int offset) =>
        BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(offset));

    public static ulong ReadUInt64(byte[] buffer, int offset) =>
        BinaryPrimitives.ReadUInt64LittleEndian(buffer.AsSpan(offset));
}
