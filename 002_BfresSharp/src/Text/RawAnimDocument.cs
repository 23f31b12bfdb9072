/*
 * Plain mutable shapes that hold an animation field by field, with one class per record: an
 * animation owns a list of items, and each item owns lists of parameter infos, pattern infos,
 * curves and constants. The classes hold no logic. Strings, lists and arrays start empty rather
 * than null, so they need no null check unless set to null. Fields marked nullable, such as
 * NameHash, BaseDataList, UserData and the key arrays, may be absent.
 */
namespace BfresSharp.Text;

public sealed class RawAnimDocument
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public ushort Flags { get; set; }
    public ushort Pad { get; set; }
    public int FrameCount { get; set; }
    public ushort[] BindIndices { get; set; } = Array.Empty<ushort>();
    public List<string> TextureNames { get; set; } = new();
    public long[] TextureBinds { get; set; } = Array.Empty<long>();
    public List<RawItemDocument> Items { get; set; } = new();
    public uint BakedSize { get; set; }
    public List<UserDataDocument>? UserData { get; set; }
}

public sealed class RawItemDocument
{
    public string Name { get; set; } = "";
    public ulong? NameHash { get; set; }
    public ushort ShaderParamCurveIndex { get; set; }
    public ushort TexturePatternCurveIndex { get; set; }
    public ushort VisualConstantIndex { get; set; }
    public ushort VisualCurveIndex { get; set; }
    public ushort BeginVisualConstantIndex { get; set; }
    public int InfoIndex { get; set; }
    public ushort[]? BaseDataList { get; set; }
    public List<RawParamDocument> ParamAnimInfos { get; set; } = new();
    public List<RawPatternDocument> PatternAnimInfos { get; set; } = new();
    public List<RawCurveDocument> Curves { get; set; } = new();
    public List<RawConstantDocument> Constants { get; set; } = new();
}

public sealed class RawParamDocument
{
    public string Name { get; set; } = "";
    public ulong? NameHash { get; set; }
    public ushort BeginCurve { get; set; }
    public ushort FloatCurveCount { get; set; }
    public ushort IntCurveCount { get; set; }
    public ushort BeginConstant { get; set; }
    public ushort ConstantCount { get; set; }
    public ushort SubBindIndex { get; set; }
}

public sealed class RawPatternDocument
{
    public string Name { get; set; } = "";
    public ulong? NameHash { get; set; }
    /// <summary>
    /// Unlike the other index fields, CurveIndex, BeginConstant and SubBindIndex start at -1,
    /// 0xFFFF and -1 rather than 0 when a pattern is built without setting them.
    /// </summary>
    public short CurveIndex { get; set; } = -1;
    public ushort BeginConstant { get; set; } = 0xFFFF;
    public sbyte SubBindIndex { get; set; } = -1;
}

public sealed class RawConstantDocument
{
    public uint Offset { get; set; }
    /// <summary>
    /// Float and Value are both nullable, so a constant can carry either form, both, or neither
    /// next to its Offset.
    /// </summary>
    public float? Float { get; set; }
    public uint? Value { get; set; }
}

public sealed class RawCurveDocument
{
    public string FrameType { get; set; } = "";
    public string KeyType { get; set; } = "";
    public bool Compressed { get; set; }
    public ushort ExtraFlags { get; set; }
    public uint AnimDataOffset { get; set; }
    public string CurveType { get; set; } = "";
    public string PreWrap { get; set; } = "";
    public string PostWrap { get; set; } = "";
    public float StartFrame { get; set; }
    public float EndFrame { get; set; }
    public float Scale { get; set; }
    public float Offset { get; set; }
    public float Delta { get; set; }
    public float[] Frames { get; set; } = Array.Empty<float>();
    /// <summary>
    /// CompressedHeaderWord, Keys, IntKeys, BoolKeys and CompressedKeyData are all nullable and may
    /// each be absent, while Frames starts as an empty array.
    /// </summary>
    public uint? CompressedHeaderWord { get; set; }
    public float[]? Keys { get; set; }
    public int[]? IntKeys { get; set; }
    public bool[]? BoolKeys { get; set; }
    public string? CompressedKeyData { get; set; }
}
