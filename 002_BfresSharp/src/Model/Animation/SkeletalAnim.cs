namespace BfresSharp.Model.Animation;

/// <summary>
/// A skeletal animation (FSKA): one <see cref="BoneAnim"/> per animated bone, with the frame count
/// and flags that apply to all of them.
/// </summary>
public sealed class SkeletalAnim
{
    public string Name { get; set; } = "";

    public string Path { get; set; } = "";

    /// <summary>
    /// The raw flag word, kept whole so it round-trips: bit 0 baked, bit 2 loop, bits 8–9 the
    /// <see cref="SkeletalAnimFlagsScale"/> and bit 12 the <see cref="SkeletalAnimFlagsRotate"/>.
    /// </summary>
    public uint Flags { get; set; }

    /// <summary>
    /// Loop is bit 2. It is read-only here, as on <see cref="MaterialAnim"/>, so change it through Flags.
    /// </summary>
    public bool Loop => (Flags & (uint)SkeletalAnimFlags.Looping) != 0;

    public int FrameCount { get; set; }

    public uint BakedSize { get; set; }

    /// <summary>
    /// The skeleton bone each bone animation drives. Empty stands for no table, which is written as
    /// a null pointer.
    /// </summary>
    public ushort[] BindIndices { get; set; } = Array.Empty<ushort>();

    /// <summary>
    /// The curve total on disk is not kept: the writers sum the curves of these bones. The WiiU
    /// writer keys this list by identity between writing and placing it, so it stays one object.
    /// </summary>
    public List<BoneAnim> BoneAnims { get; set; } = new();

    public ResDict<UserData> UserData { get; set; } = new(0);
}
