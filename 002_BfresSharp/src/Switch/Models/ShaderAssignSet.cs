/*
 * Groups materials whose shader assignment data would be written identically, so that each group
 * is emitted once. The constructor builds a text signature for each material and maps the material
 * to the index of the first material with that signature. WriteRecords has to run before
 * PositionOf, because it stores each group's record position and pointer slots. WriteBodyOnce then
 * writes a group's body only on the first call for any of its members.
 */
using BfresSharp.Model.Material;
using BfresSharp.Switch.IO;

namespace BfresSharp.Switch.Models;

/// <summary>
/// Deduplicated v10 shader assignments: materials with an identical assignment signature
/// share one record, so at write one record is emitted per signature and its body once, at
/// the first material of the group.
/// </summary>
public sealed class ShaderAssignSet
{
    private readonly List<Material> _representatives = new();
    /// <summary>
    /// The dictionary is keyed by reference, so two separate but equal material objects each get
    /// their own entry.
    /// </summary>
    private readonly Dictionary<Material, int> _groups = new(ReferenceEqualityComparer.Instance);
    private readonly List<ShaderAssignV10Codec.Slots> _slots = new();
    private readonly List<int> _positions = new();
    /// <summary>
    /// Holds the indexes of groups whose body has already been written.
    /// </summary>
    private readonly HashSet<int> _written = new();

    public ShaderAssignSet(IEnumerable<Material> materials)
    {
        Dictionary<string, int> bySignature = new(StringComparer.Ordinal);
        foreach (Material material in materials)
        {
            string key = Signature(material);
            if (!bySignature.TryGetValue(key, out int group))
            {
                bySignature[key] = group = _representatives.Count;
                _representatives.Add(material);
            }
            _groups[material] = group;
        }
    }

    public int Count => _representatives.Count;
    public int GroupOf(Material material) => _groups[material];
    /// <summary>
    /// This works only after WriteRecords has filled _positions for every group.
    /// </summary>
    public int PositionOf(Material material) => _positions[_groups[material]];

    public void WriteRecords(SwitchWriter writer)
    {
        foreach (Material material in _representatives)
        {
            _positions.Add(writer.Position);
            _slots.Add(ShaderAssignV10Codec.WriteRecord(writer, material));
        }
    }

    public void WriteBodyOnce(SwitchWriter writer, Material material)
    {
        int group = _groups[material];
        if (!_written.Add(group))
            return;
        ShaderAssignV10Codec.WriteBody(writer, _representatives[group], _slots[group]);
    }

    private static string Signature(Material material)
    {
        ShaderAssign assign = material.ShaderAssign;
        List<string> parts = [assign.ShaderArchiveName, assign.ShadingModelName];
        parts.AddRange(material.RenderInfos.Select((entry, index) =>
            $"{material.RenderInfos.HashOf(index)?.ToString() ?? entry.Key}:{entry.Value.Type}"));
        // The "|" markers stop entries from one section from lining up with entries of the next
        // section.
        parts.Add("|");
        parts.AddRange(material.ShaderParams.Select((entry, index) =>
            $"{material.ShaderParams.HashOf(index)?.ToString() ?? entry.Key}:{entry.Value.DataOffset}:{entry.Value.Type}"));
        parts.Add("|");
        parts.AddRange(assign.AttribAssigns.Keys);
        parts.Add("|");
        parts.AddRange(assign.SamplerAssigns.Keys);
        parts.Add("|");
        parts.AddRange(assign.ShaderOptions.Keys);
        // The byte length of the parameter data is part of the key, so materials whose data
        // differs in size never share a record.
        parts.Add(material.ShaderParamData.Length.ToString());
        return string.Join('\0', parts);
    }
}
