using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;

namespace MiriTo.Rescue;

/// <summary>
/// Restores the encryption flag on AES-encrypted zip entries.
///
/// An entry stored with the AES method (99) should have bit 0 of its general
/// purpose flags set, both in its central-directory record and in its local
/// header. Where the central record lacks that bit, this sets it again in both
/// places and leaves every other byte of the archive as it was.
/// </summary>
public static class ZipFlagRepair
{
    /// <summary>What the restore did.</summary>
    public sealed record Result(Result.Kind Outcome, int Entries, string Message, string? Written)
    {
        public enum Kind { Repaired, AlreadyCorrect, NotRepairable }
    }

    private const uint LocalHeaderSignature = 0x04034b50;
    private const uint CentralHeaderSignature = 0x02014b50;
    private const uint EndOfCentralDirectory = 0x06054b50;
    private const uint Zip64Locator = 0x07064b50;
    private const uint Zip64EndOfCentralDirectory = 0x06064b50;

    private const ushort AesMethod = 99;
    private const long MaxDirectory = 256L * 1024 * 1024;

    /// <summary>
    /// Sets the encryption flag on every AES entry that lacks it. A clean
    /// archive comes straight back with nothing written: the destination is
    /// written only when the source needs repairing. With
    /// <paramref name="inPlace"/> the source is edited where it lies;
    /// otherwise a repaired copy lands beside it.
    /// </summary>
    public static Result Repair(string file, bool inPlace)
    {
        List<long> patches;
        int found;
        try
        {
            using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
            var (p, n, reason) = Plan(stream);
            if (reason is not null)
            {
                return new Result(Result.Kind.NotRepairable, 0, reason, null);
            }
            patches = p;
            found = n;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A file that cannot be read is reported, not a crash.
            return new Result(Result.Kind.NotRepairable, 0, e.Message, null);
        }

        if (found == 0)
        {
            return new Result(Result.Kind.AlreadyCorrect, 0, "already correct", null);
        }

        var destination = inPlace ? file : StripExtension(file) + ".repaired.zip";
        string? scratch = null;
        try
        {
            if (!inPlace)
            {
                // Staged beside the final and moved into place only when
                // complete, so a failed run never leaves something that could
                // pass for a finished copy.
                scratch = destination + ".partial";
                File.Copy(file, scratch, overwrite: true);
            }

            using (var f = new FileStream(scratch ?? destination, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                var b = new byte[1];
                foreach (var at in patches)
                {
                    f.Position = at;
                    f.ReadExactly(b.AsSpan());
                    b[0] |= 1;
                    f.Position = at;
                    f.Write(b);
                }
                f.Flush(flushToDisk: true);
            }

            if (scratch is not null)
            {
                File.Move(scratch, destination, overwrite: true);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            if (scratch is not null)
            {
                try { File.Delete(scratch); } catch (Exception) { }
            }
            return new Result(Result.Kind.NotRepairable, 0, "could not be written: " + e.Message, null);
        }

        return new Result(Result.Kind.Repaired, found, "repaired", destination);
    }

    /// <summary>
    /// The offsets of the flag bytes that need the encryption bit set, the
    /// number of entries affected, or the reason the archive cannot be read.
    /// </summary>
    private static (List<long> Patches, int Found, string? Failure) Plan(FileStream stream)
    {
        var patches = new List<long>();
        var length = stream.Length;
        if (length < 22 || U32(ReadAt(stream, 0, 4), 0) != LocalHeaderSignature)
        {
            return (patches, 0, "not a zip file");
        }

        // The end-of-central-directory record sits within the last 22 bytes
        // plus a comment of up to 64 KiB.
        var tailLength = (int)Math.Min(length, 22 + 65535);
        var tail = ReadAt(stream, length - tailLength, tailLength);
        var eocd = -1;
        for (var at = tailLength - 22; at >= 0; at--)
        {
            if (U32(tail, at) == EndOfCentralDirectory)
            {
                eocd = at;
                break;
            }
        }
        if (eocd < 0)
        {
            return (patches, 0, "no central directory");
        }

        var eocdOffset = length - tailLength + eocd;
        var entries = (long)U16(tail, eocd + 10);
        var directoryOffset = (long)U32(tail, eocd + 16);
        var directoryEnd = eocdOffset;

        if (directoryOffset == uint.MaxValue || entries == 0xFFFF)
        {
            var locatorOffset = eocdOffset - 20;
            if (locatorOffset < 0 || U32(ReadAt(stream, locatorOffset, 4), 0) != Zip64Locator)
            {
                return (patches, 0, "zip64 locator missing");
            }
            var zip64 = BinaryPrimitives.ReadInt64LittleEndian(ReadAt(stream, locatorOffset + 8, 8));
            if (zip64 < 0 || zip64 + 56 > length)
            {
                return (patches, 0, "zip64 record missing");
            }
            var record = ReadAt(stream, zip64, 56);
            if (U32(record, 0) != Zip64EndOfCentralDirectory)
            {
                return (patches, 0, "zip64 record missing");
            }
            entries = BinaryPrimitives.ReadInt64LittleEndian(record.AsSpan(32));
            directoryOffset = BinaryPrimitives.ReadInt64LittleEndian(record.AsSpan(48));
            directoryEnd = zip64;
        }

        if (directoryOffset < 0 || directoryOffset > directoryEnd)
        {
            return (patches, 0, "central directory out of range");
        }
        if (directoryEnd - directoryOffset > MaxDirectory)
        {
            return (patches, 0, "central directory too large");
        }

        var central = ReadAt(stream, directoryOffset, (int)(directoryEnd - directoryOffset));
        var found = 0;
        var entryAt = 0;
        for (var i = 0L; i < entries; i++)
        {
            if (entryAt + 46 > central.Length || U32(central, entryAt) != CentralHeaderSignature)
            {
                break;
            }
            var flags = U16(central, entryAt + 8);
            var method = U16(central, entryAt + 10);
            var nameLength = U16(central, entryAt + 28);
            var extraLength = U16(central, entryAt + 30);
            var commentLength = U16(central, entryAt + 32);
            var localOffset = (long)U32(central, entryAt + 42);
            if (localOffset == uint.MaxValue)
            {
                localOffset = Zip64LocalOffset(central, entryAt, nameLength, extraLength);
            }

            // An AES entry whose central record lacks the encryption bit gets
            // it set there and, when its local header can be found, there too.
            if (method == AesMethod && (flags & 1) == 0)
            {
                patches.Add(directoryOffset + entryAt + 8);
                if (localOffset >= 0 && localOffset + 30 <= length &&
                    U32(ReadAt(stream, localOffset, 4), 0) == LocalHeaderSignature)
                {
                    patches.Add(localOffset + 6);
                }
                found++;
            }

            entryAt += 46 + nameLength + extraLength + commentLength;
        }
        return (patches, found, null);
    }

    private static byte[] ReadAt(FileStream stream, long offset, int count)
    {
        var b = new byte[count];
        stream.Position = offset;
        stream.ReadExactly(b.AsSpan());
        return b;
    }

    /// <summary>The central record's local-header offset, from its zip64 extra.</summary>
    private static long Zip64LocalOffset(byte[] b, int central, int nameLength, int extraLength)
    {
        var extra = central + 46 + nameLength;
        var end = extra + extraLength;
        while (extra < end - 3 && extra + 4 <= b.Length)
        {
            var id = U16(b, extra);
            var size = U16(b, extra + 2);
            if (id == 1)
            {
                var skip = 0;
                if (U32(b, central + 24) == uint.MaxValue)
                {
                    skip += 8;
                }
                if (U32(b, central + 20) == uint.MaxValue)
                {
                    skip += 8;
                }
                var at = extra + 4 + skip;
                if (at + 8 <= b.Length)
                {
                    return BinaryPrimitives.ReadInt64LittleEndian(b.AsSpan(at));
                }
            }
            extra += 4 + size;
        }
        return -1;
    }

    /// <summary>The repaired copy's name: the source's own stem and directory.</summary>
    private static string StripExtension(string file) =>
        Path.Combine(Path.GetDirectoryName(file) ?? "", Path.GetFileNameWithoutExtension(file));

    private static ushort U16(byte[] b, int at) => BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(at));

    private static uint U32(byte[] b, int at) => BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(at));
}
