// A small working replacement for the outside library Yaz0Sharp, which no package registry
// serves, written from its callers: Yaz0, the game's LZ77 compression with a 16-byte header.
using System.Buffers.Binary;

namespace Yaz0Sharp;

/// <summary>Yaz0 compression: groups of eight items, each a literal byte or a back reference.</summary>
public static class Yaz0
{
    public static bool IsYaz0(ReadOnlySpan<byte> data) => data.StartsWith("Yaz0"u8);

    public static byte[] Decompress(ReadOnlySpan<byte> data)
    {
        if (!IsYaz0(data)) throw new InvalidDataException("Not Yaz0 data.");
        var output = new byte[BinaryPrimitives.ReadUInt32BigEndian(data[4..])];
        int src = 16, dst = 0;
        while (dst < output.Length)
        {
            var group = data[src++];
            for (var bit = 7; bit >= 0 && dst < output.Length; bit--)
            {
                if ((group >> bit & 1) != 0)
                {
                    output[dst++] = data[src++];
                    continue;
                }
                // Two bytes give the distance back and a length of 2 to 17; a zero length nibble
                // means a third byte holds the length less 0x12.
                int b1 = data[src++], b2 = data[src++];
                var from = dst - ((b1 & 0x0F) << 8 | b2) - 1;
                var length = b1 >> 4 == 0 ? data[src++] + 0x12 : (b1 >> 4) + 2;
                for (var i = 0; i < length; i++) output[dst++] = output[from + i];
            }
        }
        return output;
    }

    /// <summary>Compresses with a greedy search of the last 4 KiB, the most a reference reaches.</summary>
    public static byte[] Compress(ReadOnlySpan<byte> data)
    {
        var output = new List<byte>(data.Length / 2 + 16) { (byte)'Y', (byte)'a', (byte)'z', (byte)'0' };
        // The size, then eight zero bytes: no alignment, and the reserved word.
        var header = new byte[12];
        BinaryPrimitives.WriteUInt32BigEndian(header, (uint)data.Length);
        output.AddRange(header);
        // The last position of each three-byte prefix, and the one before it, so a search walks a chain.
        var last = new Dictionary<int, int>();
        var previous = new int[data.Length];
        var pos = 0;
        while (pos < data.Length)
        {
            var groupAt = output.Count;
            output.Add(0);
            for (var bit = 7; bit >= 0 && pos < data.Length; bit--)
            {
                var (distance, length) = Longest(data, pos, last, previous);
                if (length < 3)
                {
                    output[groupAt] |= (byte)(1 << bit);
                    output.Add(data[pos]);
                    Remember(data, pos++, last, previous);
                    continue;
                }
                var back = distance - 1;
                if (length >= 0x12)
                {
                    output.Add((byte)(back >> 8));
                    output.Add((byte)back);
                    output.Add((byte)(length - 0x12));
                }
                else
                {
                    output.Add((byte)((length - 2) << 4 | back >> 8));
                    output.Add((byte)back);
                }
                for (var i = 0; i < length; i++) Remember(data, pos++, last, previous);
            }
        }
        return [.. output];
    }

    private static void Remember(ReadOnlySpan<byte> data, int pos, Dictionary<int, int> last, int[] previous)
    {
        if (pos + 3 > data.Length) return;
        var key = data[pos] << 16 | data[pos + 1] << 8 | data[pos + 2];
        previous[pos] = last.TryGetValue(key, out var before) ? before : -1;
        last[key] = pos;
    }

    private static (int Distance, int Length) Longest(ReadOnlySpan<byte> data, int pos, Dictionary<int, int> last, int[] previous)
    {
        if (pos + 3 > data.Length) return (0, 0);
        var max = Math.Min(0x111, data.Length - pos);
        int best = 0, bestDistance = 0;
        var key = data[pos] << 16 | data[pos + 1] << 8 | data[pos + 2];
        // The chain is cut after a few hundred steps, which keeps a run of equal bytes from turning quadratic.
        for (int at = last.TryGetValue(key, out var found) ? found : -1, steps = 0; at >= 0 && pos - at <= 0x1000 && steps < 256; at = previous[at], steps++)
        {
            var length = 0;
            while (length < max && data[at + length] == data[pos + length]) length++;
            if (length > best) (best, bestDistance) = (length, pos - at);
            if (best == max) break;
        }
        return (bestDistance, best);
    }
}
