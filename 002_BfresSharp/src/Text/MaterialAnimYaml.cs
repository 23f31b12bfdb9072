/*
 * Turns a material animation into YAML text and back, in two forms: a readable form that
 * AnimMapper builds, with camel-case keys and names shown through a NameTable, and a raw form that
 * RawAnimMapper builds, holding every field as stored. ToYaml writes the readable form only when
 * reading it back and serialising it again as raw text matches the animation's own raw text;
 * otherwise it writes the raw form under a note. FromYaml picks the reader by looking for a line
 * that starts with "FrameCount:", and it reports YAML parse errors as BfresFormatException with a
 * line number. CompactEventEmitter keeps number arrays and small records on one line, and
 * WithSwatches adds colour comments to the text that passed the check.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.EventEmitters;
using YamlDotNet.Serialization.NamingConventions;
using BfresSharp.Errors;
using BfresSharp.Model.Animation;

namespace BfresSharp.Text;

public static class MaterialAnimYaml
{
    /// <summary>
    /// Every line starts with '#', so the header is a YAML comment and neither reader sees it.
    /// </summary>
    private const string Header =
        """
        # Material animation. Each material lists the parameters and texture patterns it animates.
        #   value / values:  a parameter held at a fixed number, or at several (a colour is red, green, blue, alpha, each 0 to 1).
        #                    The "# #RRGGBB" after it shows the colour; it is only a comment. You can also write color: "#RRGGBB" (alpha 1) or "#RRGGBBAA".
        #   animation:       the same parameter changing over time. Each key is a frame and one value per column of `offsets`.
        #   texture:         one of the names in `textures`.
        #   curves/constants: the long form, for what does not fit the above (`raw` is a plain integer; linear keys hold `delta`,
        #                    cubic keys `c1`-`c3`).
        #   8 and 16-bit curves (`keyType`) store `scale` and `bias`; edited values are rounded to the nearest step they allow.
        """ + "\n";

    /// <summary>
    /// Null properties are left out, so a parameter shows only the form it uses (value, values,
    /// animation or curves). Lines end in "\n" because WithSwatches splits the text on that
    /// character.
    /// </summary>
    private static readonly ISerializer Serializer = new SerializerBuilder()
        .WithNamingConvention(CamelCaseNamingConvention.Instance)
        .ConfigureDefaultValuesHandling(DefaultValuesHandling.OmitNull)
        .WithNewLine("\n")
        .WithEventEmitter(next => new CompactEventEmitter(next))
        .Build();
    /// <summary>
    /// Uses the same camel-case convention as Serializer, so every key it writes maps back to the
    /// same property.
    /// </summary>
    private static readonly IDeserializer Deserializer = new DeserializerBuilder()
        .WithNamingConvention(CamelCaseNamingConvention.Instance)
        .Build();

    /// <summary>
    /// Sits in the YamlDotNet emitter chain and only turns sequence and mapping starts into flow
    /// style; every other event passes to the next emitter unchanged. ModelParamsYaml uses it too.
    /// </summary>
    internal sealed class CompactEventEmitter(IEventEmitter next) : ChainedEventEmitter(next)
    {
        // The small records go on a single line: `- { name: lodBias, type: Float, value: 1.0 }`.
        private static readonly HashSet<Type> OneLineRecords =
        [
            typeof(RawParamDocument), typeof(RawPatternDocument), typeof(RawConstantDocument),
            typeof(KeyDocument), typeof(ConstantDocument), typeof(GroupKeyDocument), typeof(ModelParamDocument),
        ];

        /// <summary>
        /// A ParamDocument counts as short when it holds value or values and none of animation,
        /// constants, curves or intCurves. A PatternDocument counts as short when it holds only
        /// texture. Anything else is written in block style.
        /// </summary>
        private static bool IsShort(object? value) => value switch
        {
            ParamDocument p => p.Animation == null && p.Constants == null && p.Curves == null && p.IntCurves == null
                               && (p.Value != null || p.Values != null),
            PatternDocument q => q.Curve == null && q.Constant == null && q.Texture != null,
            _ => false,
        };

        public override void Emit(SequenceStartEventInfo eventInfo, IEmitter emitter)
        {
            // Arrays of a primitive type, such as float[] or int[], are written as `[1, 0.5, 0]`;
            // lists and arrays of records keep block style. SwatchLine depends on this bracketed
            // form.
            var type = eventInfo.Source.Type;
            if (type.IsArray && type.GetElementType()!.IsPrimitive)
                eventInfo = new SequenceStartEventInfo(eventInfo.Source) { Style = SequenceStyle.Flow };
            base.Emit(eventInfo, emitter);
        }

        public override void Emit(MappingStartEventInfo eventInfo, IEmitter emitter)
        {
            // Listed record types are always written on one line; ParamDocument and
            // PatternDocument are written on one line only when IsShort holds for the value.
            if (OneLineRecords.Contains(eventInfo.Source.Type) || IsShort(eventInfo.Source.Value))
                eventInfo = new MappingStartEventInfo(eventInfo.Source) { Style = MappingStyle.Flow };
            base.Emit(eventInfo, emitter);
        }
    }

    public static string ToYaml(MaterialAnim anim, IReadOnlyDictionary<ulong, string>? names = null)
    {
        var table = new NameTable(names);
        try
        {
            // Both sides of the check go through ToRawYaml, so the comparison is on raw text. Any
            // field the readable mapping drops or changes makes the two texts differ.
            var yaml = Header + Serializer.Serialize(AnimMapper.ToDocument(anim, table));
            // Keep the readable form only when reading it back gives back the same stored form.
            if (ToRawYaml(ReadReadable(yaml, table)) == ToRawYaml(anim))
                return WithSwatches(yaml);
        }
        catch (BfresFormatException) { }
        // Reached on a mismatch, or when reading the readable text throws BfresFormatException;
        // any other exception propagates. RawMarker tests the start of every line, so this leading
        // comment does not stop FromYaml from seeing the raw form.
        return "# This animation is laid out in a way the readable form cannot hold, so every field is shown as stored.\n" +
               ToRawYaml(anim);
    }

    /// <summary>
    /// Matches `value: [..]` or `values: [..]` holding only digits, signs, dots, exponents, commas
    /// and spaces, followed by a comma, a closing brace or the end of the line. For `- { name: x,
    /// values: [1, 0.5, 0] }` the numbers group is "1, 0.5, 0".
    /// </summary>
    private static readonly Regex SwatchLine = new(@"(?:values|value): \[(?<numbers>[-0-9.eE+, ]+)\]\s*(?:[,}]|$)",
        RegexOptions.CultureInvariant);

    // A "# #RRGGBB" after a colour's values, so the file shows the colour as well as the numbers. It is a comment:
    // reading the file does not look at it.
    internal static string WithSwatches(string yaml)
    {
        var lines = yaml.Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var match = SwatchLine.Match(lines[i]);
            if (!match.Success) continue;
            // Each piece is parsed with the invariant culture, and the surrounding spaces are
            // allowed. A piece that fails becomes NaN, and a NaN prevents the swatch.
            var numbers = match.Groups["numbers"].Value.Split(',').Select(text =>
                float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : float.NaN).ToArray();
            string swatch;
            // Only three or four components get a swatch.
            if (numbers.Length is 3 or 4 && !numbers.Any(float.IsNaN))
            {
                // Each of red, green and blue is clamped to 0..1, scaled by 255 and rounded half
                // to even; alpha is ignored. For 1, 0.5, 0 this gives 255, 127.5 rounded to 128,
                // and 0, so the swatch is "FF8000".
                swatch = string.Concat(numbers.Take(3).Select(part =>
                    ((int)Math.Round(Math.Clamp(part, 0f, 1f) * 255)).ToString("X2", CultureInfo.InvariantCulture)));
                // The note uses the unclamped values, so any channel above 1 adds it. Values below
                // 0 clamp to 0 and add no note.
                lines[i] += "  # #" + swatch + (numbers.Take(3).Any(part => part > 1) ? " (brighter than white)" : "");
            }
        }
        return string.Join('\n', lines);
    }

    /// <summary>
    /// `original` is passed only to the raw reader, and `names` only to the readable reader.
    /// </summary>
    public static MaterialAnim FromYaml(string yaml, MaterialAnim? original = null,
        IReadOnlyDictionary<ulong, string>? names = null)
    {
        try
        {
            return RawMarker.IsMatch(yaml) ? FromRawYaml(yaml, original) : ReadReadable(yaml, new NameTable(names));
        }
        catch (YamlException ex)
        {
            // The inner exception's message is preferred when there is one. BfresFormatException
            // thrown by the mappers is not caught here and passes through unchanged.
            throw new BfresFormatException(
                $"Line {ex.Start.Line}: {ex.InnerException?.Message ?? ex.Message}");
        }
    }

    // Marks a file written in the raw form, which `FromYaml` reads the same way whatever `names` holds.
    private static readonly Regex RawMarker = new("^FrameCount:", RegexOptions.Multiline | RegexOptions.CultureInvariant);

    /// <summary>
    /// No naming convention is set, so keys keep their property names exactly. RawDeserializer must
    /// stay configured to match.
    /// </summary>
    private static readonly ISerializer RawSerializer = new SerializerBuilder()
        .ConfigureDefaultValuesHandling(DefaultValuesHandling.OmitNull)
        .WithNewLine("\n")
        .WithEventEmitter(next => new CompactEventEmitter(next))
        .Build();
    private static readonly IDeserializer RawDeserializer = new DeserializerBuilder().Build();

    /// <summary>
    /// Used for the raw output and also as the comparison key in ToYaml's round-trip check.
    /// </summary>
    internal static string ToRawYaml(MaterialAnim anim) =>
        RawSerializer.Serialize(RawAnimMapper.ToDocument(anim));

    /// <summary>
    /// Deserialize returns null for an empty document, and that case is turned into an error here.
    /// </summary>
    internal static MaterialAnim FromRawYaml(string yaml, MaterialAnim? original = null) =>
        RawAnimMapper.FromDocument(
               RawDeserializer.Deserialize<RawAnimDocument>(yaml)
               ?? throw new BfresFormatException("The YAML is empty"),
               original);

    /// <summary>
    /// Shared by FromYaml and by ToYaml's check, so both read the readable form the same way.
    /// </summary>
    private static MaterialAnim ReadReadable(string yaml, NameTable names) =>
        AnimMapper.FromDocument(
               Deserializer.Deserialize<AnimDocument>(yaml)
               ?? throw new BfresFormatException("The YAML is empty"),
               names);
}
