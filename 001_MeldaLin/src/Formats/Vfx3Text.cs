using System.Buffers.Binary;
using BymlSharp;

namespace MeldaLin.Formats;

/// <summary>
/// A particle file (<c>Vfx3</c>, <c>.vfxb</c>) read as what its channels mean, and turned back into it.
/// An emitter is what shoots particles, and bundles them. A renderer draws one kind of them.
///
/// The text lists, per emitter and renderer, the colour and alpha channels the file holds, and the
/// textures its samplers use. A channel holds one float, a whole number or an index into a table of
/// common numbers, three floats, one number spread over some of three ends, or a list of keys.
/// </summary>
public static class Vfx3Text
{
    /// <summary>
    /// Single-number kinds. Kinds not named here, other than the three-number ranges below, are
    /// shown as not_editable and are never written.
    /// </summary>
    const int FloatInFile = 0, FloatWhole = 1, FloatFromTable = 2;
    /// <summary>
    /// Each three-number form starts a run of Float3Patterns kinds, one kind per row of Patterns.
    /// Whole numbers are 14 to 20, table entries 21 to 27 and one float in the file 28 to 34. For
    /// example, kind 23 is form 21 with pattern 2, which is [0, 0, v].
    /// </summary>
    const int Float3InFile = 13, Float3Whole = 14, Float3FromTable = 21, Float3OneInFile = 28;
    // How many patterns of non-zero ends each form of one number as three has.
    const int Float3Patterns = 7;
    const int KeyedFloat = 69, ListFloat3 = 80, KeyedFloat3 = 81;

    // A keyed channel (69): where its list starts, how many keys, and how big each is.
    const int HeaderKeysAt = 24, CountAt = 32, StrideAt = 36, RangeAt = 40;
    /// <summary>
    /// Offsets inside a channel record: the info word, then the float that the in-file forms keep.
    /// </summary>
    const int InfoAt = 12, ValueAt = 16;
    // A record's kind is the low ten bits of its info field, its stored bits start at bit 13.
    const int KindMask = 0x3FF, BitsShift = 13;
    const int EsetTablesAt = 8, EsetEmitterCountAt = 16;

    // The channels looked up for every renderer, by the hash of emitter, renderer and channel.
    static readonly string[] ChannelNames =
    [
        "ParticleColor0/ParticleColor", "ParticleColor0/ParticleAlpha",
        "ParticleColor1/ParticleColor", "ParticleColor1/ParticleAlpha",
        "GlobalColor0/Color", "GlobalColor0/Alpha",
        "GlobalColor1/Color", "GlobalColor1/Alpha", "ColorScale/ColorScaleValue",
    ];

    /// <summary>
    /// Each thread has its own flag, and it starts false. Values that don't fit only get bent to
    /// fit inside a FitToStorage scope on the same thread.
    /// </summary>
    [ThreadStatic] static bool _fitting;

    /// <summary>
    /// The numbers a channel can index instead of holding a float, as their bits.
    /// </summary>
    static readonly uint[] CommonNumbers =
    [
        3211159142, 3209481421, 3208642560, 3207803699, 3206125978, 3204448256, 3201092813, 3197737370,
        3196059648, 3192704205, 3184315597, 3182973420, 3181631242, 3180960154, 3180289065, 3178611343,
        3175926989, 3173242634, 3170222735, 3167538381, 3164854026, 3156465418, 3153445519, 3148076810,
        3139688202, 3129152111, 3120763503, 3100751639, 953267991, 961656599, 966609234, 970045207,
        973279855, 974997842, 976715828, 978433815, 980151802, 981668463, 990057071, 992204554,
        994352038, 998445679, 1000593162, 1002740646, 1004888130, 1005961871, 1006834287, 1007908028,
        1008981770, 1017370378, 1020054733, 1022739087, 1025758986, 1028443341, 1031127695, 1032805417,
        1033476506, 1034147594, 1035489772, 1036831949, 1038174126, 1039516303, 1040522936, 1041194025,
        1041865114, 1042536202, 1043207291, 1043878380, 1044549468, 1045220557, 1045891645, 1046562734,
        1047233823, 1047904911, 1048576000, 1048911544, 1049247089, 1049582633, 1049918177, 1050253722,
        1050589266, 1050924810, 1051260355, 1051595899, 1051931443, 1052266988, 1052602532, 1052938076,
        1053273620, 1053609165, 1053944709, 1054280253, 1054615798, 1054951342, 1055286886, 1055622431,
        1055957975, 1056293519, 1056629064, 1056964608, 1057132380, 1057300152, 1057467924, 1057635697,
        1057803469, 1057971241, 1058139013, 1058306785, 1058474557, 1058642330, 1058810102, 1058977874,
        1059145646, 1059313418, 1059481190, 1059648963, 1059816735, 1059984507, 1060152279, 1060320051,
        1060487823, 1060655596, 1060823368, 1060991140, 1061158912, 1061326684, 1061494456, 1061662228,
        1061830001, 1061997773, 1062165545, 1062333317, 1062501089, 1062668861, 1062836634, 1063004406,
        1063172178, 1063339950, 1063507722, 1063675494, 1063843267, 1064011039, 1064178811, 1064346583,
        1064514355, 1064682127, 1064849900, 1065017672, 1065185444, 1065336439, 1065351538, 1065437102,
        1065520988, 1065604874, 1065688760, 1065772646, 1065856532, 1065940419, 1066024305, 1066108191,
        1066192077, 1067030938, 1067869798, 1068708659, 1069547520, 1070386381, 1071225242, 1072064102,
        1072902963, 1075838976, 1080452710,
    ];

