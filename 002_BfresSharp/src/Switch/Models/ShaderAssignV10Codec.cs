/*
 * Decodes and encodes an 88-byte shader-assign record and turns a section's option values into
 * indexed name lists. Read takes two strings, seven table pointers and three counts from the
 * record; the dictionaries are read right away and the list positions are kept raw. On write,
 * WriteRecord must run first: it reserves the seven pointer slots that WriteBody later resolves to
 * the lists and dictionaries it emits. Choices and OptionChoices map each input value to a slot in
 * a list of names, and report when those slots differ from their positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BfresSharp.Dictionaries;
using BfresSharp.Model;
using BfresSharp.Model.Material;
using BfresSharp.Switch.IO;

namespace BfresSharp.Switch.Models;

public static class ShaderAssignV10Codec
{
    /// <summary>
    /// 88 bytes in all: string pointers at 0 and 8, table pointers at 16 through 64, U16 counts at
    /// 72, 74 and 76, then a zero U16 and a zero U64.
    /// </summary>
    public const int Size = 88;

    public sealed record Tables(
        long RenderInfoList, long ParamList,
        int RenderInfoCount, int ParamCount, int ParamSize,
        IReadOnlyList<DictNode> RenderInfoNodes,
        IReadOnlyList<DictNode> ParamNodes,
        IReadOnlyList<DictNode> AttribNodes,
        IReadOnlyList<DictNode> SamplerNodes,
        IReadOnlyList<DictNode> OptionNodes);

    /// <summary>Decodes the record at <paramref name="at"/>; the tables stay in
    /// file and resolve later, on access.</summary>
    public static Tables Read(SwitchReader reader, long at, ShaderAssign assign)
    {
        var view = reader.View;
        // A null string pointer becomes an empty name.
        assign.ShaderArchiveName = reader.String(at) ?? "";
        assign.ShadingModelName = reader.String(at + 8) ?? "";

        // The list pointers are at 16 and 32; the five dictionary pointers are at 24, 40, 48, 56
        // and 64.
        return new Tables(
            reader.Pointer(at + 16), reader.Pointer(at + 32),
            view.U16(at + 72), view.U16(at + 74), view.U16(at + 76),
            Nodes(reader, at + 24), Nodes(reader, at + 40),
            Nodes(reader, at + 48), Nodes(reader, at + 56), Nodes(reader, at + 64));
    }

    private static IReadOnlyList<DictNode> Nodes(SwitchReader reader, long pointerAt)
    {
        var table = reader.Pointer(pointerAt);
        // A zero pointer marks an absent table, so it reads as an empty list rather than being
        // followed.
        return table == 0 ? [] : reader.Dictionary(table);
    }

    /// <summary>Slots: RenderInfo list, RenderInfo dict, param list, param
    /// dict, attribs, samplers, options.</summary>
    public readonly record struct Slots(
        int RenderInfos, int RenderInfoDict, int Params, int ParamDict,
        int Attribs, int Samplers, int Options);

    /// <summary>Records, pointers and sizes — the part every material shares;
    /// replay fills only the pointers.</summary>
    public static Slots WriteRecord(SwitchWriter writer, Material material)
    {
        // Each call takes the next pointer field, so the seven calls below must keep the offset
        // order that Read expects.
        int Dict(int count) => writer.Pointer();

        var assign = material.ShaderAssign;
        writer.StringPointer(assign.ShaderArchiveName);
        writer.StringPointer(assign.ShadingModelName);

        var slots = new Slots(
            Dict(material.RenderInfos.Count), Dict(material.RenderInfos.Count),
            Dict(material.ShaderParams.Count), Dict(material.ShaderParams.Count),
            Dict(assign.AttribAssigns.Count), Dict(assign.SamplerAssigns.Count),
            Dict(assign.ShaderOptions.Count));
        // Counts are narrowed to ushort, and the parameter data length fills the size field at 76.
        // The zero U16 and zero U64 complete the 88 bytes.
        writer.Out.U16((ushort)material.RenderInfos.Count).U16((ushort)material.ShaderParams.Count)
            .U16((ushort)material.ShaderParamData.Length).U16(0).U64(0);
        return slots;
    }

    /// <summary>Every target: lists and dictionaries, straight in order.</summary>
    public static void WriteBody(SwitchWriter writer, Material material, Slots slots)
    {
        var assign = material.ShaderAssign;

        // Both lists are written only when they have entries, so an empty list's slot is never
        // resolved.
        if (material.RenderInfos.Count > 0)
        {
            // Aligning before resolving makes the pointer land on the aligned start of the list.
            writer.Align(8).Resolve(slots.RenderInfos);
            foreach (var info in material.RenderInfos.Values)
                WriteRenderInfo(writer, info);
        }

        if (material.ShaderParams.Count > 0)
        {
            writer.Align(8).Resolve(slots.Params);
            foreach (var param in material.ShaderParams.Values)
                WriteParam(writer, param);
        }

        // The dictionaries come after both lists, parameter dictionary first; WriteDict skips
        // empty ones.
        WriteDict(writer, slots.ParamDict, material.ShaderParams);
        WriteDict(writer, slots.RenderInfoDict, material.RenderInfos);
        WriteDict(writer, slots.Attribs, assign.AttribAssigns);
        WriteDict(writer, slots.Samplers, assign.SamplerAssigns);
        WriteDict(writer, slots.Options, assign.ShaderOptions);
    }

    private static void WriteRenderInfo(SwitchWriter writer, RenderInfo info)
    {
        writer.NamePointer(info.Name, info.NameHash);
        // The type goes in one byte, followed by seven zero bytes.
        writer.Out.U8((byte)info.Type).Zeros(7);
    }

    private static void WriteParam(SwitchWriter writer, ShaderParam param)
    {
        writer.Unlisted(0);
        writer.NamePointer(param.Name, param.NameHash);
        // After the name come the offset into the parameter data, the type in a 16-bit field and
        // four zero bytes.
        writer.Out.U16(param.DataOffset).U16((byte)param.Type).U32(0);
    }

    private static void WriteDict<T>(SwitchWriter writer, int slot, ResDict<T> dict)
    {
        if (dict.Count == 0)
            return;
        // Emits the dictionary and points the reserved slot at it.
        SwitchDictCodec.WriteAt(writer, slot, dict);
    }
}

/// <summary>
/// The shader choices of a section, computed once per section: the
/// nul-terminated name strings and, only when the slots reorder, the indices
/// in name order. <c>NeedsIndices</c> tells the writer what to store.
/// </summary>
public sealed class Choices
{
    /// <summary>
    /// Holds each distinct value once, in order of first appearance.
    /// </summary>
    public List<string> Names { get; } = [];
    /// <summary>
    /// Holds one entry per input value: its index in Names, or -1 for the default marker.
    /// </summary>
    public List<int> Slots { get; } = [];

    /// <summary>
    /// For example, ["a","b","a"] gives Slots [0,1,0]; the entry at position 2 holds 0, so indices
    /// are needed.
    /// </summary>
    public bool NeedsIndices =>
        Slots.Select((slot, index) => slot != index).Any(different => different);

    /// <summary>Which slot each name, in name order, reads from.</summary>
    public IEnumerable<int> KeysByName() =>
        Names.Select((_, name) => Slots.IndexOf(name));

    public static Choices Of(IEnumerable<string> values, ChoiceLayout? layout = null)
    {
        var choices = new Choices();
        var options = values.ToList();
        // A matching layout supplies names and slots as they are, in place of the derived ones.
        if (layout is not null && layout.Matches(options))
        {
            choices.Names.AddRange(layout.Names);
            choices.Slots.AddRange(layout.Slots);
            return choices;
        }

        foreach (var value in options)
        {
            // The default marker adds no name and takes slot -1.
            if (value == "<Default Value>")
            {
                choices.Slots.Add(-1);
                continue;
            }
            var existing = choices.Names.IndexOf(value);
            if (existing < 0)
                choices.Names.Add(value);
            // A repeated value reuses the index of its first appearance.
            choices.Slots.Add(existing < 0 ? choices.Names.Count - 1 : existing);
        }
        return choices;
    }
}

/// <summary>
/// The two name-sorted blocks of an options section, computed once per
/// section: the switches, and the values with their name strings. The value
/// indices and the name indices ride beside the block while they differ from
/// their identity.
/// </summary>
public sealed class OptionChoices
{
    public List<bool> Switches { get; } = [];
    public List<string> Values { get; } = [];
    public List<int> Slots { get; } = [];
    /// <summary>
    /// Set by both paths of Of. It is true when any slot differs from its position.
    /// </summary>
    public bool NeedsIndices { get; private set; }

    /// <summary>
    /// Switches come first in the name space. For ["x","True","&lt;Default Value&gt;","False"],
    /// Slots is [2,0,-1,1], so names 0, 1 and 2 map to positions 1, 3 and 0.
    /// </summary>
    public IEnumerable<int> KeysByName() =>
        Enumerable.Range(0, Switches.Count + Values.Count).Select(name => Slots.IndexOf(name));

    public static OptionChoices Of(IEnumerable<string> values, ChoiceLayout? layout = null)
    {
        var choices = new OptionChoices();
        var options = values.ToList();
        if (layout is not null && layout.Matches(options))
        {
            // The first layout.Switches names are the switches; a switch is on only when its name
            // is "True".
            choices.Switches.AddRange(layout.Names.Take(layout.Switches).Select(name => name == "True"));
            choices.Values.AddRange(layout.Names.Skip(layout.Switches));
            choices.Slots.AddRange(layout.Slots);
            choices.NeedsIndices = choices.Slots.Select((slot, index) => slot != index).Any(different => different);
            return choices;
        }

        foreach (var value in options)
        {
            if (value == "True" || value == "False")
            {
                choices.Switches.Add(value == "True");
                continue;
            }
            // Other values are kept in input order, duplicates included.
            if (value != "<Default Value>")
                choices.Values.Add(value);
        }
        // This second pass needs the final switch count, because value slots are numbered after
        // all the switches.
        int switchIndex = 0, valueIndex = 0;
        foreach (var value in options)
        {
            if (value == "<Default Value>")
                choices.Slots.Add(-1);
            else if (value == "True" || value == "False")
                choices.Slots.Add(switchIndex++);
            else
                choices.Slots.Add(choices.Switches.Count + valueIndex++);
        }
        choices.NeedsIndices = choices.Slots.Select((slot, index) => slot != index).Any(different => different);

        return choices;
    }

    /// <summary>The 64-bit word <paramref name="index"/>: switches in name order.</summary>
    public ulong Word(int index)
    {
        ulong word = 0;
        // Word 1 of 70 switches covers names 64 to 69, which become bits 0 to 5. An index past the
        // end returns 0.
        for (int name = index * 64; name < Math.Min(Switches.Count, index * 64 + 64); name++)
            if (Switches[name])
                word |= 1UL << (name - index * 64);
        return word;
    }
}
