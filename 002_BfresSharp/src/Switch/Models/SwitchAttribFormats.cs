/*
 * Converts between GX2 vertex attribute formats and the Switch's u16 format codes, using one table
 * and its inverse. Both directions throw BfresFormatException for a value the table lacks, so a
 * format only round-trips if it is listed. For example, Encode(Format_16_16_Single) gives 0x0512,
 * and Decode(0x0512) gives that format back.
 */
using BfresSharp.Errors;
using BfresSharp.Gx2;

namespace BfresSharp.Switch.Models;

/// <summary>
/// Maps <see cref="GX2AttribFormat"/> to the Switch's own u16 attribute format codes, in both directions.
/// </summary>
public static class SwitchAttribFormats
{
    /// <summary>
    /// Every code in this table is distinct, which the inverse table below depends on. Adding an
    /// entry that reuses a code makes ToDictionary throw while the class initializes, and then
    /// every call into the class fails.
    /// </summary>
    private static readonly Dictionary<GX2AttribFormat, ushort> ToSwitch = new()
    {
        [GX2AttribFormat.Format_8_UNorm] = 0x0102,
        [GX2AttribFormat.Format_8_UInt] = 0x0302,
        [GX2AttribFormat.Format_8_SNorm] = 0x0202,
        [GX2AttribFormat.Format_8_SInt] = 0x0402,
        [GX2AttribFormat.Format_8_UIntToSingle] = 0x0802,
        [GX2AttribFormat.Format_8_SIntToSingle] = 0x0A02,
        [GX2AttribFormat.Format_4_4_UNorm] = 0x0001,
        [GX2AttribFormat.Format_16_UNorm] = 0x010A,
        [GX2AttribFormat.Format_16_UInt] = 0x030A,
        [GX2AttribFormat.Format_16_SNorm] = 0x020A,
        [GX2AttribFormat.Format_16_SInt] = 0x040A,
        [GX2AttribFormat.Format_16_Single] = 0x050A,
        [GX2AttribFormat.Format_16_UIntToSingle] = 0x0803,
        [GX2AttribFormat.Format_16_SIntToSingle] = 0x0A03,
        [GX2AttribFormat.Format_8_8_UNorm] = 0x0109,
        [GX2AttribFormat.Format_8_8_UInt] = 0x0309,
        [GX2AttribFormat.Format_8_8_SNorm] = 0x0209,
        [GX2AttribFormat.Format_8_8_SInt] = 0x0409,
        [GX2AttribFormat.Format_8_8_UIntToSingle] = 0x0804,
        [GX2AttribFormat.Format_8_8_SIntToSingle] = 0x0A04,
        [GX2AttribFormat.Format_16_16_UNorm] = 0x0112,
        [GX2AttribFormat.Format_16_16_SNorm] = 0x0212,
        [GX2AttribFormat.Format_16_16_UInt] = 0x0312,
        [GX2AttribFormat.Format_16_16_SInt] = 0x0412,
        [GX2AttribFormat.Format_16_16_Single] = 0x0512,
        [GX2AttribFormat.Format_16_16_UIntToSingle] = 0x0807,
        [GX2AttribFormat.Format_16_16_SIntToSingle] = 0x0A07,
        [GX2AttribFormat.Format_10_11_11_Single] = 0x0809,
        [GX2AttribFormat.Format_8_8_8_8_UNorm] = 0x010B,
        [GX2AttribFormat.Format_8_8_8_8_SNorm] = 0x020B,
        [GX2AttribFormat.Format_8_8_8_8_UInt] = 0x030B,
        [GX2AttribFormat.Format_8_8_8_8_SInt] = 0x040B,
        [GX2AttribFormat.Format_8_8_8_8_UIntToSingle] = 0x080B,
        [GX2AttribFormat.Format_8_8_8_8_SIntToSingle] = 0x0A0B,
        [GX2AttribFormat.Format_10_10_10_2_UNorm] = 0x000B,
        [GX2AttribFormat.Format_10_10_10_2_UInt] = 0x090B,
        [GX2AttribFormat.Format_10_10_10_2_SNorm] = 0x020E,
        [GX2AttribFormat.Format_10_10_10_2_SInt] = 0x099B,
        [GX2AttribFormat.Format_16_16_16_16_UNorm] = 0x0115,
        [GX2AttribFormat.Format_16_16_16_16_SNorm] = 0x0215,
        [GX2AttribFormat.Format_16_16_16_16_UInt] = 0x0315,
        [GX2AttribFormat.Format_16_16_16_16_SInt] = 0x0415,
        [GX2AttribFormat.Format_16_16_16_16_Single] = 0x0515,
        [GX2AttribFormat.Format_16_16_16_16_UIntToSingle] = 0x080E,
        [GX2AttribFormat.Format_16_16_16_16_SIntToSingle] = 0x0A0E,
        [GX2AttribFormat.Format_32_UInt] = 0x0314,
        [GX2AttribFormat.Format_32_SInt] = 0x0416,
        [GX2AttribFormat.Format_32_Single] = 0x0516,
        [GX2AttribFormat.Format_32_32_UInt] = 0x0317,
        [GX2AttribFormat.Format_32_32_SInt] = 0x0417,
        [GX2AttribFormat.Format_32_32_Single] = 0x0517,
        [GX2AttribFormat.Format_32_32_32_UInt] = 0x0318,
        [GX2AttribFormat.Format_32_32_32_SInt] = 0x0418,
        [GX2AttribFormat.Format_32_32_32_Single] = 0x0518,
        [GX2AttribFormat.Format_32_32_32_32_UInt] = 0x0319,
        [GX2AttribFormat.Format_32_32_32_32_SInt] = 0x0419,
        [GX2AttribFormat.Format_32_32_32_32_Single] = 0x0519
    };

    /// <summary>
    /// Static fields initialize in textual order, so ToSwitch is already filled when this line
    /// runs. Moving this field above ToSwitch would make it read a null table.
    /// </summary>
    private static readonly Dictionary<ushort, GX2AttribFormat> FromSwitch =
        ToSwitch.ToDictionary(pair => pair.Value, pair => pair.Key);

    /// <summary>
    /// A format with no entry in the table, such as any GX2 value not listed above, throws instead
    /// of returning a default code.
    /// </summary>
    public static ushort Encode(GX2AttribFormat format) =>
        ToSwitch.TryGetValue(format, out ushort code)
            ? code
            : throw new BfresFormatException($"Format {format} has no Switch code");

    /// <summary>
    /// An unknown code throws with the code shown in hex; for example, 0x1234 gives "Unknown Switch
    /// attribute format 0x1234".
    /// </summary>
    public static GX2AttribFormat Decode(ushort code) =>
        FromSwitch.TryGetValue(code, out GX2AttribFormat format)
            ? format
            : throw new BfresFormatException($"Unknown Switch attribute format 0x{code:X}");
}