    /// <summary>
    /// Which of a three-number channel's ends carry its one number, one row per pattern.
    /// </summary>
    static readonly bool[][] Patterns =
    [
        [true, false, false], [false, true, false], [false, false, true],
        [true, true, false], [false, true, true], [true, false, true],
        [true, true, true],
    ];

    static bool Fitting => _fitting;

    /// <summary>Values written from here on have to fit the file without any more room.</summary>
    public static IDisposable FitToStorage()
    {
        // Disposing puts back the value from before, so nested scopes don't switch fitting off for
        // the outer one.
        bool before = _fitting;
        _fitting = true;
        return new Scope(() => _fitting = before);
    }

    sealed class Scope : IDisposable
    {
        readonly Action _restore;
        public Scope(Action restore) => _restore = restore;
        public void Dispose() => _restore();
    }

    /// <summary>A channel: where it is, and what its record is, so the text and the file agree.</summary>
    readonly record struct Channel(string Emitter, string Renderer, string Name, long Record, int Kind);

    /// <summary>A texture a renderer samples: its id, and where the file points at the id's text.</summary>
    readonly record struct Sampler(string Emitter, string Renderer, string Name, ulong Guid, long Slot);

    public static bool IsVfx3(ReadOnlySpan<byte> data) => data.Length >= 4 && data[..4].SequenceEqual("BFFH"u8);

    static ulong U64(byte[] d, long pos)
    {
        // The bounds are checked as long before the cast to int, so a bad offset throws
        // InvalidDataException and not an overflow or slice error.
        if (pos < 0 || pos + 8 > d.Length)
            throw new InvalidDataException($"The particle data ends before offset 0x{pos:x}.");
        return BinaryPrimitives.ReadUInt64LittleEndian(d.AsSpan((int)pos));
    }

