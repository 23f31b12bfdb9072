/*
 * Writes the shader parameters of a model's materials as YAML and writes edited numbers back into
 * the model. ToYaml builds a ModelDocument, for all materials or just one. Each parameter is
 * listed under the name that NameTable shows for it, with float or int numbers chosen by
 * ShaderParamValues.IsFloat and read in the given byte order. Apply reads the document, finds each
 * material by name and matches each listed parameter to the model's parameters by that shown name.
 * Parameters that share a name are matched in stored order, and a parameter is rewritten only when
 * its numbers differ. Parameters not listed in the file are left as they are.
 */
using YamlDotNet.Core;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
using BfresSharp.Errors;
using BfresSharp.Model;
using BfresSharp.Model.Material;

namespace BfresSharp.Text;

/// The shader parameters the model stores for each of its materials: the fixed values that materials use and that the in-game
/// animations can override. Animations have their own file, which holds the changing values.
public static class ModelParamsYaml
{
    /// <summary>
    /// The readers ignore these comment lines. The `type` key is still read into
    /// ModelParamDocument.Type, but Write never looks at it.
    /// </summary>
    private const string Header =
        """
        # Shader parameters of the model's materials, as stored in the model. Edit the numbers; leave a line out to keep it as it is.
        #   values:  the components of a parameter in order. A colour is red, green, blue, alpha, each 0 to 1 (more than 1 is brighter than white).
        #            The "# #RRGGBB" after it shows the colour; it is only a comment. You can also write color: "#RRGGBB" or "#RRGGBBAA".
        #   ints:    whole numbers, for the int and bool types. `type` is shown for information and is not read.
        # Animations (the other files in a BFRES) can override these while the game runs.
        """ + "\n";

    /// <summary>
    /// Shares CompactEventEmitter, so each ModelParamDocument is written on one line with its array
    /// in brackets, which is the layout WithSwatches can find.
    /// </summary>
    private static readonly ISerializer Serializer = new SerializerBuilder()
        .WithNamingConvention(CamelCaseNamingConvention.Instance)
        .ConfigureDefaultValuesHandling(DefaultValuesHandling.OmitNull)
        .WithNewLine("\n")
        .WithEventEmitter(next => new MaterialAnimYaml.CompactEventEmitter(next))
        .Build();
    private static readonly IDeserializer Deserializer = new DeserializerBuilder()
        .WithNamingConvention(CamelCaseNamingConvention.Instance)
        .Build();

    /// <summary>
    /// With onlyMaterial null, every material is written. A name the model lacks gives an empty
    /// list, not an error. Parameters keep the order of ShaderParams.Values.
    /// </summary>
    public static string ToYaml(ResModel model, IReadOnlyDictionary<ulong, string>? names = null,
        bool bigEndian = false, string? onlyMaterial = null)
    {
        var table = new NameTable(names);
        var document = new ModelDocument
        {
            Name = model.Name,
            Materials = model.Materials
                .Where(entry => onlyMaterial == null || entry.Key == onlyMaterial)
                .Select(entry => new MaterialParamsDocument
                {
                    Material = entry.Key,
                    Params = entry.Value.ShaderParams.Values
                        .Select(param => ToDocument(entry.Value, param, table, bigEndian)).ToList(),
                })
                .ToList(),
        };
        return MaterialAnimYaml.WithSwatches(Header + Serializer.Serialize(document));
    }

    /// Checks a YAML file of shader parameters without touching a model.
    public static void Check(string yaml) => Read(yaml);

    /// <summary>
    /// `names` and `bigEndian` must match the ones given to ToYaml: shown names are the matching
    /// keys, and the byte order decides how numbers are read and written. Materials are handled in
    /// file order, and an error thrown for a later entry leaves earlier writes in place.
    /// </summary>
    public static void Apply(ResModel model, string yaml, IReadOnlyDictionary<ulong, string>? names = null, bool bigEndian = false)
    {
        var table = new NameTable(names);
        foreach (var entry in Read(yaml).Materials)
        {
            var materialName = entry.Material ?? throw new BfresFormatException("A material needs a name");
            if (!model.Materials.TryGetValue(materialName, out var material))
                throw new BfresFormatException($"The model has no material \"{materialName}\"; it has: {string.Join(", ", model.Materials.Keys)}");
            // Write each spelled-out parameter into the next copy of its name: copies share a name, and two parameters are
            // rarely identical, so they cannot be told apart by their values.
            var copies = new Dictionary<string, Queue<ShaderParam>>(StringComparer.Ordinal);
            foreach (var param in material.ShaderParams.Values)
            {
                var shown = table.Show(param.Name, param.NameHash) ?? "";
                if (!copies.TryGetValue(shown, out var queue)) copies[shown] = queue = [];
                queue.Enqueue(param);
            }
            // A material entry with no params writes nothing.
            foreach (var written in entry.Params ?? [])
            {
                var paramName = written.Name ?? throw new BfresFormatException($"A parameter of {materialName} needs a name");
                // If two parameters both show as "x", the first listing of "x" writes the first
                // one and the second listing writes the second. A third listing finds the queue
                // empty and throws.
                if (!copies.TryGetValue(paramName, out var queue) || queue.Count == 0)
                    throw new BfresFormatException($"{materialName} has no parameter \"{paramName}\" (or it is listed more times than it exists)");
                Write(material, queue.Dequeue(), written, paramName, materialName, bigEndian);
            }
        }
    }

