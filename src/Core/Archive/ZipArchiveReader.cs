/*
 * Reads a ZIP archive, Zip64 and AES-encrypted entries included, from one seekable stream. The
 * constructor finds the end-of-central-directory record in the file's tail, follows the Zip64
 * locator when present, and parses the central directory into an entry list before any entry is
 * opened. OpenEntry seeks to an entry's local header and stacks a bounded or AES-decrypting
 * stream, plus inflation where needed, over that same stream. ExtractAsync drains such a stack
 * into a target and checks CRC, size or the authentication trailer, and VerifyAsync repeats this
 * for each entry.
 */
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

namespace MiriTo.Core.Archive;

/// <summary>
/// Reads a ZIP64 archive, including AES-encrypted entries. It only reads; it
/// never edits an archive.
/// </summary>
public sealed class ZipArchiveReader : IDisposable
{
    private const uint SigCentral = 0x02014b50;
    private const uint SigEocd = 0x06054b50;
    private const uint SigZip64Locator = 0x07064b50;
    private const uint SigZip64Eocd = 0x06064b50;

    /// <summary>
    /// This is the one archive stream every entry stream reads from, and Dispose closes it unless
    /// _leaveOpen is set.
    /// </summary>
    private readonly Stream _stream;
    private readonly bool _leaveOpen;
    private readonly List<ZipEntryInfo> _entries = new();

    public ZipArchiveReader(Stream stream, bool leaveOpen = false)
    {
        if (!stream.CanSeek)
        {
            throw new ArgumentException("A seekable stream is required.", nameof(stream));
        }

        _stream = stream;
        _leaveOpen = leaveOpen;
        // Parsing runs here, so a file that is not a usable archive fails at construction rather
        // than on first use.
        ReadCentralDirectory();
    }

    public IReadOnlyList<ZipEntryInfo> Entries => _entries;

