/*
 * Appends a run of one repeated byte plus a 12-byte trailer to a file, and can later remove the
 * most recent run after checking it is intact. The trailer holds the magic text, a version byte,
 * the payload byte and the payload length as four bytes in the machine's byte order. Appends
 * stack, so each restore undoes only the last one, and restoring again undoes the one before it.
 */
using System.IO;
using System.Text;

namespace ED2K_Hash_Tool.Features.Core;

public static class HashTailModifier
{
    private const byte MarkerVersion = 1;
    private static readonly byte[] MagicBytes = Encoding.ASCII.GetBytes("Mobius");
    private const int TrailerLength = 12; // magic(6) + version(1) + payloadByte(1) + payloadLength(4)

    public static void AppendMarker(string filePath, byte payloadByte, int payloadLength)
    {
        if (payloadLength <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(payloadLength), "追加长度必须大于 0。");
        }

        // FileShare.None keeps other handles out while writing; the payload goes first and the
        // trailer last, so the trailer ends the file.
        using var stream = new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        stream.Seek(0, SeekOrigin.End);
        WritePayload(stream, payloadByte, payloadLength);
        WriteTrailer(stream, payloadByte, payloadLength);
    }

    /// <summary>
    /// 撤销最近一次追加的 Mobius 数据，失败时返回 false。
    /// </summary>
    public static bool TryRestoreLastMarker(string filePath, out string failureReason)
    {
        // The checks run in order: trailer present, length between 1 and 10,000,000, file long
        // enough, and every payload byte equal to the recorded byte; only then is the file
        // truncated.
        using var stream = new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);

        if (!TryReadTrailer(stream, out var payloadByte, out var payloadLength))
        {
            failureReason = "不是本工具追加的数据（未找到 Mobius 尾标记）。";
            return false;
        }

        if (payloadLength <= 0 || payloadLength > 10_000_000)
        {
            failureReason = "文件已被外部修改，无法安全还原。";
            return false;
        }

        var totalRemove = payloadLength + TrailerLength;
        if (stream.Length < totalRemove)
        {
            failureReason = "文件已被外部修改，无法安全还原。";
            return false;
        }

        // With a 5-byte payload, 17 bytes are removed: the file is cut at Length minus 17, and the
        // first 5 bytes from that point are checked before SetLength.
        var truncateAt = stream.Length - totalRemove;
        stream.Seek(truncateAt, SeekOrigin.Begin);
        for (var i = 0; i < payloadLength; i++)
        {
            var readByte = stream.ReadByte();
            if (readByte < 0 || readByte != payloadByte)
            {
                failureReason = "文件已被外部修改，无法安全还原。";
                return false;
            }
        }

        stream.SetLength(truncateAt);
        failureReason = string.Empty;
        return true;
    }

    private static void WritePayload(Stream stream, byte payloadByte, int payloadLength)
    {
        // The buffer holds at most 4096 bytes, so a 10000-byte payload is written as 4096, 4096
        // and 1808.
        var buffer = new byte[Math.Min(4096, payloadLength)];
        Array.Fill(buffer, payloadByte);

        var remaining = payloadLength;
        while (remaining > 0)
        {
            var chunk = Math.Min(buffer.Length, remaining);
            stream.Write(buffer, 0, chunk);
            remaining -= chunk;
        }
    }

    private static void WriteTrailer(Stream stream, byte payloadByte, int payloadLength)
    {
        stream.Write(MagicBytes, 0, MagicBytes.Length);
        stream.WriteByte(MarkerVersion);
        stream.WriteByte(payloadByte);
        var lenBytes = BitConverter.GetBytes(payloadLength);
        stream.Write(lenBytes, 0, lenBytes.Length);
    }

    private static bool TryReadTrailer(Stream stream, out byte payloadByte, out int payloadLength)
    {
        payloadByte = 0;
        payloadLength = 0;

        if (stream.Length < TrailerLength)
        {
            return false;
        }

        stream.Seek(-TrailerLength, SeekOrigin.End);
        Span<byte> trailer = stackalloc byte[TrailerLength];
        // A short read is treated as no trailer and is not retried.
        if (stream.Read(trailer) != TrailerLength)
        {
            return false;
        }

        for (var i = 0; i < MagicBytes.Length; i++)
        {
            if (trailer[i] != MagicBytes[i])
            {
                return false;
            }
        }

        if (trailer[MagicBytes.Length] != MarkerVersion)
        {
            return false;
        }

        payloadByte = trailer[MagicBytes.Length + 1];
        payloadLength = BitConverter.ToInt32(trailer.Slice(MagicBytes.Length + 2, 4));
        return true;
    }
}
