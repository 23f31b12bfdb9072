/*
 * Stores a visibility animation with a 16-bit Flags word whose bits 0 and 2 back Baked and Loop.
 * It also holds bind indices, target names, curves, bool base data and user data.
 */
namespace BfresSharp.Model.Animation;

public sealed class VisibilityAnim
{
    private const ushort BakedMask = 1 << 0;
    private const ushort LoopMask = 1 << 2;
    public ushort Flags { get; set; }
    public ushort Pad { get; set; }
    public ushort Spare { get; set; }
    public int FrameCount { get; set; }
    public uint BakedSize { get; set; }
    public bool Loop
    {
        get => (Flags & LoopMask) != 0;
        // The ushort cast is needed because bitwise operators on ushort produce int.
        set => Flags = (ushort)(value ? Flags | LoopMask : Flags & ~LoopMask);
    }
    public bool Baked
    {
        get => (Flags & BakedMask) != 0;
        set => Flags = (ushort)(value ? Flags | BakedMask : Flags & ~BakedMask);
    }
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public ushort[] BindIndices { get; set; } = Array.Empty<ushort>();
    public List<string> Names { get; set; } = new();
    public List<AnimCurve> Curves { get; set; } = new();
    public bool[] BaseData { get; set; } = Array.Empty<bool>();
    public ResDict<UserData> UserData { get; set; } = new(0);
}
