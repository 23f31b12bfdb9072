/*
 * Stores a shape animation whose Flags bits 0 and 2 back the Baked and Loop properties. Its
 * VertexShapeAnim entries each carry key shape infos, curves and float base data.
 */
namespace BfresSharp.Model.Animation;

public sealed class ShapeAnim
{
    private const uint BakedMask = 1u << 0;
    private const uint LoopMask = 1u << 2;
    public uint Flags { get; set; }
    public int FrameCount { get; set; }
    public uint BakedSize { get; set; }
    public bool Loop
    {
        get => (Flags & LoopMask) != 0;
        // Each setter sets or clears only its own bit and keeps all other Flags bits.
        set => Flags = value ? Flags | LoopMask : Flags & ~LoopMask;
    }
    public bool Baked
    {
        get => (Flags & BakedMask) != 0;
        set => Flags = value ? Flags | BakedMask : Flags & ~BakedMask;
    }
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public ushort[] BindIndices { get; set; } = Array.Empty<ushort>();
    public List<VertexShapeAnim> VertexShapeAnims { get; set; } = new();
    public ResDict<UserData> UserData { get; set; } = new(0);
}

public sealed class VertexShapeAnim
{
    public int BeginCurve { get; set; }
    public int BeginKeyShapeAnim { get; set; }
    public string Name { get; set; } = "";
    public List<KeyShapeAnimInfo> KeyShapeAnimInfos { get; set; } = new();
    public List<AnimCurve> Curves { get; set; } = new();
    public float[] BaseData { get; set; } = Array.Empty<float>();
}
