using System;
using System.Collections.Generic;

using BfresSharp.Dictionaries;
using BfresSharp.Model;
using BfresSharp.Model.Material;
using BfresSharp.Switch.IO;

namespace BfresSharp.Switch.Models;

/// <summary>
/// The v10 shader assignment record of a material: its attribute and sampler assignments and its shader options.
/// </summary>
public static class ShaderInfoCodec {

    /// <summary>The v10 record size.</summary>
    public const int Size = 0x50;

    /// <summary>
    /// Reads the assignments at <paramref name="at"/>, naming them through the stores the material already parsed.
    /// </summary>
    /// <param name="reader">The reader over the file.</param>
    /// <param name="at">The record position.</param>
    /// <param name="assign">The shader assign to receive the assignments.</param>
    /// <returns>The records <paramref name="assign"/> already parsed, which the caller hands back when writing.</returns>
    public static ShaderAssignV10Codec.Tables Read(SwitchReader reader, long at, ShaderAssign assign) {
        var view = reader.View;
        // The pointer at the record start leads to the shader assign's own v10 record, whose
        // dictionaries give the node tables used to name the assignments below.
        var tables = ShaderAssignV10Codec.Read(reader, reader.Pointer(at), assign);
        int attribs = view.U8(at + 0x44), samplers = view.U8(at + 0x45);
        int switches = view.U16(at + 0x46), choices = view.U16(at + 0x48);
        (assign.AttribAssigns, assign.AttribLayout) = Assigned(reader, tables.AttribNodes, Strings(reader, reader.Pointer(at + 0x08), attribs),
                                                               reader.Pointer(at + 0x10), attribs);
        (assign.SamplerAssigns, assign.SamplerLayout) = Assigned(reader, tables.SamplerNodes, Strings(reader, reader.Pointer(at + 0x18), samplers),
                                                                 reader.Pointer(at + 0x20), samplers);
        (assign.ShaderOptions, assign.OptionLayout) = Options(reader, tables.OptionNodes, at, switches, choices);
        return tables;
    }

    /// <summary>
    /// Writes the assignments at the visual-assign slot the material reserved: the value names, the attribute and
    /// sampler index tables when they are needed, the option switch bits and value names, and the option index
    /// table when it is needed.
    /// </summary>
    public static void Write(SwitchWriter writer, Material material, long assignAt) {
        int Slot(bool present) => present ? writer.Pointer() : writer.Unlisted(0);
        var store = material.ShaderAssign;
        var attribs = Choices.Of(store.AttribAssigns.Values, store.AttribLayout);
        var samplers = Choices.Of(store.SamplerAssigns.Values, store.SamplerLayout);
        var options = OptionChoices.Of(store.ShaderOptions.Values, store.OptionLayout);
        writer.Pointer(assignAt);
        int attribNames = writer.Pointer();
        int attribIndices = Slot(attribs.NeedsIndices);
        // Option tables are reserved when there are options to write, and also when the material
        // has neither samplers nor options; the sampler name slot follows the same rule.
        bool optionTables = options.Switches.Count + options.Values.Count > 0
                         || store.SamplerAssigns.Count + store.ShaderOptions.Count == 0;
        int samplerNames = Slot(samplers.Names.Count > 0 | optionTables);
        int samplerIndices = Slot(samplers.NeedsIndices);
        int optionSwitches = Slot(optionTables), optionValues = Slot(optionTables);
        int optionIndices = Slot(options.NeedsIndices);
        // The choice count covers both switches and value names, so a reader takes the value-name
        // count as choices minus switches.
        writer.Out.U32(0).U8((byte) attribs.Names.Count).U8((byte) samplers.Names.Count)
            .U16((ushort) options.Switches.Count).U16((ushort) (options.Switches.Count + options.Values.Count)).U16(0).U32(0);
        WriteNames(writer, attribNames, attribs.Names);
        WriteIndices(writer, attribIndices, attribs);
        WriteNames(writer, samplerNames, samplers.Names);
        WriteIndices(writer, samplerIndices, samplers);
        if (options.Switches.Count > 0) {
            writer.Align(8).Resolve(optionSwitches);
            // Switch bits pack 64 to a word; this writes Count / 64 + 1 words, so 64 switches give
            // two words, the second all zero.
            for (int word = 0; word <= options.Switches.Count / 64; word++) writer.Out.U64(options.Word(word));
        }
        WriteNames(writer, optionValues, options.Values);
        if (options.NeedsIndices) {
            writer.Align(8).Resolve(optionIndices);
            // Option keys and slots are 16-bit here, unlike the 8-bit attribute and sampler
            // tables.
            foreach (int key in options.KeysByName()) writer.Out.U16((ushort) key);
            foreach (int slot in options.Slots) writer.Out.U16((ushort) slot);
            writer.Align(8);
        }
    }

