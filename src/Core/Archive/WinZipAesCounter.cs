using System.Buffers.Binary;
using System.Security.Cryptography;

namespace MiriTo.Core.Archive;

/// <summary>
/// AES in counter mode as WinZip AE uses it: the counter is a little-endian
/// number that starts at 1. Encrypting and decrypting are the same operation.
/// </summary>
internal sealed class WinZipAesCounter : IDisposable
{
    private const int BlockSize = 16;

    private readonly Aes _aes;
    private readonly byte[] _counter = new byte[BlockSize];
    private readonly byte[] _keystream = new byte[BlockSize];
    private ulong _blockNumber;

    /// <summary>How much of the current keystream block is used up; a full block forces the next.</summary>
    private int _used = BlockSize;

    public WinZipAesCounter(byte[] key)
    {
        _aes = Aes.Create();
        _aes.Key = key;
    }

    /// <summary>
    /// XORs the keystream into <paramref name="data"/> in place. Calls may be
    /// of any length: a block left part-used carries over to the next call.
    /// </summary>
    public void Transform(Span<byte> data)
    {
        for (var i = 0; i < data.Length; i++)
        {
            if (_used == BlockSize)
            {
                BinaryPrimitives.WriteUInt64LittleEndian(_counter, ++_blockNumber);
                _aes.EncryptEcb(_counter, _keystream, PaddingMode.None);
                _used = 0;
            }

            data[i] ^= _keystream[_used++];
        }
    }

    public void Dispose() => _aes.Dispose();
}