    public static ZipArchiveReader OpenFile(string path)
    {
        // FileShare.Read lets other processes read the archive while it is open here, but not
        // write to it.
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024);
        try
        {
            return new ZipArchiveReader(stream);
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    private void ReadCentralDirectory()
    {
        var fileSize = _stream.Length;
        // The end record is 22 bytes plus a comment of at most 65,535 bytes, so this tail always
        // contains it when it exists; a smaller file is read whole.
        var tail = (int)Math.Min(fileSize, 66000L);
        var buffer = new byte[tail];
        _stream.Position = fileSize - tail;
        ReadExactly(buffer);

        var eocdAt = -1;
        // Scanning backwards from the last offset where a full 22-byte record fits finds the
        // signature nearest the end of the file first.
        for (var i = tail - 22; i >= 0; i--)
        {
            if (BinaryPrimitivesLE.ReadUInt32(buffer, i) == SigEocd)
            {
                eocdAt = i;
                break;
            }
        }

        if (eocdAt < 0)
        {
            throw new InvalidDataException("Not a ZIP archive: end-of-central-directory record not found.");
        }

        // These are the entry count, directory size and directory offset as the end record stores
        // them, in 16 and 32 bits; the Zip64 record below replaces them when present.
        long cdOffset = BinaryPrimitivesLE.ReadUInt32(buffer, eocdAt + 16);
        long cdSize = BinaryPrimitivesLE.ReadUInt32(buffer, eocdAt + 12);
        long entryCount = BinaryPrimitivesLE.ReadUInt16(buffer, eocdAt + 10);

        // The 20-byte Zip64 locator sits directly before the end record and holds at its byte 8
        // the offset of the Zip64 end record, whose fixed part is 56 bytes.
        if (eocdAt >= 20 && BinaryPrimitivesLE.ReadUInt32(buffer, eocdAt - 20) == SigZip64Locator)
        {
            var z64EocdAt = (long)BinaryPrimitivesLE.ReadUInt64(buffer, eocdAt - 20 + 8);
            if (z64EocdAt < 0 || z64EocdAt > fileSize - 56)
            {
                throw new InvalidDataException("Not a usable ZIP archive: the Zip64 locator points outside the file.");
            }

            var record = new byte[56];
            _stream.Position = z64EocdAt;
            ReadExactly(record);
            if (BinaryPrimitivesLE.ReadUInt32(record, 0) == SigZip64Eocd)
            {
                entryCount = (long)BinaryPrimitivesLE.ReadUInt64(record, 32);
                cdSize = (long)BinaryPrimitivesLE.ReadUInt64(record, 40);
                cdOffset = (long)BinaryPrimitivesLE.ReadUInt64(record, 48);
            }
        }

        // The central directory is read into one array. A corrupt or hostile
        // archive could name any size here, so the claim is checked against the
        // file before anything is allocated on it.
        if (cdSize < 0 || cdSize > MaxCentralDirectoryBytes || cdOffset < 0 || cdOffset > fileSize - cdSize)
        {
            // Example: in a 1,000-byte file, a claim of 200 bytes at offset 900 fails because 900
            // exceeds 1,000 minus 200; a claim above MaxCentralDirectoryBytes fails whatever the
            // file size.
            throw new InvalidDataException(
                $"Not a usable ZIP archive: the central directory claims {cdSize:N0} bytes at offset {cdOffset:N0} " +
                $"in a file of {fileSize:N0} bytes.");
        }

        var directory = new byte[cdSize];
        _stream.Position = cdOffset;
        ReadExactly(directory);

        var o = 0;
        // The loop ends after entryCount records, when fewer than the 46-byte fixed header remain,
        // or at the first bad signature, so a damaged directory yields a shorter list rather than
        // an error.
        for (long n = 0; n < entryCount && o + 46 <= directory.Length; n++)
        {
            if (BinaryPrimitivesLE.ReadUInt32(directory, o) != SigCentral)
            {
                break;
            }

            // These are fixed-header fields at their format offsets; the sizes and local offset
            // may be 0xFFFFFFFF placeholders, resolved by the Zip64 extra field.
            var method = BinaryPrimitivesLE.ReadUInt16(directory, o + 10);
            var modified = BinaryPrimitivesLE.ReadUInt32(directory, o + 12);
            var crc = BinaryPrimitivesLE.ReadUInt32(directory, o + 16);
            long compressed = BinaryPrimitivesLE.ReadUInt32(directory, o + 20);
            long uncompressed = BinaryPrimitivesLE.ReadUInt32(directory, o + 24);
            var nameLength = BinaryPrimitivesLE.ReadUInt16(directory, o + 28);
            var extraLength = BinaryPrimitivesLE.ReadUInt16(directory, o + 30);
            var commentLength = BinaryPrimitivesLE.ReadUInt16(directory, o + 32);
            long localOffset = BinaryPrimitivesLE.ReadUInt32(directory, o + 42);

            var name = Encoding.UTF8.GetString(directory, o + 46, nameLength);
            var actualMethod = method;
            byte aesStrength = 3; // AES-256 unless the 0x9901 field says otherwise

            // A Zip64 extra field carries any counts and sizes that overflowed 32 bits.
            var extraAt = o + 46 + nameLength;
            var extraEnd = extraAt + extraLength;
            while (extraAt + 4 <= extraEnd)
            {
                var id = BinaryPrimitivesLE.ReadUInt16(directory, extraAt);
                var size = BinaryPrimitivesLE.ReadUInt16(directory, extraAt + 2);
                var body = extraAt + 4;

                // Zip64 values appear only for fields holding 0xFFFFFFFF, in the order
                // uncompressed, compressed, local offset, so p advances only past values taken.
                // Example: if only the compressed size overflowed, it is the first 8 bytes.
                if (id == 0x0001)
                {
                    var p = body;
                    if (uncompressed == 0xFFFFFFFFL && p + 8 <= body + size)
                    {
                        uncompressed = (long)BinaryPrimitivesLE.ReadUInt64(directory, p);
                        p += 8;
                    }
                    if (compressed == 0xFFFFFFFFL && p + 8 <= body + size)
                    {
                        compressed = (long)BinaryPrimitivesLE.ReadUInt64(directory, p);
                        p += 8;
                    }
                    if (localOffset == 0xFFFFFFFFL && p + 8 <= body + size)
                    {
                        localOffset = (long)BinaryPrimitivesLE.ReadUInt64(directory, p);
                    }
                }
                else if (id == 0x9901 && size >= 7)
                {
                    aesStrength = directory[body + 4];
                    actualMethod = BinaryPrimitivesLE.ReadUInt16(directory, body + 5);
                }

                extraAt = body + size;
            }

            _entries.Add(new ZipEntryInfo
            {
                Name = name,
                HeaderMethod = method,
                ActualMethod = actualMethod,
                Crc = crc,
                CompressedSize = compressed,
                UncompressedSize = uncompressed,
                LocalHeaderOffset = localOffset,
                Encrypted = method == 99,
                AesStrength = aesStrength,
                LastWriteLocal = FromDosDateTime(modified),
            });

            o += 46 + nameLength + extraLength + commentLength;
        }
    }

    /// <summary>
    /// Opens an entry's plaintext stream. When no archive password was supplied
    /// for an encrypted entry this throws <see cref="CryptographicException"/>
    /// naming the entry.
    /// </summary>
    public Stream OpenEntry(ZipEntryInfo entry, string? password)
    {
        // This overload never calls Finish, so the authentication trailer is checked only when
        // reads through the returned stream reach the end of the ciphertext.
        return OpenEntry(entry, password, out _);
    }

    /// <summary>
    /// The AES layer is handed out separately because a DeflateStream may hide it, and ExtractAsync
    /// must call its Finish.
    /// </summary>
    private Stream OpenEntry(ZipEntryInfo entry, string? password, out AesDecryptStream? aes)
    {
        aes = null;

        // The central directory carries its own copy of the name and extra field,
        // which is not obliged to keep the same length as the local ones.
        var header = new byte[30];
        // The local header is 30 fixed bytes, with the name length at offset 26 and the extra
        // length at offset 28.
        _stream.Position = entry.LocalHeaderOffset;
        ReadExactly(header);
        var nameLength = BinaryPrimitivesLE.ReadUInt16(header, 26);
        var extraLength = BinaryPrimitivesLE.ReadUInt16(header, 28);

        // Example: a header at 1,000 with a 20-byte name and an 11-byte extra field puts the data
        // at 1,061.
        var dataStart = entry.LocalHeaderOffset + 30 + nameLength + extraLength;
        _stream.Position = dataStart;

        // For an encrypted entry the stored size also includes the salt, the verifier and the
        // 10-byte trailer, not only the ciphertext.
        long stored = entry.CompressedSize;

        Stream source;
        if (entry.Encrypted)
        {
            if (string.IsNullOrEmpty(password))
            {
                // A missing password raises the base CryptographicException and a wrong one raises
                // the derived type, so callers can tell them apart; catching the base type catches
                // both.
                throw new CryptographicException(
                    $"Entry '{entry.Name}' is encrypted but no archive password was supplied.");
            }

            // The salt is 8 bytes for AES-128, 12 for AES-192 and 16 for AES-256.
            var salt = new byte[4 + 4 * entry.AesStrength];
            // The salt and then the 2-byte verifier precede the ciphertext, so reading them leaves
            // the archive stream on the first ciphertext byte, where the AES stream starts.
            ReadExactly(salt);
            var verifier = new byte[2];
            ReadExactly(verifier);

            var keys = WinZipAes.DeriveKeys(password, salt);
            // A two-byte verifier lets about one wrong password in 65,536 through; the HMAC check
            // at the end of the payload catches those.
            if (!CryptographicOperations.FixedTimeEquals(verifier, keys.Verifier))
            {
                throw new WrongArchivePasswordException(
                    $"Wrong archive password for entry '{entry.Name}'.");
            }

            // Example: 1,000 stored bytes at AES-256 leave 1,000 minus 16 minus 2 minus 10, which
            // is 972 bytes of ciphertext.
            var cipherLength = stored - salt.Length - verifier.Length - 10;
            // ownsBase is false, so disposing the entry stream leaves the archive stream open for
            // further entries.
            source = aes = new AesDecryptStream(_stream, cipherLength, keys, ownsBase: false);
        }
        else
        {
            source = new BoundedStream(_stream, dataStart, stored);
        }

        // Method 0 is stored data, and any other method is inflated as Deflate.
        if (entry.ActualMethod == 0)
        {
            return source;
        }

        return new DeflateStream(source, CompressionMode.Decompress, leaveOpen: false);
    }

    /// <summary>
    /// The match is ordinal and case-insensitive; with duplicate names the first in directory order
    /// wins, and null means there is no such entry.
    /// </summary>
    public ZipEntryInfo? Find(string name) =>
        _entries.FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Decrypts (or inflates) an entry fully into <paramref name="target"/>,
    /// verifying the CRC for plain entries and the authentication code for
    /// encrypted ones. Returns the number of bytes written.
    /// </summary>
    public async Task<long> ExtractAsync(ZipEntryInfo entry, string? password, Stream target,
        IProgress<long>? progress = null, CancellationToken ct = default)
    {
        await using var src = OpenEntry(entry, password, out var aes);

        var crc = new Crc32();
        var buffer = new byte[256 * 1024];
        long total = 0;

        int read;
        // The CRC covers the plaintext as it is written, and progress reports the running total
        // rather than each chunk.
        while ((read = await src.ReadAsync(buffer.AsMemory(), ct).ConfigureAwait(false)) > 0)
        {
            crc.Append(buffer.AsSpan(0, read));
            await target.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            total += read;
            progress?.Report(total);
        }

        // Data is written and flushed before any check below, so when a check throws, the target
        // already holds the unverified bytes.
        await target.FlushAsync(ct).ConfigureAwait(false);

        if (aes is not null)
        {
            // Finish reads any ciphertext the inflater left unread and throws
            // CryptographicException if the trailer does not match.
            aes.Finish();
        }

        // Encrypted entries skip the CRC and rely on the HMAC check above instead.
        if (!entry.Encrypted && crc.Value != entry.Crc)
        {
            throw new InvalidDataException(
                $"CRC mismatch extracting '{entry.Name}' — the archive is corrupt.");
        }

        if (entry.Encrypted && entry.UncompressedSize > 0 && total != entry.UncompressedSize)
        {
            // AES entries may carry a zero uncompressed size, in which case the
            // size is not checked.
            throw new InvalidDataException(
                $"Size mismatch extracting '{entry.Name}': expected {entry.UncompressedSize:N0} bytes, got {total:N0}.");
        }
        if (!entry.Encrypted && total != entry.UncompressedSize)
        {
            throw new InvalidDataException(
                $"Size mismatch extracting '{entry.Name}': expected {entry.UncompressedSize:N0} bytes, got {total:N0}.");
        }

        return total;
    }

    /// <summary>Extracts and discards every entry, which is what "verify" means.</summary>
    public async Task VerifyAsync(string? password, CancellationToken ct = default)
    {
        // Entries are extracted to Stream.Null in directory order; the first failure propagates,
        // and the remaining entries go unchecked.
        foreach (var entry in _entries)
        {
            await ExtractAsync(entry, password, Stream.Null, null, ct).ConfigureAwait(false);
        }
    }

    private void ReadExactly(byte[] buffer)
    {
        var offset = 0;
        while (offset < buffer.Length)
        {
            // Read may return fewer bytes than asked, so this loops until the buffer is full; a
            // zero read means the archive ended early.
            var n = _stream.Read(buffer, offset, buffer.Length - offset);
            if (n <= 0)
            {
                throw new EndOfStreamException("Unexpected end of archive.");
            }

            offset += n;
        }
    }

    /// <summary>
    /// Largest central directory the reader will accept. A claim beyond it is
    /// refused rather than taken at its word.
    /// </summary>
    internal const long MaxCentralDirectoryBytes = 64L << 20;

    internal static DateTime FromDosDateTime(uint value)
    {
        // In DOS format the high 16 bits hold year-since-1980, month and day in 7, 4 and 5 bits,
        // and the low 16 hold hour, minute and halved seconds.
        var date = (int)(value >> 16);
        var time = (int)(value & 0xFFFF);
        try
        {
            return new DateTime(
                1980 + ((date >> 9) & 0x7F),
                (date >> 5) & 0x0F,
                date & 0x1F,
                (time >> 11) & 0x1F,
                (time >> 5) & 0x3F,
                (time & 0x1F) * 2);
        }
        catch (ArgumentOutOfRangeException)
        {
            // Invalid fields fall back to MinValue; a value of zero, for example, gives month 0
            // and lands here.
            return DateTime.MinValue;
        }
    }

    public void Dispose()
    {
        if (!_leaveOpen)
        {
            _stream.Dispose();
        }
    }

    /// <summary>An entry's stored bytes.</summary>
    private sealed class BoundedStream : Stream
    {
        private readonly Stream _base;
        private readonly long _start;
        private readonly long _length;
        private long _pos;

        public BoundedStream(Stream baseStream, long start, long length)
        {
            _base = baseStream;
            _start = start;
            _length = length;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            var remaining = _length - _pos;
            if (remaining <= 0)
            {
                return 0;
            }

            // Repositioning before each read lets other reads of the shared archive stream happen
            // between this stream's calls.
            _base.Position = _start + _pos;
            var n = _base.Read(buffer, offset, (int)Math.Min(count, remaining));
            _pos += n;
            return n;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => _length;
        public override long Position { get => _pos; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long o, SeekOrigin s) => throw new NotSupportedException();
        public override void SetLength(long v) => throw new NotSupportedException();
        public override void Write(byte[] b, int o, int c) => throw new NotSupportedException();
    }

    /// <summary>
    /// An entry's plaintext. Decrypting also authenticates the ciphertext, so this
    /// reads the stored payload to its end and checks the 10-byte HMAC-SHA1 trailer.
    /// </summary>
    private sealed class AesDecryptStream : Stream
    {
        private readonly Stream _base;
        private readonly long _cipherLength;
        private readonly WinZipAesCounter _counter;
        private readonly HMACSHA1 _mac;
        private readonly bool _ownsBase;
        private long _read;
        /// <summary>
        /// This flag ensures the 10-byte trailer is read and compared only once, whichever path
        /// reaches the end first.
        /// </summary>
        private bool _authChecked;

        public AesDecryptStream(Stream baseStream, long cipherLength, WinZipAes.Keys keys, bool ownsBase)
        {
            _base = baseStream;
            _cipherLength = cipherLength;
            _counter = new WinZipAesCounter(keys.Encryption);
            _mac = new HMACSHA1(keys.Mac);
            _ownsBase = ownsBase;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // At the end of the ciphertext the trailer is checked before zero is returned, so a
            // mismatch throws from the final read.
            var remaining = _cipherLength - _read;
            if (remaining <= 0)
            {
                CheckAuthCode();
                return 0;
            }

            var n = _base.Read(buffer, offset, (int)Math.Min(count, remaining));
            // An archive that ends early also triggers the check, which then fails because the
            // trailer cannot be read.
            if (n <= 0)
            {
                CheckAuthCode();
                return 0;
            }

            // The MAC covers the ciphertext as stored, so it is computed before the
            // stream is decrypted in place rather than after.
            _mac.TransformBlock(buffer, offset, n, null, 0);
            _counter.Transform(buffer.AsSpan(offset, n));

            _read += n;
            return n;
        }

        /// <summary>
        /// Reads the rest of the encrypted payload so the authentication code can
        /// be checked. Called at the end of a full extraction.
        /// </summary>
        public void Finish()
        {
            var sink = new byte[64 * 1024];
            while (Read(sink, 0, sink.Length) > 0)
            {
            }

            CheckAuthCode();
        }

        private void CheckAuthCode()
        {
            if (_authChecked)
            {
                return;
            }

            _authChecked = true;

            _mac.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
            var expected = new byte[10];
            var got = 0;
            while (got < expected.Length)
            {
                // The trailer is read from the archive stream's current position, which is just
                // past the ciphertext only when all of the ciphertext went through this stream.
                var n = _base.Read(expected, got, expected.Length - got);
                if (n <= 0)
                {
                    break;
                }

                got += n;
            }

            // The stored code is the first 10 bytes of the 20-byte HMAC-SHA1.
            var computed = _mac.Hash is { } hash ? hash[..10] : Array.Empty<byte>();
            if (got != expected.Length || !CryptographicOperations.FixedTimeEquals(expected, computed))
            {
                throw new CryptographicException(
                    "Archive authentication failed — the encrypted payload was modified or truncated.");
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _counter.Dispose();
                _mac.Dispose();
                if (_ownsBase)
                {
                    _base.Dispose();
                }
            }

            base.Dispose(disposing);
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => _cipherLength;
        public override long Position { get => _read; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long o, SeekOrigin s) => throw new NotSupportedException();
        public override void SetLength(long v) => throw new NotSupportedException();
        public override void Write(byte[] b, int o, int c) => throw new NotSupportedException();
    }
}
