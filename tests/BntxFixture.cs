using System.Text;
using BntxSharp.NX;
using TexSharp;

namespace Tests;

/// <summary>
/// Builds BNTX files for tests in the layout a game ships: file header, NX header, _STR, _DIC,
/// memory pool, texture table, one BRTI per texture, BRTD with the tiled data, and _RLT.
/// </summary>
internal static class BntxFixture
{
    /// <summary>
    /// A BNTX holding the textures, one array layer each, tiled block-linear in their own format.
    /// <c>Rgba</c> holds 4 bytes a pixel; the base level alone gives one mip level, and the
    /// following levels appended one after another (as EditBntxPixels hands them) give more.
    /// </summary>
    public static byte[] Build(params (string Name, SurfaceFormat Format, int Width, int Height, byte[] Rgba)[] textures)
    {
        var n = textures.Length;
        static int Align(int value, int to) => (value + to - 1) / to * to;
        // _STR: the empty string first (the dictionary root's key), then the file's and textures' names.
        string[] strings = ["", "fixture", .. textures.Select(t => t.Name)];
        var str = new int[strings.Length];
        var pos = 0x58 + 0x14;
        for (var i = 0; i < strings.Length; i++) (str[i], pos) = (pos, Align(pos + 3 + strings[i].Length, 2));
        var dic = Align(pos, 8);
        var pool = dic + 8 + 16 * (n + 1);
        var table = pool + 0x150;
        pos = table + 8 * n;
        var (surfaces, mips, info) = (new Surface[n], new List<int>[n], new int[n]);
        for (var i = 0; i < n; i++)
        {
            var (_, format, width, height, rgba) = textures[i];
            var texFormat = Enum.Parse<TexFormat>(format.ToString());
            // Mip 0 takes the smallest block height that covers its rows of blocks, at most 16 GOBs.
            var rows = texFormat >= TexFormat.BC1_UNORM ? (height + 3) / 4 : height;
            var log2 = 0;
            while (log2 < 4 && 8 << log2 < rows) log2++;
            surfaces[i] = new Surface(texFormat, width, height, log2);
            mips[i] = [0];
            for (int m = 0, seen = 0; (seen += surfaces[i].RgbaSize(m)) < rgba.Length; m++) mips[i].Add(mips[i][m] + surfaces[i].MipSize(m));
            info[i] = pos;
            pos += 0xA0 + 8 * mips[i].Count;
        }
        // Each texture's data starts on a 0x200 boundary, as the BRTI's alignment says.
        var brtd = Align(pos + 0x10, 0x200) - 0x10;
        var data = new int[n];
        pos = brtd + 0x10;
        for (var i = 0; i < n; i++) (data[i], pos) = (Align(pos, 0x200), Align(pos, 0x200) + mips[i][^1] + surfaces[i].MipSize(mips[i].Count - 1));
        var rlt = Align(pos, 8);

        var f = new byte[rlt + 0x40];
        void Put(int at, long value, int size) { for (var b = 0; b < size; b++) f[at + b] = (byte)(value >> 8 * b); }
        void Text(int at, string text) => Encoding.UTF8.GetBytes(text).CopyTo(f, at);
        var pointers = new List<(int At, int Section)>();
        void Pointer(int at, int target) { Put(at, target, 8); pointers.Add((at, target >= brtd ? 1 : 0)); }

        Text(0, "BNTX");
        Put(0x08, 0x400C_FEFF_0004_0000, 8); // version 4, little-endian, file alignment 2^12, 64-bit pointers
        Put(0x10, str[1] + 2, 4);
        Put(0x16, 0x58, 2);
        Put(0x18, rlt, 4);
        Text(0x20, "NX  ");
        Put(0x24, n, 4);
        Pointer(0x28, table);
        Pointer(0x30, brtd);
        Pointer(0x38, dic);
        Pointer(0x40, pool);
        Text(0x58, "_STR");
        Put(0x5C, (n > 0 ? info[0] : brtd) - 0x58, 4);
        Put(0x60, dic - 0x58, 4);
        Put(0x68, strings.Length - 1, 4);
        for (var i = 0; i < strings.Length; i++) { Put(str[i], strings[i].Length, 2); Text(str[i] + 2, strings[i]); }

        // _DIC: a Patricia tree over the names, their bits counted from the last character up;
        // node 0 is the root, with bit -1 and the empty key.
        static int Bit(string key, int bit) => bit < 0 || bit / 8 >= key.Length ? 0 : key[^(bit / 8 + 1)] >> bit % 8 & 1;
        List<int> bits = [-1], left = [0], right = [0];
        for (var k = 1; k <= n; k++)
        {
            var key = strings[k + 1];
            int Child(int node) => Bit(key, bits[node]) == 1 ? right[node] : left[node];
            var (parent, child) = (0, left[0]);
            while (bits[parent] < bits[child]) (parent, child) = (child, Child(child));
            var bit = 0;
            while (Bit(key, bit) == Bit(strings[child == 0 ? 0 : child + 1], bit)) bit++;
            (parent, child) = (0, left[0]);
            while (bits[parent] < bits[child] && bits[child] < bit) (parent, child) = (child, Child(child));
            bits.Add(bit);
            left.Add(Bit(key, bit) == 1 ? child : k);
            right.Add(Bit(key, bit) == 1 ? k : child);
            if (Bit(key, bits[parent]) == 1) right[parent] = k; else left[parent] = k;
        }
        Text(dic, "_DIC");
        Put(dic + 4, n, 4);
        for (var k = 0; k <= n; k++)
        {
            Put(dic + 8 + 16 * k, bits[k], 4);
            Put(dic + 12 + 16 * k, left[k] | right[k] << 16, 4);
            Pointer(dic + 16 + 16 * k, str[k == 0 ? 0 : k + 1]);
        }

        for (var i = 0; i < n; i++)
        {
            var (at, t) = (info[i], textures[i]);
            Pointer(table + 8 * i, at);
            Text(at, "BRTI");
            Put(at + 4, (i + 1 < n ? info[i + 1] : brtd) - at, 4);
            Put(at + 8, 0xA0 + 8 * mips[i].Count, 4);
            Put(at + 0x10, 0x0201, 2); // flags 1, 2D storage; tile mode 0 is block-linear
            Put(at + 0x16, mips[i].Count, 2);
            Put(at + 0x18, 1, 4); // one sample
            Put(at + 0x1C, (int)t.Format, 4);
            Put(at + 0x20, 0x20, 4); // read by shaders
            Put(at + 0x24, (uint)t.Width | (long)t.Height << 32, 8);
            Put(at + 0x2C, 1 | 1L << 32, 8); // depth 1, array length 1
            Put(at + 0x34, surfaces[i].BlockHeightLog2, 4);
            Put(at + 0x50, mips[i][^1] + surfaces[i].MipSize(mips[i].Count - 1), 4);
            Put(at + 0x54, 0x200, 4);
            Put(at + 0x58, 0x05040302, 4); // channels read as R, G, B, A
            Put(at + 0x5C, 1, 1); // 2D image
            Pointer(at + 0x60, str[i + 2]);
            Pointer(at + 0x68, 0x20);
            Pointer(at + 0x70, at + 0xA0);
            for (int m = 0, read = 0; m < mips[i].Count; read += surfaces[i].RgbaSize(m++))
            {
                Pointer(at + 0xA0 + 8 * m, data[i] + mips[i][m]);
                surfaces[i].WriteRgba(t.Rgba.AsSpan(read, surfaces[i].RgbaSize(m)), f.AsSpan(data[i] + mips[i][m]), m);
            }
        }
        Text(brtd, "BRTD");
        Put(brtd + 4, (rlt - brtd) * 0x100000001L, 8); // next block and block size

        // _RLT: section 0 relocates the pointers into the headers, section 1 those into the data;
        // each entry covers a run of adjacent pointers.
        var runs = new List<(int At, int Section, int Count)>();
        foreach (var (at, section) in pointers.OrderBy(p => p.Section).ThenBy(p => p.At))
            if (runs.Count > 0 && runs[^1] is var last && last.Section == section && last.At + 8 * last.Count == at) runs[^1] = last with { Count = last.Count + 1 };
            else runs.Add((at, section, 1));
        Array.Resize(ref f, rlt + 0x40 + 8 * runs.Count);
        Text(rlt, "_RLT");
        Put(rlt + 4, rlt, 4);
        Put(rlt + 8, 2, 4);
        for (var s = 0; s < 2; s++)
        {
            Put(rlt + 0x18 + 0x18 * s, s == 0 ? 0 : brtd, 4);
            Put(rlt + 0x1C + 0x18 * s, s == 0 ? brtd : rlt - brtd, 4);
            Put(rlt + 0x20 + 0x18 * s, s == 0 ? 0 : runs.Count(r => r.Section == 0), 4);
            Put(rlt + 0x24 + 0x18 * s, runs.Count(r => r.Section == s), 4);
        }
        for (var r = 0; r < runs.Count; r++) Put(rlt + 0x40 + 8 * r, (uint)runs[r].At | (long)(runs[r].Count << 16 | 1) << 32, 8);
        Put(0x1C, f.Length, 4);
        return f;
    }
}