    static uint U32(byte[] d, long pos)
    {
        if (pos < 0 || pos + 4 > d.Length)
            throw new InvalidDataException($"The particle data ends before offset 0x{pos:x}.");
        return BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan((int)pos));
    }

    static float F32(byte[] d, long pos) => BitConverter.UInt32BitsToSingle(U32(d, pos));

    static void PutF32(byte[] d, long pos, double value)
    {
        if (pos < 0 || pos + 4 > d.Length)
            throw new InvalidDataException($"The particle data ends before offset 0x{pos:x}.");
        BinaryPrimitives.WriteSingleLittleEndian(d.AsSpan((int)pos), (float)value);
    }

    static string CString(byte[] d, long pos)
    {
        // Offset 0, or one past the data, reads as an empty name. A string with no terminating
        // zero also reads as empty.
        if (pos <= 0 || pos >= d.Length) return "";
        int end = Array.IndexOf(d, (byte)0, (int)pos);
        return end >= 0 ? System.Text.Encoding.UTF8.GetString(d, (int)pos, end - (int)pos) : "";
    }

    /// <summary>An emitter set's ordered pairs as the text names them: an emitter twice gets <c>#2</c>.</summary>
    public static IReadOnlyList<(string SetName, IReadOnlyList<string> Emitters)> Esets(byte[] d)
    {
        // Naming has to match Channels and Samplers, so that the text's keys find the same
        // emitters again.
        var (tables, count, width) = EsetRecords(d);
        var esets = new List<(string, IReadOnlyList<string>)>();
        var seen = new Dictionary<string, int>();
        for (uint i = 0; i < count; i++)
        {
            long record = tables + (long)i * width;
            string name = CString(d, (long)U64(d, record));
            int seenBefore = seen.GetValueOrDefault(name);
            seen[name] = seenBefore + 1;
            esets.Add((seenBefore == 0 ? name : $"{name}#{seenBefore + 1}", EmitterNames(d, record)));
        }
        return esets;
    }

    /// <summary>Where the emitter set records start, how many there are, and how far apart.</summary>
    static (long At, uint Count, uint Width) EsetRecords(byte[] d)
    {
        if (!IsVfx3(d)) throw new InvalidDataException("Not a Vfx3 particle file.");
        // The header's word at 0xAC points at the table whose first entry is the VFX3 block.
        long tables = U32(d, 0xAC);
        long vfx3 = (long)U64(d, tables);
        if (vfx3 + 32 > d.Length || !d.AsSpan((int)vfx3, 4).SequenceEqual("VFX3"u8))
            throw new InvalidDataException("The particle file has no VFX3 block.");
        long address = (long)U64(d, tables + 48);
        uint count = U32(d, tables + 56);
        uint width = U32(d, tables + 60);
        // A one-emitter file has none of this, and its emitter set's own record is where one is.
        if (address != vfx3 + 8 || count == 0 || width < 8 + 32 * 2)
            return (vfx3 + 8, 1, 104);
        return (address, count, width);
    }

    /// <summary>An emitter set's emitters by the names the file gives them, a repeated one numbered.</summary>
    static List<string> EmitterNames(byte[] d, long record)
    {
        var names = new List<string>();
        var seen = new Dictionary<string, int>();
        // The set record holds the emitter table pointer 8 bytes before its count.
        long table = (long)U64(d, record + EsetEmitterCountAt - 8);
        uint count = U32(d, record + EsetEmitterCountAt);
        for (uint e = 0; e < count; e++)
        {
            long node = (long)U64(d, table + e * 8);
            string name = CString(d, (long)U64(d, node));
            int seenBefore = seen.GetValueOrDefault(name);
            seen[name] = seenBefore + 1;
            names.Add(seenBefore == 0 ? name : $"{name}#{seenBefore + 1}");
        }
        return names;
    }

    /// <summary>Every channel of one emitter set's emitters, keyed through their functors.</summary>
    static List<Channel> Channels(byte[] d, int esetIndex = 0)
    {
        var (tables, count, width) = EsetRecords(d);
        if (esetIndex < 0 || esetIndex >= count)
            throw new InvalidDataException($"The particle file has no emitter set number {esetIndex}.");
        // Stepping back 8 makes record + EsetEmitterCountAt the same table pointer that
        // EmitterNames reads, and + 8 its count.
        long record = tables + esetIndex * width - 8;
        var channels = new List<Channel>();
        var seen = new Dictionary<string, int>();
        long emitters = (long)U64(d, record + EsetEmitterCountAt);
        uint emitterCount = U32(d, record + EsetEmitterCountAt + 8);
        for (uint e = 0; e < emitterCount; e++)
        {
            long node = (long)U64(d, emitters + e * 8);
            string storedName = CString(d, (long)U64(d, node));
            var records = new Dictionary<ulong, long>();   // hash to its record
            // The node holds four child lists, each a pointer followed 8 bytes later by a count.
            // Channel records are looked up by the hash in their first 8 bytes.
            for (int set = 0; set < 4; set++)
            {
                long block = (long)U64(d, node + 8 + set * 16);
                uint childCount = U32(d, node + 16 + set * 16);
                for (uint i = 0; i < childCount; i++)
                {
                    long child = (long)U64(d, block + i * 8);
                    // If two children share a hash, the later one wins.
                    records[U64(d, child)] = child;
                }
            }
            int seenBefore = seen.GetValueOrDefault(storedName);
            seen[storedName] = seenBefore + 1;
            string emitter = seenBefore == 0 ? storedName : $"{storedName}#{seenBefore + 1}";
            // the node's fifth list holds the emitter's renderer functors.
            long renderers = (long)U64(d, node + 8 + 4 * 16);
            uint rendererCount = U32(d, node + 16 + 4 * 16);
            for (uint m = 0; m < rendererCount; m++)
            {
                long functor = (long)U64(d, renderers + m * 8);
                string renderer = CString(d, (long)U64(d, functor + 32));
                foreach (var channelName in ChannelNames)
                {
                    // The hash uses the emitter's name as stored, without the #n suffix. A
                    // repeated emitter still finds its own records, because the lookup only
                    // searches this node's children.
                    var key = Vfx3Hash.Of($"{storedName}/{renderer}/{channelName}");
                    // A name with no hash, or a hash with no record, leaves that channel out of
                    // the text.
                    if (key is { } hash && records.TryGetValue(hash, out long channelRecord))
                        channels.Add(new Channel(emitter, renderer, channelName, channelRecord, (int)U32(d, channelRecord + 12) & KindMask));
                }
            }
        }
        return channels;
    }

    public static string ToText(byte[] data, int esetIndex = 0, string onlyEmitter = null, TextureNames textures = null)
    {
        var sb = new System.Text.StringBuilder();
        var channels = Channels(data, esetIndex).Where(c => onlyEmitter is null || c.Emitter == onlyEmitter).ToList();
        var samplers = textures is null
            ? new List<Sampler>()
            : Samplers(data, esetIndex).Where(s => onlyEmitter is null || s.Emitter == onlyEmitter).ToList();
        // Emitters and renderers come out in the order they first appear, channels first and then
        // samplers, with each pair listed once.
        foreach (var emitter in channels.Select(c => new { c.Emitter, c.Renderer }).Concat(samplers.Select(s => new { s.Emitter, s.Renderer })).Distinct().GroupBy(k => k.Emitter))
        {
            sb.Append(PyYamlScalar.Write(emitter.Key)).Append(":\n");
            foreach (string renderer in emitter.Select(k => k.Renderer))
            {
                sb.Append("    ").Append(renderer).Append(":\n");
                foreach (var c in channels.Where(c => c.Emitter == emitter.Key && c.Renderer == renderer))
                {
                    sb.Append("        ").Append(c.Name).Append(':');
                    AppendValue(sb, data, c);
                }
                var mine = samplers.Where(s => s.Emitter == emitter.Key && s.Renderer == renderer).ToList();
                if (mine.Count > 0)
                {
                    sb.Append("        Textures:\n");
                    foreach (var s in mine)
                        sb.Append("            ").Append(s.Name).Append(": ")
                          .Append(PyYamlScalar.Write(textures.NameOf(s.Guid) ?? s.Guid.ToString())).Append('\n');
                }
            }
        }
        // An empty result is written as an empty map, because ApplyText rejects anything that
        // isn't a map.
        return sb.Length > 0 ? sb.ToString() : "{}\n";
    }

    /// <summary>One row of floats, the way the game's YAML writes it: <c>[1, 0, 0.5]</c>.</summary>
    static string Flow(IEnumerable<double> values) => "[" + string.Join(", ", values.Select(PyYamlScalar.Float)) + "]";

    static double[] Floats(byte[] d, long pos, int count)
    {
        var floats = new double[count];
        for (int i = 0; i < count; i++) floats[i] = F32(d, pos + i * 4);
        return floats;
    }

    static void AppendValue(System.Text.StringBuilder sb, byte[] d, Channel c)
    {
        switch (c.Kind)
        {
            case FloatInFile:
            case FloatWhole:
            case FloatFromTable:
                // These kinds always yield a value from OneValue, so .Value can't throw here.
                sb.Append(' ').Append(PyYamlScalar.Float(OneValue(d, c.Record, c.Kind).Value)).Append('\n');
                return;
            case Float3InFile:
                sb.Append(' ').Append(Flow(Floats(d, c.Record + ValueAt, 3))).Append('\n');
                return;
        }
        if (IsThreeOfOne(c.Kind))
        {
            sb.Append(' ').Append(Flow(ThreeOfOne(c.Kind, OneValue(d, c.Record, c.Kind).Value))).Append('\n');
            return;
        }
        switch (c.Kind)
        {
            case KeyedFloat:
            case ListFloat3:
            case KeyedFloat3:
                var list = (long)U64(d, c.Record + HeaderKeysAt);
                uint count = U32(d, c.Record + CountAt);
                int stride = (int)U32(d, c.Record + StrideAt);
                // A keyed channel's value is a block list on the following lines, one item per
                // key, with stride bytes between keys.
                sb.Append('\n');
                for (uint k = 0; k < count; k++)
                {
                    long key = list + k * stride;
                    if (c.Kind == ListFloat3)
                        sb.Append("        -   color: ").Append(Flow(Floats(d, key, 3))).Append('\n');
                    else if (c.Kind == KeyedFloat3)
                    {
                        sb.Append("        -   value: ").Append(Flow(Floats(d, key, 3))).Append('\n');
                        // For three-value keys, the keyframe follows the three floats at +12.
                        // Single-value keys keep it at +4.
                        sb.Append("            keyframe: ").Append(PyYamlScalar.Float(F32(d, key + 12))).Append('\n');
                    }
                    else
                    {
                        sb.Append("        -   value: ").Append(PyYamlScalar.Float(F32(d, key))).Append('\n');
                        sb.Append("            keyframe: ").Append(PyYamlScalar.Float(F32(d, key + 4))).Append('\n');
                    }
                }
                return;
        }
        // Kinds this code can't rewrite are shown as not_editable. ApplyText skips them.
        sb.Append(" not_editable\n");
    }

    static double Number(Byml node, string what) =>
        node?.AsNumber() ?? throw new InvalidDataException(what + " needs a number.");

    static double[] Numbers(Byml node, int count, string what)
    {
        if (node is null || !node.IsArray || node.Count != count)
            throw new InvalidDataException($"{what} needs {count} numbers.");
        var values = new double[count];
        for (int i = 0; i < count; i++) values[i] = Number(node[i], what);
        return values;
    }

    /// <summary>Applies the text's values to the channels and textures it names, and nothing else.</summary>
    public static byte[] ApplyText(byte[] original, string yaml, int esetIndex = 0, TextureNames textures = null)
    {
        var changes = Byml.FromYaml(yaml);
        if (!changes.IsMap) throw new InvalidDataException("Invalid particle YAML: " + yaml);
        // Edits go to a copy. If an exception is thrown partway, the caller's array is left as it
        // was.
        var d = (byte[])original.Clone();
        foreach (var c in Channels(d, esetIndex))
        {
            // A channel the text doesn't mention keeps its bytes exactly.
            if (changes[c.Emitter] is not { IsMap: true } emitter
                || emitter[c.Renderer] is not { IsMap: true } renderer
                || renderer[c.Name] is not { } edit) continue;
            string what = $"{c.Emitter}/{c.Renderer}/{c.Name}";
            switch (c.Kind)
            {
                case FloatInFile:
                case FloatWhole:
                case FloatFromTable:
                {
                    float value = (float)Number(edit, what);
                    // An unchanged value is not rewritten, so a whole or table channel keeps its
                    // kind and bits. For example, a value of 0.5 read from the table stays a table
                    // entry and does not become a plain float.
                    if (!SameBits(value, OneValue(d, c.Record, c.Kind).Value)) PutOne(d, c, value, 0, what);
                    break;
                }
                case Float3InFile:
                {
                    var values = Numbers(edit, 3, what);
                    // All three floats are written every time, because this form stores them
                    // directly.
                    for (int i = 0; i < 3; i++) PutF32(d, c.Record + ValueAt + i * 4, values[i]);
                    break;
                }
                default:
                    if (IsThreeOfOne(c.Kind))
                        PutThreeOfOne(d, c, Numbers(edit, 3, what), what);
                    else if (c.Kind is KeyedFloat or ListFloat3 or KeyedFloat3)
                        PutKeys(d, c, edit, what);
                    break;
            }
        }
        if (textures is not null) ApplyTextures(d, changes, esetIndex, textures);
        return d;
    }

    static ulong? ParseGuid(string text) =>
        ulong.TryParse(text, System.Globalization.NumberStyles.None, null, out var guid) ? guid : null;

    /// <summary>Every texture the renderers of one emitter set sample, with the place its id is pointed at.</summary>
    static List<Sampler> Samplers(byte[] d, int esetIndex)
    {
        var (tables, count, width) = EsetRecords(d);
        if (esetIndex < 0 || esetIndex >= count) return [];
        long record = tables + esetIndex * width - 8;
        var samplers = new List<Sampler>();
        var seen = new Dictionary<string, int>();
        long emitters = (long)U64(d, record + EsetEmitterCountAt);
        uint emitterCount = U32(d, record + EsetEmitterCountAt + 8);
        for (uint e = 0; e < emitterCount; e++)
        {
            long node = (long)U64(d, emitters + e * 8);
            string storedName = CString(d, (long)U64(d, node));
            int seenBefore = seen.GetValueOrDefault(storedName);
            seen[storedName] = seenBefore + 1;
            string emitter = seenBefore == 0 ? storedName : $"{storedName}#{seenBefore + 1}";
            long renderers = (long)U64(d, node + 8 + 4 * 16);
            uint rendererCount = U32(d, node + 16 + 4 * 16);
            for (uint m = 0; m < rendererCount; m++)
            {
                long functor = (long)U64(d, renderers + m * 8);
                string renderer = CString(d, (long)U64(d, functor + 32));
                long names = (long)U64(d, functor + 80);
                long slots = (long)U64(d, functor + 88);
                uint samplerCount = U32(d, functor + 104);
                // A renderer with more than 32 samplers, or with a null names or slots pointer, is
                // treated as having no textures.
                if (samplerCount > 32 || names <= 0 || slots <= 0) continue;
                for (uint s = 0; s < samplerCount; s++)
                {
                    long slot = slots + s * 8;
                    // Only slots whose text is all digits count. NumberStyles.None rejects signs,
                    // spaces and separators.
                    if (ParseGuid(CString(d, (long)U64(d, slot))) is { } guid)
                        samplers.Add(new Sampler(emitter, renderer, CString(d, (long)U64(d, names + s * 8)), guid, slot));
                }
            }
        }
        return samplers;
    }

    static void ApplyTextures(byte[] data, Byml changes, int esetIndex, TextureNames textures)
    {
        foreach (var s in Samplers(data, esetIndex))
        {
            if (changes[s.Emitter] is not { IsMap: true } e || e[s.Renderer] is not { IsMap: true } r
                || r["Textures"] is not { IsMap: true } map || map[s.Name]?.AsString() is not { } name
                || name == (textures.NameOf(s.Guid) ?? s.Guid.ToString())) continue;
            string what = $"{s.Emitter}/{s.Renderer}/Textures/{s.Name}";
            // A name the file doesn't list gets an id cut from the one it replaces.
            ulong guid = textures.Guid(name, s.Guid, data)
                ?? throw new InvalidDataException($"{what} names the texture '{name}', which this file does not list and cannot be added from the texture it replaces.");
            // The slot points at the id's digits as text in the file.
            long text = FindText(data, guid.ToString())
                ?? throw new InvalidDataException($"{what}: the particle data has no text for the new texture's id.");
            // The slot stores the offset of the id's text, not the id itself. The text must
            // already be somewhere in the data.
            BinaryPrimitives.WriteUInt64LittleEndian(data.AsSpan((int)s.Slot), (ulong)text);
        }
    }

    /// <summary>
    /// A string's offset by its text, ending in a zero byte.
    /// </summary>
    internal static long? FindText(byte[] d, string digits)
    {
        // The trailing zero stops a match on a number that continues further digits.
        byte[] wanted = [.. System.Text.Encoding.ASCII.GetBytes(digits), 0];
        int at = d.AsSpan().IndexOf(wanted);
        // A match may end a longer number: read from there, the text is just these digits, which is
        // how a new id cut from the tail of an old one finds its text.
        return at < 0 ? null : at;
    }

    public sealed class TextureNames
    {
        readonly Dictionary<ulong, string> _names = new();
        readonly Dictionary<string, ulong> _guids = new(StringComparer.Ordinal);
        /// <summary>Names that were given a new id here.</summary>
        public List<(ulong Guid, string Name)> Added { get; } = [];

        // A new id keeps more than this many of the old id's digits.
        const int Digits = 8;

        public static TextureNames From(Byml textures)
        {
            var names = new TextureNames();
            if (textures is not null && textures.IsArray)
                foreach (var texture in textures.AsArray)
                    if (texture["guid"] is { } id && id.Type == BymlType.UInt64 && texture["name"]?.AsString() is { } name)
                    {
                        names._names[id.UInt64] = name;
                        names._guids[name] = id.UInt64;
                    }
            return names;
        }
        public string NameOf(ulong guid) => _names.GetValueOrDefault(guid);
        /// <summary>A name's id, or a new one cut from the tail of the id it replaces.</summary>
        internal ulong? Guid(string name, ulong from, byte[] data)
        {
            if (_guids.TryGetValue(name, out var already)) return already;
            var digits = from.ToString();
            // Only tails longer than Digits are tried, longest first. A 19-digit id offers the
            // tails starting at positions 1 to 10, which are 18 down to 9 digits long.
            for (int start = 1; start < digits.Length - Digits; start++)
            {
                // A tail starting with 0 would read back as a shorter number.
                if (digits[start] == '0') continue;
                ulong novel = ulong.Parse(digits[start..], System.Globalization.CultureInfo.InvariantCulture);
                // Ids that are already taken are skipped, so two names never share an id.
                if (_names.ContainsKey(novel)) continue;
                _names[novel] = name;
                _guids[name] = novel;
                Added.Add((novel, name));
                return novel;
            }
            return null;
        }
    }

    /// <summary>Whether two floats have the very same bits.</summary>
    static bool SameBits(float a, float b) => BitConverter.SingleToUInt32Bits(a) == BitConverter.SingleToUInt32Bits(b);

    static void PutThreeOfOne(byte[] d, Channel c, double[] values, string what)
    {
        var current = ThreeOfOne(c.Kind, OneValue(d, c.Record, c.Kind).Value);
        bool same = true;
        for (int i = 0; i < 3; i++)
            same &= SameBits((float)values[i], (float)current[i]);
        if (same) return;
        // Three different ends are three numbers no channel holds at once. When fitting, ends at
        // least half the largest become it and the rest become 0.
        float[] distinct = values.Select(v => (float)v).Distinct().Where(v => v != 0).ToArray();
        if (distinct.Length > 1 && Fitting)
        {
            double top = values.Max();
            // For example, [1, 0.6, 0.2] has a largest value of 1. 0.6 is at least 0.5, so the
            // result is [1, 1, 0].
            values = values.Select(v => v >= top / 2 ? top : 0).ToArray();
            distinct = [(float)top];
        }
        if (distinct.Length > 1)
            throw new InvalidDataException(what + " holds one number across its channels, so the ones that aren't 0 must match, for example [1, 0, 0] for red. The file has no room for three different numbers here.");
        // When all three ends are 0, the current pattern is kept and 0 is stored.
        int pattern = distinct.Length == 0 ? c.Kind - FormOf(c.Kind)
            : Array.FindIndex(Patterns, p => p[0] == (values[0] != 0) && p[1] == (values[1] != 0) && p[2] == (values[2] != 0));
        PutOne(d, c, (float)(distinct.Length == 0 ? 0 : distinct[0]), pattern, what);
    }
    static bool IsThreeOfOne(int kind) => kind >= Float3Whole && kind < Float3Whole + 3 * Float3Patterns;
    /// <summary>The first kind of a three-number form; the kinds after it are its patterns.</summary>
    static int FormOf(int kind) => Float3Whole + (kind - Float3Whole) / Float3Patterns * Float3Patterns;
    /// <summary>One number out of its channel. Whole is a signed 16 bit, and a table one's bits index CommonNumbers.</summary>
    static float? OneValue(byte[] d, long record, int kind)
    {
        int form = IsThreeOfOne(kind) ? FormOf(kind) : kind;
        // 16 stored bits, taken from bit 13 up.
        uint bits = U32(d, record + InfoAt) >> BitsShift & 0xFFFF;
        switch (form)
        {
            case FloatInFile or Float3OneInFile:
                return F32(d, record + ValueAt);
            case FloatWhole or Float3Whole:
                // The bits are read as signed: 0xFFFF gives -1.
                return (short)bits;
            case FloatFromTable or Float3FromTable:
                if (bits >= CommonNumbers.Length)
                    throw new InvalidDataException($"A particle channel asks for common number {bits}, past the end of the table.");
                return BitConverter.UInt32BitsToSingle(CommonNumbers[bits]);
        }
        return null;
    }
    /// <summary>One of the three forms of three numbers: the pattern's ends carry it, the rest are 0.</summary>
    static double[] ThreeOfOne(int kind, float value)
    {
        var pattern = Patterns[kind - FormOf(kind)];
        return [pattern[0] ? value : 0, pattern[1] ? value : 0, pattern[2] ? value : 0];
    }
    /// <summary>Sets a record's kind, and its stored bits when there are any.</summary>
    static void SetKindAndBits(byte[] d, long record, int kind, uint? bits)
    {
        uint info = U32(d, record + InfoAt);
        info = info & ~(uint)KindMask | (uint)kind;
        if (bits is { } value)
            info = info & 0xE0001FFF | value << BitsShift;
        BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan((int)record + InfoAt), info);
    }
    /// <summary>Writes one number to a channel in whichever of its three storages holds the value.</summary>
    static void PutOne(byte[] d, Channel c, float value, int pattern, string what)
    {
        bool three = IsThreeOfOne(c.Kind);
        int form = three ? FormOf(c.Kind) : c.Kind;
        int whole = three ? Float3Whole : FloatWhole;
        int table = three ? Float3FromTable : FloatFromTable;
        if (form is FloatInFile or Float3OneInFile)   // a plain 32 bit float, always wide enough
        {
            PutF32(d, c.Record + ValueAt, value);
            SetKindAndBits(d, c.Record, form + pattern, null);
            return;
        }
        int entry = Array.IndexOf(CommonNumbers, BitConverter.SingleToUInt32Bits(value));
        // 3 and -200 fit a whole record. 0.5 or 40000 don't, and can only be stored if the table
        // lists their exact bits.
        bool fits = value == MathF.Truncate(value) && value is >= short.MinValue and <= short.MaxValue;
        // A whole number that fits is stored as whole. A table channel only stays a table channel
        // when the value isn't whole or isn't in range but is in the table.
        if ((form == whole && fits) || (form == table && entry < 0 && fits))   // i16(N), then the low 16 bits
            SetKindAndBits(d, c.Record, whole + pattern, (ushort)(short)value);
        else if (entry >= 0)                      // not a whole number that fits, but the table holds it
            SetKindAndBits(d, c.Record, table + pattern, (uint)entry);
        else throw new InvalidDataException(what + " has no room for " + PyYamlScalar.Float(value)
            + ": this channel only holds a whole number or one of the game's common numbers, such as 0.5 or 0.75.");
    }
    /// <summary>Writes a record's keys from the text, which must have as many keys as the file.</summary>
    static void PutKeys(byte[] d, Channel c, Byml edit, string what)
    {
        long list = (long)U64(d, c.Record + HeaderKeysAt);
        int count = (int)U32(d, c.Record + CountAt);
        int stride = (int)U32(d, c.Record + StrideAt);
        // The file's key count is fixed, so the text must have the same number of keys.
        if (!edit.IsArray || edit.Count != count)
            throw new InvalidDataException($"{what} has {count} keys, and adding or removing keys isn't supported.");
        int n = c.Kind == KeyedFloat ? 1 : 3;
        var largest = new double[n];
        var smallest = new double[n];
        Array.Fill(largest, double.NegativeInfinity);
        Array.Fill(smallest, double.PositiveInfinity);
        bool changed = false;
        for (int k = 0; k < edit.Count; k++)
        {
            var key = edit[k];
            long at = list + (long)k * stride;
            var values = c.Kind switch
            {
                KeyedFloat => [Number(key["value"], what + " value")],
                ListFloat3 => Numbers(key["color"], 3, what + " color"),
                _ => Numbers(key["value"], 3, what + " value"),
            };
            for (int j = 0; j < n; j++)
            {
                // The comparison uses the bits as they were before this write.
                changed |= BitConverter.SingleToUInt32Bits((float)values[j]) != U32(d, at + j * 4);
                PutF32(d, at + j * 4, values[j]);
                largest[j] = Math.Max(largest[j], (float)values[j]);
                smallest[j] = Math.Min(smallest[j], (float)values[j]);
            }
            if (c.Kind != ListFloat3)
            {
                double when = Number(key["keyframe"], what + " keyframe");
                long keyAt = at + n * 4;
                changed |= BitConverter.SingleToUInt32Bits((float)when) != U32(d, keyAt);
                PutF32(d, keyAt, when);
            }
        }
        // The range block is only rewritten when at least one key actually changed.
        if (!changed) return;
        // Each column's largest value, then each column's smallest.
        for (int j = 0; j < n; j++)
        {
            // The block holds 2n floats: n of one column value, then n of the other. That is 2
            // floats for single-value keys and 6 for three-value keys.
            PutF32(d, c.Record + RangeAt + j * 4, largest[j]);
            PutF32(d, c.Record + RangeAt + (n + j) * 4, smallest[j]);
        }
    }
}
