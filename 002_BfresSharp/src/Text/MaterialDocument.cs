/*
 * Plain property classes, with no logic, describe a material's animation data as a tree.
 * MaterialDocument is the root and holds lists of ParamDocument and PatternDocument, one
 * VisibilityDocument and one IndicesDocument. Those classes hold CurveDocument and
 * ConstantDocument entries, and each curve can hold KeyDocument entries. ParamDocument can also
 * carry a CurveGroupDocument, whose GroupKeyDocument keys store an array of values per frame. No
 * state is shared between objects, and no call order is needed.
 */
using System.Collections.Generic;

namespace BfresSharp.Text;

public sealed class MaterialDocument
{
    /// <summary>
    /// Material is not initialized, and neither are the four collection and object properties below
    /// it, so each stays null until assigned. The `?` on InfoIndex and BaseData marks them as
    /// optional.
    /// </summary>
    public string Material { get; set; }
    public List<ParamDocument> Params { get; set; }
    public List<PatternDocument> Patterns { get; set; }
    public VisibilityDocument Visibility { get; set; }
    public IndicesDocument Indices { get; set; }
    public int? InfoIndex { get; set; }
    public ushort[]? BaseData { get; set; }
}

public sealed class ParamDocument
{
    public string Name { get; set; }
    public ushort? SubBind { get; set; }
    /// <summary>
    /// Value and Values are both nullable, and nothing in the class stops both being set or both
    /// being left empty.
    /// </summary>
    public float? Value { get; set; }
    public float[]? Values { get; set; }
    public string? Color { get; set; }
    public CurveGroupDocument? Animation { get; set; }
    /// <summary>
    /// The three lists have no initializer, so they stay null until assigned.
    /// </summary>
    public List<ConstantDocument> Constants { get; set; }
    public List<CurveDocument> Curves { get; set; }
    public List<CurveDocument> IntCurves { get; set; }
    public ushort? BeginCurve { get; set; }
    public ushort? BeginConstant { get; set; }
}

public sealed class PatternDocument
{
    public string Name { get; set; }
    public sbyte? SubBind { get; set; }
    public string? Texture { get; set; }
    public CurveDocument? Curve { get; set; }
    public ConstantDocument? Constant { get; set; }
    public short? CurveIndex { get; set; }
    public ushort? BeginConstant { get; set; }
}

public sealed class VisibilityDocument
{
    public List<CurveDocument> Curves { get; set; }
    public List<ConstantDocument> Constants { get; set; }
}

public sealed class IndicesDocument
{
    public ushort ShaderParamCurve { get; set; }
    public ushort TexturePatternCurve { get; set; }
    public ushort VisualConstant { get; set; }
    public ushort VisualCurve { get; set; }
    public ushort BeginVisualConstant { get; set; }
}

public sealed class ConstantDocument
{
    public uint? Offset { get; set; }
    public float? Value { get; set; }
    public int? Raw { get; set; }
    public string? Texture { get; set; }
}

public sealed class CurveDocument
{
    public uint? Offset { get; set; }
    /// <summary>
    /// Type starts as an empty string rather than null, while the other string fields stay null
    /// when absent.
    /// </summary>
    public string Type { get; set; } = "";
    public string? KeyType { get; set; }
    public string? FrameType { get; set; }
    public string? PreWrap { get; set; }
    public string? PostWrap { get; set; }
    public float Start { get; set; }
    public float End { get; set; }
    public float? Scale { get; set; }
    public float? Bias { get; set; }
    public float? Delta { get; set; }
    public bool? Compressed { get; set; }
    public ushort? OtherFlags { get; set; }
    public uint? HeaderWord { get; set; }
    /// <summary>
    /// Keys, Frames, Values, IntValues, BoolValues and Data are independent properties, and nothing
    /// here ties their lengths together.
    /// </summary>
    public List<KeyDocument>? Keys { get; set; }
    public float[]? Frames { get; set; }
    public float[]? Values { get; set; }
    public int[]? IntValues { get; set; }
    public bool[]? BoolValues { get; set; }
    public string? Data { get; set; }
}

public sealed class KeyDocument
{
    public float Frame { get; set; }
    public float? Value { get; set; }
    public float? Slope { get; set; }
    public float? Delta { get; set; }
    public float? C1 { get; set; }
    public float? C2 { get; set; }
    public float? C3 { get; set; }
    public int? Int { get; set; }
    public bool? Bool { get; set; }
    public string? Texture { get; set; }
}

public sealed class CurveGroupDocument
{
    /// <summary>
    /// The header fields match CurveDocument's, but Offsets and Keys here start as empty
    /// collections, so they are not null unless set to null.
    /// </summary>
    public string Type { get; set; } = "";
    public string? KeyType { get; set; }
    public string? FrameType { get; set; }
    public string? PreWrap { get; set; }
    public string? PostWrap { get; set; }
    public float Start { get; set; }
    public float End { get; set; }
    public float? Scale { get; set; }
    public float? Bias { get; set; }
    public float? Delta { get; set; }
    public bool? Compressed { get; set; }
    public ushort? OtherFlags { get; set; }
    public uint? HeaderWord { get; set; }
    public uint[] Offsets { get; set; } = [];
    public List<GroupKeyDocument> Keys { get; set; } = [];
}

public sealed class GroupKeyDocument
{
    public float Frame { get; set; }
    /// <summary>
    /// Each key holds an array of values rather than a single float. Value starts empty, while
    /// Slope stays null when absent.
    /// </summary>
    public float[] Value { get; set; } = [];
    public float[]? Slope { get; set; }
}
