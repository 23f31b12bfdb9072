namespace BfresSharp.Gx2.Addressing;

/// <summary>
/// AddrLib's format table: the size and element mode of each hardware format, which the surface
/// layout needs to size a level. Element modes use AddrLib's ElemMode numbering.
/// </summary>
internal static class Gx2FormatInfo
{
    /// <summary>
    /// Bits per element of hardware formats 0x00–0x35, 0 for the unused codes. For the BC formats
    /// (0x31–0x35) an element is a 4×4 block; for the three-component formats (0x2C–0x30) it is
    /// the whole texel, which <see cref="Element"/> splits.
    /// </summary>
    private static readonly byte[] ElementBits =
    [
        0, 8, 8, 8, 0, 16, 16, 16, 16, 16, 16, 16, 16, 32, 32, 32,             // 0x00-0x0F
        32, 32, 32, 32, 32, 32, 32, 32, 32, 32, 32, 32, 64, 64, 64, 64,        // 0x10-0x1F
        64, 0, 128, 128, 0, 1, 1, 16, 16, 0, 0, 32, 24, 48, 48, 96,            // 0x20-0x2F
        96, 64, 128, 128, 64, 128,                                             // 0x30-0x35
    ];

    /// <summary>The hardware format in the low 6 bits of a GX2 code; 0 means invalid.</summary>
    public static uint HardwareFormat(GX2SurfaceFormat format) => (uint)format & 0x3F;

    /// <summary>
    /// The element of a hardware format, as AddrLib's GetBitsPerPixel gives it: its bits (0 when
    /// invalid), how many texels it spans across and down, and its element mode.
    /// </summary>
    public static (uint Bits, uint ExpandX, uint ExpandY, uint ElementMode) Element(uint hardware)
    {
        uint bits = BitsPerPixel(hardware);
        return hardware switch
        {
            // 1-bit formats pack eight texels into a byte, in standard or reversed order.
            0x25 => (bits, 8, 1, 5),
            0x26 => (bits, 8, 1, 6),
            // GB_GR and BG_RG share a green between two texels.
            0x27 => (bits, 1, 1, 7),
            0x28 => (bits, 1, 1, 8),
            // Three-component formats are laid out as three one-component elements.
            >= 0x2C and <= 0x30 => (bits, 3, 1, 4),
            // BC1 to BC5 take modes 9 to 13, one 4×4 block per element.
            >= 0x31 and <= 0x35 => (bits, 4, 4, 9 + (hardware - 0x31)),
            // Everything else is uncompressed.
            _ => (bits, 1, 1, 3),
        };
    }

    /// <summary>Whether the hardware format is BC1 to BC5.</summary>
    public static bool IsBlockCompressed(uint hardware) => hardware is >= 0x31 and <= 0x35;

    /// <summary>Bits per element; per 4×4 block for the BC formats, 0 for an unknown format.</summary>
    public static uint BitsPerPixel(uint hardware) => hardware < (uint)ElementBits.Length ? ElementBits[hardware] : 0u;
}
