namespace BfresSharp.Model.Material;

/// <summary>
/// One material — render state, render infos, the shader assign, and the samplers, shader params, and texture references it draws with.
/// </summary>
public sealed class Material
{
    public string Name { get; set; } = "";

    /// <summary>
    /// Defaults to 1 so that a new material is Visible.
    /// </summary>
    public uint Flags
    {
        get;
        set;
    } = 1u;

    public bool Visible
    {
        get => (Flags & 1u) != 0;
        // Toggles only bit 0 and keeps the rest of Flags.
        set => Flags = value ? Flags | 1u : Flags & ~1u;
    }

    public ushort RenderInfoSize { get; set; }

    public RenderState RenderState { get; set; }

    public ResDict<RenderInfo> RenderInfos { get; set; } = new();

    public ShaderAssign ShaderAssign { get; set; } = new();

    /// <summary>The names of the textures the material references.</summary>
    public List<string> TextureRefs { get; set; } = new();

    public long[] TextureSlots { get; set; } = [];

    public long[] SamplerSlots { get; set; } = [];

    public ResDict<Sampler> Samplers { get; set; } = new();

    public ResDict<ShaderParam> ShaderParams { get; set; } = new();

    /// <summary>The shader params' value data.</summary>
    public byte[] ShaderParamData { get; set; } = [];

    public int[] ParamIndices { get; set; } = [];

    public byte[] VolatileFlags { get; set; } = [];

    public ResDict<UserData> UserData { get; set; } = new();
}
