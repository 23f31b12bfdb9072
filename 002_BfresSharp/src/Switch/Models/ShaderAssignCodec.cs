/*
 * Reads and writes the 72-byte shader assignment record. Read follows the two name pointers and
 * the three array and dictionary pointer pairs at fixed offsets, turning null names into empty
 * strings. Writing takes two calls: WriteHeader emits the fixed part with six placeholder pointers
 * and returns them as Slots, and WriteBody later writes the name arrays and dictionaries and
 * resolves those placeholders, so both calls need the same assignment.
 */
using BfresSharp.Binary;
using BfresSharp.Model;
using BfresSharp.Model.Material;
using BfresSharp.Switch.IO;

namespace BfresSharp.Switch.Models;

/// <summary>
/// Shader assignment record: shader archive and shading-model names, attribute and sampler
/// assignments, shader options and revision.
/// </summary>
public static class ShaderAssignCodec
{
    /// <summary>
    /// Two 8-byte name pointers, six 8-byte pointers, a 4-byte revision, two 1-byte counts and one
    /// 2-byte count: 16 + 48 + 4 + 4 = 72.
    /// </summary>
    public const int Size = 72;

    public static ShaderAssign Read(SwitchReader reader, long at)
    {
        ByteView view = reader.View;
        return new ShaderAssign
        {
            ShaderArchiveName = reader.String(at) ?? "",
            ShadingModelName = reader.String(at + 8) ?? "",
            AttribAssigns = ReadStrings(reader, at + 24, at + 16),
            SamplerAssigns = ReadStrings(reader, at + 40, at + 32),
            ShaderOptions = ReadStrings(reader, at + 56, at + 48),
            Revision = view.U32(at + 64),
        };
    }

    /// <summary>
    /// Writes the two name pointers, six pointer slots, the revision and the three counts. The
    /// three dictionaries and the name arrays are emitted by the caller via <see cref="WriteBody"/>.
    /// </summary>
    public static Slots WriteHeader(SwitchWriter writer, ShaderAssign assign)
    {
        writer.StringPointer(assign.ShaderArchiveName);
        writer.StringPointer(assign.ShadingModelName);
        // The order must match the offsets Read uses: attribute array 16, attribute dictionary 24,
        // sampler array 32, sampler dictionary 40, option array 48, option dictionary 56.
        Slots slots = new(writer.Pointer(), writer.Pointer(), writer.Pointer(), writer.Pointer(), writer.Pointer(), writer.Pointer());
        // The attribute and sampler counts take one byte each (0 to 255), and the option count
        // takes two bytes.
        writer.Out.U32(assign.Revision)
            .U8((byte)assign.AttribAssigns.Count)
            .U8((byte)assign.SamplerAssigns.Count)
            .U16((ushort)assign.ShaderOptions.Count);
        return slots;
    }

    public static void WriteBody(SwitchWriter writer, ShaderAssign assign, Slots slots)
    {
        WriteValues(writer, assign.AttribAssigns, slots.Attribs, false);
        // The sampler array pointer is resolved here even when there are no samplers, so it points
        // at this aligned position, and WriteValues is told not to resolve it again.
        writer.Align(8).Resolve(slots.Samplers);
        WriteValues(writer, assign.SamplerAssigns, slots.Samplers, true);
        WriteValues(writer, assign.ShaderOptions, slots.Options, false);
        // The dictionaries come after all three name arrays, and an empty collection leaves its
        // dictionary slot unresolved.
        WriteDictionary(writer, assign.AttribAssigns, slots.AttribDict);
        WriteDictionary(writer, assign.SamplerAssigns, slots.SamplerDict);
        WriteDictionary(writer, assign.ShaderOptions, slots.OptionDict);
    }

    /// <summary>
    /// Each array entry is an 8-byte string pointer, and a null string reads as empty.
    /// </summary>
    private static ResDict<string> ReadStrings(SwitchReader reader, long dictAt, long arrayAt) =>
        reader.ReadDict(dictAt, arrayAt, 8, offset => reader.String(offset) ?? "");

    private static void WriteValues(SwitchWriter writer, ResDict<string> values, int arraySlot, bool resolved)
    {
        if (values.Count == 0)
            return;
        if (!resolved)
            writer.Align(8).Resolve(arraySlot);
        foreach (string value in values.Values)
            writer.StringPointer(value);
    }

    private static void WriteDictionary(SwitchWriter writer, ResDict<string> values, int dictSlot)
    {
        if (values.Count == 0)
            return;
        writer.Align(8).Resolve(dictSlot);
        SwitchDictCodec.Write(writer, values);
    }

    public readonly record struct Slots(int Attribs, int AttribDict, int Samplers, int SamplerDict, int Options, int OptionDict);
}
