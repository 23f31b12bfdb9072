namespace BfresSharp.Switch.IO;

/// <summary>
/// <para>
/// Offsets within the root header. Modern files carry a 32-byte reserved field at 0x38, so
/// everything after it sits <b>32 bytes later</b>.
/// </para>
/// </summary>
public sealed class SwitchRootLayout
{
    private readonly int _shift;

    public SwitchRootLayout(SwitchProfile profile)
    {
        // Modern files insert ReservedLength bytes at 0x38, so every later offset moves by that
        // amount.
        _shift = profile.Modern ? ReservedLength : 0;
    }

    public const int Name = 0x20;
    public const int Models = 0x28;
    public const int ModelDict = 0x30;
    public int Reserved => 0x38;
    public const int ReservedLength = 0x20;

    public int SkeletalAnims => 0x38 + _shift;
    public int MaterialAnims => 0x48 + _shift;
    public int BoneVisibilityAnims => 0x58 + _shift;
    public int ShapeAnims => 0x68 + _shift;
    public int SceneAnims => 0x78 + _shift;

    public int MemoryPool => 0x88 + _shift;
    public int BufferInfo => 0x90 + _shift;

    /// <summary>Paired 16-byte records - data pointer and size.</summary>
    public int ExternalFiles => 0x98 + _shift;

    public int StringTable => 0xB0 + _shift;
    public int StringPoolSize => 0xB8 + _shift;

    public int Counts => 0xBC + _shift;

    /// <summary>
    /// Modern files have 4 extra bytes between the model count and the animation counts.
    /// </summary>
    public int AnimCounts => Counts + 2 + (_shift > 0 ? 4 : 0);
    public int Flags => AnimCounts + 12;
    /// <summary>
    /// 0xD0 plus the 0x20 reserved bytes gives the modern size of 0xF0.
    /// </summary>
    public int Size => _shift == 0 ? 0xD0 : 0xF0;
}
