using BfresSharp.Gx2;

using System.Numerics;

namespace BfresSharp.Model.Material;

/// <summary>
/// Per-material rendering state modelling GX2's pipeline control blocks.
/// </summary>
public sealed class RenderState
{
	/// <summary>Packed flags word; holds <see cref="Mode"/> and <see cref="BlendMode"/>.</summary>
	public uint Flags { get; set; }

	/// <summary>Render mode stored in the low bits of <see cref="Flags"/>.</summary>
	public RenderStateMode Mode
	{
		// Mode owns bits 0–1 of Flags. The setter keeps every other bit, including the blend mode
		// in bits 4–5.
		get => (RenderStateMode)(Flags & ModeMask);
		set => Flags = (Flags & ~ModeMask) | (uint)value;
	}

	/// <summary>Which render target the blend state applies to.</summary>
	public uint BlendTarget { get; set; }

	/// <summary>
	/// 3 = 0b11, bits 0–1.
	/// </summary>
	private const uint ModeMask = 3;

	/// <summary>Constant blend colour.</summary>
	public Vector4 BlendColor { get; set; }

	/// <summary>Blend mode stored in bits 4–5 of <see cref="Flags"/>.</summary>
	public RenderStateBlendMode BlendMode
	{
		// Example: Flags 0x21 reads BlendMode 2 (0x20 >> 4) and Mode 1.
		get => (RenderStateBlendMode)((Flags & BlendModeMask) >> 4);
		// The shifted value is masked to bits 4–5, so only its low two bits are stored and Mode in
		// bits 0–1 is left intact.
		set => Flags = (Flags & ~BlendModeMask) | ((uint)value << 4 & BlendModeMask);
	}

	/// <summary>polygon-control block (winding / wireframe etc).</summary>
	public PolygonControl PolygonControl { get; set; } = new()
	{
		FrontFace = GX2FrontFaceMode.CounterClockwise, PolygonModeFront = GX2PolygonMode.Triangle,
		PolygonModeBack = GX2PolygonMode.Triangle, PolygonModeEnabled = true,
	};

	/// <summary>
	/// 48 = 0b11_0000, bits 4–5.
	/// </summary>
	private const uint BlendModeMask = 48;

	/// <summary>depth-control block (test + write + function).</summary>
	public DepthControl DepthControl { get; set; } = new()
	{
		DepthTestEnabled = true, DepthWriteEnabled = true, DepthFunc = GX2CompareFunction.LessOrEqual,
		FrontStencilFunc = GX2CompareFunction.Always, FrontStencilFail = GX2StencilFunction.Replace,
		FrontStencilZPass = GX2StencilFunction.Replace, FrontStencilZFail = GX2StencilFunction.Replace,
		BackStencilFunc = GX2CompareFunction.Always, BackStencilFail = GX2StencilFunction.Replace,
		BackStencilZPass = GX2StencilFunction.Replace, BackStencilZFail = GX2StencilFunction.Replace,
	};

	/// <summary>Alpha test reference value.</summary>
	public float AlphaRefValue { get; set; } = 0.5f;

	/// <summary>alpha-control block (alpha test enable + function).</summary>
	public AlphaControl AlphaControl { get; set; } = new() { AlphaFunc = GX2CompareFunction.GreaterOrEqual };

	/// <summary>Colour-buffer controls (logic-op etc).</summary>
	public ColorControl ColorControl { get; set; } = new() { LogicOp = GX2LogicOp.Copy };

	/// <summary>Blend-control block (source / destination factors and combine operations).</summary>
	public BlendControl BlendControl { get; set; } = new()
	{
		ColorSourceBlend = GX2BlendFunction.SourceAlpha,
		ColorDestinationBlend = GX2BlendFunction.OneMinusSourceAlpha,
		ColorCombine = GX2BlendCombine.Add,
		AlphaSourceBlend = GX2BlendFunction.Zero,
		AlphaDestinationBlend = GX2BlendFunction.Zero,
		AlphaCombine = GX2BlendCombine.Add,
		SeparateAlphaBlend = true,
	};
}
