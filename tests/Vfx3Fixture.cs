using System.Buffers.Binary;
using System.Text;
using BymlSharp;
using MeldaLin.Formats;

namespace Tests;

/// <summary>A small Vfx3 particle binary, and the particle file around it, made in code.</summary>
internal static class Vfx3Fixture
{
    /// <summary>The only effect set's name.</summary>
    public const string Set = "Fire";

    /// <summary>The first and third emitter's name; the text calls the third <c>Flame#2</c>.</summary>
    public const string Flame = "Flame";

    /// <summary>The second emitter's name.</summary>
    public const string Smoke = "Smoke";

    /// <summary>The name of each emitter's one renderer.</summary>
    public const string Renderer = "Billboard";

    /// <summary>The name of Flame's one sampler, which shows under <c>Textures:</c>.</summary>
    public const string Sampler = "Albedo";

    /// <summary>The id of the texture Flame's sampler names: 19 digits, so new ids can be cut from its tail.</summary>
    public const ulong TextureGuid = 1234567890123456789;

    /// <summary>The name the particle file lists for <see cref="TextureGuid"/>.</summary>
    public const string TextureName = "Fire_Alb";

    /// <summary>A second texture the file lists but no sampler uses.</summary>
    public const ulong OtherGuid = 9876543210987654321;

    /// <summary>The name of <see cref="OtherGuid"/>; it sorts after <see cref="TextureName"/>.</summary>
    public const string OtherName = "Smoke_Alb";

    // The channel kinds used, and where 0.5 sits in Vfx3Text's table of common numbers.
    const int FloatFromTable = 2, Float3InFile = 13, KeyedFloat3 = 81, HalfEntry = 99;

    /// <summary>
    /// The Vfx3 binary: set <see cref="Set"/> with emitters Flame, Smoke and Flame again, each with
    /// one <see cref="Renderer"/>. Flame holds ParticleColor0/ParticleColor [1, 0.5, 0.25] as three
    /// floats, ParticleColor0/ParticleAlpha 0.5 from the table, and sampler <see cref="Sampler"/>
    /// naming <see cref="TextureGuid"/>. Smoke holds ParticleColor0/ParticleColor [0.25, 0.25, 0.25].
    /// Flame#2 holds ParticleColor0/ParticleColor as two keys: [1, 1, 1] at 0 and [0.5, 0.25, 0] at 30.
    /// </summary>
    public static byte[] Binary()
    {
        // Room enough for the ~1.4 KB built here; the unused tail is cut off at the end.
        var d = new byte[0x800];
        // The header runs to the word at 0xAC that points at the tables.
        int end = 0xB0;
        // Blocks are handed out one after another, each 8-aligned as the reader's 8-byte words expect.
        int Take(int size) { int at = end; end = (at + size + 7) & ~7; return at; }
        void U32(int at, uint v) => BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(at), v);
        void U64(int at, long v) => BinaryPrimitives.WriteUInt64LittleEndian(d.AsSpan(at), (ulong)v);
        void Floats(int at, params float[] v)
        {
            for (int i = 0; i < v.Length; i++) BinaryPrimitives.WriteSingleLittleEndian(d.AsSpan(at + i * 4), v[i]);
        }
        // Zero-terminated; the buffer is zeroed, so the terminator is already there.
        int Text(string s) { int at = Take(s.Length + 1); Encoding.UTF8.GetBytes(s, d.AsSpan(at)); return at; }
        int List(params int[] items)
        {
            int at = Take(items.Length * 8);
            for (int i = 0; i < items.Length; i++) U64(at + i * 8, items[i]);
            return at;
        }
        // A channel record is found by the hash of the stored emitter name (no #2), renderer and
        // channel in its first 8 bytes; its info word holds the kind and, from bit 13, its bits.
        int Record(string emitter, string channel, int size, int kind, uint bits = 0)
        {
            int at = Take(size);
            U64(at, (long)Vfx3Hash.Of($"{emitter}/{Renderer}/{channel}")!.Value);
            U32(at + 12, (uint)kind | bits << 13);
            return at;
        }
        int Color(string emitter, params float[] rgb)
        {
            int at = Record(emitter, "ParticleColor0/ParticleColor", 32, Float3InFile);
            Floats(at + 16, rgb);
            return at;
        }
        // A renderer functor: its name at +32, and with a sampler, the lists of sampler names (+80)
        // and of slots pointing at the texture id's digits (+88), and their count (+104).
        int Functor(bool sampled)
        {
            int at = Take(112);
            U64(at + 32, Text(Renderer));
            if (!sampled) return at;
            U64(at + 80, List(Text(Sampler)));
            U64(at + 88, List(Text(TextureGuid.ToString())));
            U32(at + 104, 1);
            return at;
        }
        // An emitter node: its name, four child lists of which the first holds the channel
        // records, and a fifth list of renderer functors. Each list is a pointer, its count 8 later.
        int Emitter(string name, int functor, params int[] records)
        {
            int at = Take(88);
            U64(at, Text(name));
            U64(at + 8, List(records));
            U32(at + 16, (uint)records.Length);
            U64(at + 72, List(functor));
            U32(at + 80, 1);
            return at;
        }

        "BFFH"u8.CopyTo(d);
        int tables = Take(64), vfx3 = Take(8 + 104), set = vfx3 + 8;
        U32(0xAC, (uint)tables);
        // The tables' first entry is the VFX3 block; the set records follow it, 104 bytes each.
        U64(tables, vfx3);
        U64(tables + 48, set);
        U32(tables + 56, 1);
        U32(tables + 60, 104);
        "VFX3"u8.CopyTo(d.AsSpan(vfx3));

        int flame = Emitter(Flame, Functor(true), Color(Flame, 1, 0.5f, 0.25f),
            Record(Flame, "ParticleColor0/ParticleAlpha", 32, FloatFromTable, HalfEntry));
        int smoke = Emitter(Smoke, Functor(false), Color(Smoke, 0.25f, 0.25f, 0.25f));
        // Two keys of three floats and a keyframe, then the range block: each column's largest, then smallest.
        int keyed = Record(Flame, "ParticleColor0/ParticleColor", 64, KeyedFloat3), keys = Take(32);
        Floats(keys, 1, 1, 1, 0, 0.5f, 0.25f, 0, 30);
        U64(keyed + 24, keys);
        U32(keyed + 32, 2);
        U32(keyed + 36, 16);
        Floats(keyed + 40, 1, 1, 1, 0.5f, 0.25f, 0);
        int flame2 = Emitter(Flame, Functor(false), keyed);

        U64(set, Text(Set));
        U64(set + 8, List(flame, smoke, flame2));
        U32(set + 16, 3);
        return d[..end];
    }

    /// <summary>
    /// The particle file: a BYML (version 7, little-endian) whose PtclBin is <see cref="Binary"/>
    /// and whose Textures list, sorted by name, holds <see cref="TextureName"/> and <see cref="OtherName"/>.
    /// </summary>
    public static byte[] File()
    {
        // BymlSharp has no public way to make a list, so the list is read from YAML.
        var textures = Byml.FromYaml($$"""
            - {guid: !ul {{TextureGuid}}, name: {{TextureName}}}
            - {guid: !ul {{OtherGuid}}, name: {{OtherName}}}

            """);
        var root = Byml.Map(new Dictionary<string, Byml> { ["PtclBin"] = Byml.From(Binary()), ["Textures"] = textures });
        return new BymlFile(root, 7, bigEndian: false).Write();
    }
}
