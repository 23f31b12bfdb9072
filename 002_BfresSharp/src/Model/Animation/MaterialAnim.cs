/*
 * MaterialAnim holds a material animation's flags, frame count, bind indices, items, texture
 * names, texture binds and user data. Each MaterialAnimItem groups param and pattern infos with
 * the curves and constants they index into. ParamCount, PatternCount and VisualCount are computed
 * from these lists, and VisualCount counts whatever curves and constants the param and pattern
 * infos leave unclaimed.
 */
namespace BfresSharp.Model.Animation;

public sealed class MaterialAnim
{
    public ushort Flags { get; set; }
    public ushort Pad { get; set; }
    public int FrameCount { get; set; }
    public uint BakedSize { get; set; }
    /// <summary>
    /// Baked reads bit 0 and Loop reads bit 2; both are read-only, so change Flags to alter them.
    /// </summary>
    public bool Baked => (Flags & 1) != 0;
    public bool Loop => (Flags & 4) != 0;
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public ushort[] BindIndices { get; set; } = Array.Empty<ushort>();
    public List<MaterialAnimItem> Items { get; set; } = new();
    public List<string> TextureNames { get; set; } = new();
    public long[] TextureBinds { get; set; } = Array.Empty<long>();
    public ResDict<UserData> UserData { get; set; } = new(0);
}

public sealed class MaterialAnimItem
{
    public ulong NameHash { get; set; }
    public ushort ShaderParamCurveIndex { get; set; }
    public ushort TexturePatternCurveIndex { get; set; }
    public ushort VisualConstantIndex { get; set; }
    public ushort VisualCurveIndex { get; set; }
    public ushort BeginVisualConstantIndex { get; set; }
    public int InfoIndex { get; set; }
    public string Name { get; set; } = "";
    public ushort[] BaseDataList { get; set; } = Array.Empty<ushort>();
    public List<ParamAnimInfo> ParamAnimInfos { get; set; } = new();
    public List<PatternAnimInfo> PatternAnimInfos { get; set; } = new();
    public List<AnimCurve> Curves { get; set; } = new();
    public List<AnimConstant> Constants { get; set; } = new();

    /// <summary>
    /// Sums every param info's constants plus float and int curves; infos with counts (1,2,0) and
    /// (0,1,1) give 5.
    /// </summary>
    public int ParamCount => ParamAnimInfos.Sum(info => info.ConstantCount + info.FloatCurveCount + info.IntCurveCount);
    public int PatternCount => PatternAnimInfos.Count;
    public int VisualCount
    {
        get
        {
            // Pattern infos with CurveIndex >= 0 claim a curve, and the rest claim a constant. For
            // example, 6 curves minus 3 param curves minus 1 curve pattern leaves 2; 4 constants
            // minus 2 param constants minus 1 constant pattern leaves 1; the total is 3. Negative
            // remainders are clamped to 0.
            var visualCurves = Curves.Count - ParamAnimInfos.Sum(info => info.FloatCurveCount + info.IntCurveCount) -
                               PatternAnimInfos.Count(info => info.CurveIndex >= 0);
            var visualConstants = Constants.Count - ParamAnimInfos.Sum(info => info.ConstantCount) -
                                  PatternAnimInfos.Count(info => info.CurveIndex < 0);
            return Math.Max(0, visualCurves) + Math.Max(0, visualConstants);
        }
    }
}

public sealed class ParamAnimInfo
{
    public ulong NameHash { get; set; }
    public ushort BeginCurve { get; set; }
    public ushort FloatCurveCount { get; set; }
    public ushort IntCurveCount { get; set; }
    public ushort BeginConstant { get; set; }
    public ushort ConstantCount { get; set; }
    public ushort SubBindIndex { get; set; }
    public string Name { get; set; } = "";
}

public sealed class PatternAnimInfo
{
    public ulong NameHash { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// The negative default makes VisualCount count this pattern against Constants rather than
    /// Curves.
    /// </summary>
    public short CurveIndex { get; set; } = -1;
    public ushort BeginConstant { get; set; } = 0xFFFF;
    public sbyte SubBindIndex { get; set; } = -1;
}
