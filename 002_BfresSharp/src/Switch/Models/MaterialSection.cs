using System.Collections.Generic;
using BfresSharp.Model;
using BfresSharp.Switch.IO;

namespace BfresSharp.Switch.Models;

/// <summary>
/// The FMAT slot versions share one write shape: every header lands first (names unreleased,
/// strings shared), <see cref="WriteAssignRecords"/> lands the assign records, then every
/// body. <see cref="Assigns"/> must be consulted by the section's sibling shader containers
/// between WriteHeaders and WriteAssignRecords, and its body by theirs after
/// <see cref="WriteBodies"/>.
/// </summary>
public sealed class MaterialSection
{
    private readonly bool _v10;
    private readonly ResModel _model;
    /// <remarks>Per material, written in <see cref="WriteHeaders"/> and read in <see cref="WriteBodies"/>.</remarks>
    private readonly List<MaterialCodec.Slots> _legacy = new();
    /// <remarks>
    /// Per material, written in <see cref="WriteHeaders"/> and read in <see cref="WriteBodies"/>.
    /// </remarks>
    private readonly List<MaterialV10Writer.Slots> _slots = new();

    public MaterialSection(SwitchProfile profile, ResModel model)
    {
        _v10 = profile.Version.Major >= 10;
        _model = model;
        // Only version 10 materials have shared assign records, so legacy models get an empty set
        // and WriteAssignRecords returns at once.
        Assigns = new ShaderAssignSet(_v10 ? model.Materials.Values : []);
    }

    public ShaderAssignSet Assigns { get; }

    public void WriteHeaders(SwitchWriter writer)
    {
        // Headers are written for all materials before any body, so that every slot already exists
        // when the bodies resolve them, and the slot lists line up with the material indices.
        for (var i = 0; i < _model.Materials.Count; i++)
        {
            if (_v10)
            {
                _slots.Add(MaterialV10Writer.WriteHeader(writer, _model.Materials.Values[i], i));
            }
            else
            {
                _legacy.Add(MaterialCodec.WriteHeader(writer, _model.Materials.Values[i], i));
            }
        }
    }

    public void WriteAssignRecords(SwitchWriter writer, int arraySlot)
    {
        if (Assigns.Count == 0)
        {
            return;
        }
        writer.Align(8).Resolve(arraySlot);
        Assigns.WriteRecords(writer);
    }

    public void WriteBodies(SwitchWriter writer)
    {
        for (var i = 0; i < _model.Materials.Count; i++)
        {
            if (_v10)
            {
                MaterialV10Writer.WriteBody(writer, _model.Materials.Values[i], _slots[i], Assigns);
            }
            else
            {
                MaterialCodec.WriteBody(writer, _model.Materials.Values[i], _legacy[i]);
            }
        }
        // Assign bodies come after every material body, and each one is written once even when
        // several materials share it.
        if (!_v10)
        {
            return;
        }
        foreach (var material in _model.Materials.Values)
        {
            Assigns.WriteBodyOnce(writer, material);
        }
    }
}
