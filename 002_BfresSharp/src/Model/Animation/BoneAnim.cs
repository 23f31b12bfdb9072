namespace BfresSharp.Model.Animation;

/// <summary>
/// The animation of one bone: its curves, and the base pose the curves start from.
/// </summary>
public sealed class BoneAnim
{
    public string Name { get; set; } = "";

    /// <summary>
    /// Two words the modern Switch layout puts before the flags, kept so the header round-trips.
    /// Two entries by default, since the modern writer writes both.
    /// </summary>
    public ulong[] Reserved { get; set; } = new ulong[2];

    /// <summary>The raw flag word; bits 3–5 are <see cref="FlagsBase"/>.</summary>
    public uint Flags { get; set; }

    /// <summary>
    /// Which members <see cref="BaseData"/> holds on disk. Read-only, so change it through Flags;
    /// the readers set Flags before they read the base data by it.
    /// </summary>
    public BoneAnimFlagsBase FlagsBase => (BoneAnimFlagsBase)(Flags & 0x38);

    public byte BeginRotate { get; set; }

    public byte BeginTranslate { get; set; }

    public byte BeginBaseTranslate { get; set; }

    public int BeginCurve { get; set; }

    /// <summary>
    /// The base pose, or null when the bone has none; null is written as a zero pointer.
    /// </summary>
    public BoneAnimData? BaseData { get; set; }

    /// <summary>
    /// The count is one byte on disk, so at most 255 curves can be saved.
    /// </summary>
    public List<AnimCurve> Curves { get; set; } = new();
}