    /// <summary>
    /// One component is written as value or int and several as values or ints; OmitNull leaves the
    /// unused keys out.
    /// </summary>
    private static ModelParamDocument ToDocument(Material material, ShaderParam param, NameTable names, bool bigEndian)
    {
        // An empty name is written out as "", the key Apply files it under, rather than left out.
        var document = new ModelParamDocument { Name = names.Show(param.Name, param.NameHash) ?? "", Type = param.Type.ToString() };
        if (ShaderParamValues.IsFloat(param.Type))
        {
            var values = ShaderParamValues.ReadFloats(material, param, bigEndian);
            if (values.Length == 1) document.Value = values[0]; else document.Values = values;
        }
        else
        {
            var values = ShaderParamValues.ReadInts(material, param, bigEndian);
            if (values.Length == 1) document.Int = values[0]; else document.Ints = values;
        }
        return document;
    }

    private static void Write(Material material, ShaderParam param, ModelParamDocument written,
        string name, string materialName, bool bigEndian)
    {
        // Each component takes four bytes, so a DataSize of 16 means four numbers.
        var components = param.DataSize / 4;
        if (ShaderParamValues.IsFloat(param.Type))
        {
            if (written.Int != null || written.Ints != null)
                throw new BfresFormatException($"{materialName}.{name} is a {param.Type}: write its numbers as value or values, not ints");
            // Values wins over value, and value wins over color. A colour always gives four
            // numbers, so a three-component parameter rejects it at the length check.
            var values = written.Values ?? (written.Value is { } one ? [one] : written.Color != null ? ParseColor(written.Color) :
                throw new BfresFormatException($"{materialName}.{name} needs value or values"));
            if (values.Length != components)
                throw new BfresFormatException($"{materialName}.{name} is a {param.Type} and takes {components} number(s), but has {values.Length}");
            var current = ShaderParamValues.ReadFloats(material, param, bigEndian);
            // Only a change is written.
            if (!values.Select(BitConverter.SingleToUInt32Bits).SequenceEqual(current.Select(BitConverter.SingleToUInt32Bits)))
                ShaderParamValues.WriteFloats(material, param, values, bigEndian);
        }
        else
        {
            if (written.Value != null || written.Values != null || written.Color != null)
                throw new BfresFormatException($"{materialName}.{name} is a {param.Type}: write its numbers as int or ints, not values");
            // Ints wins over int.
            var values = written.Ints ?? (written.Int is { } one ? [one] : throw new BfresFormatException($"{materialName}.{name} needs int or ints"));
            if (values.Length != components)
                throw new BfresFormatException($"{materialName}.{name} is a {param.Type} and takes {components} number(s), but has {values.Length}");
            if (!values.SequenceEqual(ShaderParamValues.ReadInts(material, param, bigEndian)))
                ShaderParamValues.WriteInts(material, param, values, bigEndian);
        }
    }

    private static ModelDocument Read(string yaml)
    {
        // An empty document deserializes to null and becomes an error. A YAML error is reported
        // with its line number.
        try { return Deserializer.Deserialize<ModelDocument>(yaml) ?? throw new BfresFormatException("The YAML is empty"); }
        catch (YamlException ex) { throw new BfresFormatException($"Line {ex.Start.Line}: {ex.InnerException?.Message ?? ex.Message}"); }
    }

    /// A "#RRGGBB" or "#RRGGBBAA" colour becomes red, green, blue and alpha, each 0 to 1; a missing AA means opaque.
    private static float[] ParseColor(string text)
    {
        // TrimStart removes any number of leading '#' characters, so "FF8000" and "##FF8000" are
        // accepted as well.
        var digits = text.TrimStart('#');
        if (digits.Length is not (6 or 8) || !digits.All(Uri.IsHexDigit))
            throw new BfresFormatException($"Color \"{text}\" is not #RRGGBB or #RRGGBBAA");
        // For "#FF8000" this gives 1, about 0.502 and 0, and then alpha 1 is appended.
        var channels = Enumerable.Range(0, digits.Length / 2)
            .Select(index => Convert.ToInt32(digits.Substring(index * 2, 2), 16) / 255f).ToArray();
        return channels.Length == 4 ? channels : [.. channels, 1f];
    }
}

/// <summary>
/// Its defaults are "" and an empty list, so a file without these keys still gives non-null values.
/// </summary>
public sealed class ModelDocument
{
    public string Name { get; set; } = "";
    public List<MaterialParamsDocument> Materials { get; set; } = [];
}

public sealed class MaterialParamsDocument
{
    public string? Material { get; set; }
    public List<ModelParamDocument>? Params { get; set; }
}

public sealed class ModelParamDocument
{
    public string? Name { get; set; }
    public string? Type { get; set; }
    public float? Value { get; set; }
    public float[]? Values { get; set; }
    public int? Int { get; set; }
    public int[]? Ints { get; set; }
    public string? Color { get; set; }
}
