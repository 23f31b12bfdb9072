using BfresSharp.Model.Animation;

namespace BfresSharp.Model.Skeleton;

/// <summary>
/// The skeleton — bones plus the smooth/rigid matrix tables skins index through.
/// </summary>
public sealed class Skeleton
{
    /// <summary>
    /// Flag enum values are ORed in unshifted, so each must already lie within its mask's bits. The
    /// setters clear only their own field.
    /// </summary>
    private const uint ScalingMask = 0x300;
    private const uint RotationMask = 0x7000;

    /// <summary>The raw flag word, whose fields <see cref="FlagsScaling"/> and <see cref="FlagsRotation"/> expose.</summary>
    public uint RawFlags { get; set; } = (uint)SkeletalAnimFlagsScale.Maya;

    /// <summary>The scaling mode of the bone transforms.</summary>
    public SkeletalAnimFlagsScale FlagsScaling
    {
        get => (SkeletalAnimFlagsScale)(RawFlags & ScalingMask);
        set => RawFlags = (RawFlags & ~ScalingMask) | (uint)value;
    }

    /// <summary>The rotation mode of the bone transforms.</summary>
    public SkeletalAnimFlagsRotate FlagsRotation
    {
        get => (SkeletalAnimFlagsRotate)(RawFlags & RotationMask);
        set => RawFlags = (RawFlags & ~RotationMask) | (uint)value;
    }

    /// <summary>The bones.</summary>
    public ResDict<Bone> Bones { get; set; } = new();

    public List<ushort> MatrixToBoneList { get; set; } = new();

    /// <summary>The inverse bind matrix of each smooth matrix, one per leading <see cref="MatrixToBoneList"/> entry.</summary>
    public List<Matrix3x4> InverseModelMatrices { get; set; } = new();

    /// <summary>Each bone's partner under mirrored posing.</summary>
    public ushort[] MirroredBoneIndices { get; set; } = [];

    /// <summary>The leading entries of <see cref="MatrixToBoneList"/> that are smooth matrices; the rest are rigid.</summary>
    public int NumSmoothMatrices => InverseModelMatrices.Count;

    /// <summary>
    /// This assumes there are no more inverse matrices than MatrixToBoneList entries; otherwise the
    /// count goes negative.
    /// </summary>
    public int NumRigidMatrices => MatrixToBoneList.Count - InverseModelMatrices.Count;

    /// <summary>
    /// Take and Skip run again on each enumeration, so these follow the current lists.
    /// </summary>
    public IEnumerable<ushort> SmoothIndices => MatrixToBoneList.Take(NumSmoothMatrices);

    public IEnumerable<ushort> RigidIndices => MatrixToBoneList.Skip(NumSmoothMatrices);
}
