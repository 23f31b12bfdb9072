/*
 * Packs depth and stencil state into one 32-bit word held in a single field. Bits 0, 1, 2 and 7
 * are single on/off flags. The compare and stencil functions are fields of width 3, which all go
 * through the shared helpers at the end. Getters are readonly and setters rewrite the word through
 * Value. Because this is a struct, setting a property on a copy leaves the original unchanged.
 */
using BfresSharp.Gx2;

namespace BfresSharp.Model.Material;

/// <summary>
/// The depth and stencil state word, with its fields.
/// </summary>
public struct DepthControl
{
    /// <summary>
    /// Every property reads and writes this word, so a default instance has all flags off and every
    /// function field zero.
    /// </summary>
    private uint _value;

    public DepthControl(uint value) => _value = value;

    /// <summary>The raw depth-control word.</summary>
    public uint Value
    {
        readonly get => _value;
        set => _value = value;
    }

    /// <summary>A stencil test turns on with it.</summary>
    public bool StencilTestEnabled
    {
        readonly get => Bits.Get(Value, 0);
        set => Value = Bits.Set(Value, 0, value);
    }

    public bool DepthTestEnabled
    {
        readonly get => Bits.Get(Value, 1);
        set => Value = Bits.Set(Value, 1, value);
    }

    public bool DepthWriteEnabled
    {
        readonly get => Bits.Get(Value, 2);
        set => Value = Bits.Set(Value, 2, value);
    }

    public GX2CompareFunction DepthFunc
    {
        // Field starts step by three from bit 8 (8, 11, … 29), so the last field ends at bit 31;
        // DepthFunc covers bits 4–6, leaving bit 7 for BackStencilEnabled.
        readonly get => Compare(4);
        set => SetField(4, (uint)value);
    }

    public bool BackStencilEnabled
    {
        readonly get => Bits.Get(Value, 7);
        set => Value = Bits.Set(Value, 7, value);
    }

    public GX2CompareFunction FrontStencilFunc
    {
        readonly get => Compare(8);
        set => SetField(8, (uint)value);
    }

    public GX2StencilFunction FrontStencilFail
    {
        readonly get => Stencil(11);
        set => SetField(11, (uint)value);
    }

    public GX2StencilFunction FrontStencilZPass
    {
        readonly get => Stencil(14);
        set => SetField(14, (uint)value);
    }

    public GX2StencilFunction FrontStencilZFail
    {
        readonly get => Stencil(17);
        set => SetField(17, (uint)value);
    }

    public GX2CompareFunction BackStencilFunc
    {
        readonly get => Compare(20);
        set => SetField(20, (uint)value);
    }

    public GX2StencilFunction BackStencilFail
    {
        readonly get => Stencil(23);
        set => SetField(23, (uint)value);
    }

    public GX2StencilFunction BackStencilZPass
    {
        readonly get => Stencil(26);
        set => SetField(26, (uint)value);
    }

    public GX2StencilFunction BackStencilZFail
    {
        readonly get => Stencil(29);
        set => SetField(29, (uint)value);
    }

    /// <summary>
    /// Compare and Stencil read the same way and differ only in the enum they cast to.
    /// </summary>
    private readonly GX2CompareFunction Compare(int bit) => (GX2CompareFunction)Bits.Get(Value, bit, 3);

    private readonly GX2StencilFunction Stencil(int bit) => (GX2StencilFunction)Bits.Get(Value, bit, 3);

    /// <summary>
    /// Every enum setter funnels here, passing width 3 and the new field value.
    /// </summary>
    private void SetField(int bit, uint field) => Value = Bits.Set(Value, bit, 3, field);
}