    private static void WriteNames(SwitchWriter writer, int slot, IReadOnlyList<string> names) {
        if (names.Count == 0) return;
        writer.Align(8).Resolve(slot);
        foreach (string name in names) writer.StringPointer(name);
    }

    /// <summary>
    /// Writes a slot's sorted-order permutation and its slot table when they are needed.
    /// </summary>
    private static void WriteIndices(SwitchWriter writer, int slot, Choices choices) {
        if (!choices.NeedsIndices) return;
        writer.Align(8).Resolve(slot);
        // The permutation comes first and the slot table right after it, matching the reader,
        // which skips used entries to reach the slots.
        foreach (int key in choices.KeysByName()) writer.Out.U8((byte) key);
        foreach (int index in choices.Slots) writer.Out.U8((byte) index);
        writer.Align(8);
    }

    private static (ResDict<string>, ChoiceLayout) Assigned(SwitchReader reader, IReadOnlyList<DictNode> nodes, string[] names, long indices, int used) {
        var dict = new ResDict<string>(0);
        var slots = new List<int>();
        for (int i = 1; i < nodes.Count; i++) {
            // A negative index leaves that slot to its default.
            int slot = indices == 0 ? i - 1 : (sbyte) reader.View.U8(indices + used + i - 1);
            slots.Add(slot);
            dict.Add(SwitchReader.KeyOf(nodes[i]), slot < 0 ? "<Default Value>" : names[slot], nodes[i].Hash);
        }
        // The node layout is kept only for hashed keys so writing can reproduce the original
        // dictionary.
        if (dict.HasHashedKeys) dict.Layout = nodes;
        return (dict, new ChoiceLayout(names, slots, 0));
    }

    private static (ResDict<string>, ChoiceLayout) Options(SwitchReader reader, IReadOnlyList<DictNode> nodes, long at, int switches, int choices) {
        var view = reader.View;
        long switchBits = reader.Pointer(at + 0x28), indices = reader.Pointer(at + 0x38);
        var names = new List<string>();
        for (int i = 0; i < switches; i++)
            names.Add(((view.U64(switchBits + (i / 64) * 8) >> (i % 64)) & 1) == 0 ? "False" : "True");
        // Value names follow the switches, so a slot below the switch count names a switch and the
        // rest index names.
        names.AddRange(Strings(reader, reader.Pointer(at + 0x30), choices - switches));
        var dict = new ResDict<string>(0);
        var slots = new List<int>();
        for (int i = 1; i < nodes.Count; i++) {
            // Option slots are signed 16-bit and, like attribute slots, sit after a permutation of
            // the choice count.
            int slot = indices == 0 ? i - 1 : (short) view.U16(indices + (choices + i - 1) * 2L);
            slots.Add(slot);
            dict.Add(SwitchReader.KeyOf(nodes[i]), slot < 0 ? "<Default Value>" : names[slot], nodes[i].Hash);
        }
        if (dict.HasHashedKeys) dict.Layout = nodes;
        return (dict, new ChoiceLayout(names, slots, switches));
    }

    /// <summary>
    /// A null pointer gives no names, and a null string reads as empty.
    /// </summary>
    private static string[] Strings(SwitchReader reader, long at, int count) =>
        at == 0 ? [] : reader.ReadArray(at, count, 8, offset => reader.String(offset) ?? "");
}
