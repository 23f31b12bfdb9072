using BfresSharp.Errors;

namespace BfresSharp.Text;

/// Keeps the YAML sugar tied to the bytes it names.  `value`, `values`, `color`
/// and `animation` are short forms of constant and curve tables.  This class
/// only writes values down when the slot each one is in is exactly where the
/// sugar says it lives, and widens back to a table before writing.
internal static partial class ParamShortForm
{
    /// <summary>
    /// Folds full tables into sugar only when the result expands back to the same slots. Parameters
    /// with any other shape stay untouched.
    /// </summary>
    public static void Compact(ParamDocument parameter)
    {
        // A range-limited parameter keeps full tables on purpose.
        if (parameter.BeginCurve != null || parameter.BeginConstant != null)
        {
            return;
        }

        var constants = parameter.Constants;
        // Each constant must be a plain float at exactly index * 4. A missing offset counts as 0,
        // so constants at 0, 4, 8 become `values: [a, b, c]`.
        if (parameter.Curves == null && parameter.IntCurves == null && constants is { Count: > 0 } &&
            constants.Select((constant, index) =>
                constant.Raw == null && constant.Texture == null && constant.Value != null &&
                (constant.Offset ?? 0) == index * 4).All(fits => fits))
        {
            if (constants.Count == 1)
            {
                // A lone constant at offset 0 becomes `value`; `color` is never produced here,
                // only read by Expand.
                parameter.Value = constants[0].Value;
            }
            else
            {
                parameter.Values = constants.Select(constant => constant.Value!.Value).ToArray();
            }
            parameter.Constants = null;
            return;
        }

        var curves = parameter.Curves;
        // A single curve gains nothing from grouping, and mixed constants or int curves keep the
        // plain form.
        if (parameter.Constants == null && parameter.IntCurves == null && curves is { Count: > 1 })
        {
            var group = Group(curves);
            // Group returns null when the curves cannot share one header, and the tables are then
            // left as they are.
            if (group != null)
            {
                parameter.Animation = group;
                parameter.Curves = null;
            }
        }
    }

    /// The full-length equivalent of a sugared parameter, built the instant one
    /// is about to be written.  Tables already there stay; the sugar's entries
    /// are added after them.
    public static ParamDocument Expand(ParamDocument source)
    {
        // A parameter with no sugar is returned as the same instance, not a copy.
        if (source.Value == null && source.Values == null && source.Color == null && source.Animation == null)
        {
            return source;
        }
        // `values` wins over `value`, which wins over `color`. The conditions that follow only add
        // entries when the list is non-empty.
        var values = source.Values ?? (source.Value != null ? new[] { source.Value.Value } :
            source.Color is string color ? ParseColor(color) : Array.Empty<float>());
        var parameter = new ParamDocument
        {
            Name = source.Name,
            SubBind = source.SubBind,
            Constants = source.Constants,
            Curves = source.Curves,
            IntCurves = source.IntCurves,
            BeginCurve = source.BeginCurve,
            BeginConstant = source.BeginConstant
        };
        if (values.Length > 0)
        {
            // Offset 0 is written as null to match how Compact reads a missing offset. Index 2
            // gets offset 8.
            parameter.Constants = new List<ConstantDocument>((parameter.Constants ?? new List<ConstantDocument>()).Concat(
                values.Select((value, index) => new ConstantDocument { Offset = index == 0 ? null : (uint)(index * 4), Value = value })));
        }
        if (source.Animation != null)
        {
            parameter.Curves = new List<CurveDocument>((parameter.Curves ?? new List<CurveDocument>()).Concat(
                Split(source.Animation)));
        }
        return parameter;
    }

    /// <summary>
    /// A key counts as plain only when it carries just a float value, so it can sit in one column
    /// of a grouped key.
    /// </summary>
    private static bool Plain(KeyDocument key) =>
        key.Value != null && key.Delta == null && key.C1 == null && key.C2 == null && key.C3 == null &&
        key.Int == null && key.Bool == null && key.Texture == null;

    /// Every header field the group stands for.  Offset never takes part: that
    /// is where the tracks sit apart, which is the point of the form.
    private static bool SameMeta(CurveDocument left, CurveDocument right) =>
        left.Type == right.Type && left.KeyType == right.KeyType && left.FrameType == right.FrameType &&
        left.PreWrap == right.PreWrap && left.PostWrap == right.PostWrap &&
        left.Start == right.Start && left.End == right.End &&
        left.Scale == right.Scale && left.Bias == right.Bias && left.Delta == right.Delta &&
        left.Compressed == right.Compressed && left.OtherFlags == right.OtherFlags &&
        left.HeaderWord == right.HeaderWord;

    /// <summary>
    /// Folds curves into one group when <see cref="Split"/> gives back exactly the same curves, and
    /// returns null otherwise: every curve must share the first one's header, have plain keys at
    /// the same frames, no other key form, and slopes on all curves or none at each key.
    /// </summary>
    private static CurveGroupDocument? Group(List<CurveDocument> curves)
    {
        var first = curves[0];
        if (first.Keys == null || curves.Any(curve =>
                !SameMeta(first, curve) || curve.Keys == null || curve.Keys.Count != first.Keys.Count ||
                curve.Frames != null || curve.Values != null || curve.IntValues != null ||
                curve.BoolValues != null || curve.Data != null))
        {
            return null;
        }

        var keys = new List<GroupKeyDocument>(first.Keys.Count);
        for (var index = 0; index < first.Keys.Count; index++)
        {
            var column = curves.Select(curve => curve.Keys![index]).ToList();
            // Split gives every curve the group's frame and either all slopes or none, so a key
            // that differs in either cannot be rebuilt.
            var sloped = column[0].Slope != null;
            if (column.Any(key => !Plain(key) || key.Frame != column[0].Frame || (key.Slope != null) != sloped))
            {
                return null;
            }
            keys.Add(new GroupKeyDocument
            {
                Frame = column[0].Frame,
                Value = column.Select(key => key.Value!.Value).ToArray(),
                Slope = sloped ? column.Select(key => key.Slope!.Value).ToArray() : null
            });
        }

        return new CurveGroupDocument
        {
            Type = first.Type,
            KeyType = first.KeyType,
            FrameType = first.FrameType,
            PreWrap = first.PreWrap,
            PostWrap = first.PostWrap,
            Start = first.Start,
            End = first.End,
            Scale = first.Scale,
            Bias = first.Bias,
            Delta = first.Delta,
            Compressed = first.Compressed,
            OtherFlags = first.OtherFlags,
            HeaderWord = first.HeaderWord,
            // Split writes an offset of 0 back as null, the form a missing offset is read in.
            Offsets = curves.Select(curve => curve.Offset ?? 0).ToArray(),
            Keys = keys
        };
    }

    /// <summary>
    /// Each offset becomes one curve with the shared header. Column n of every key's values and
    /// slopes goes to curve n.
    /// </summary>
    private static IEnumerable<CurveDocument> Split(CurveGroupDocument group)
    {
        for (var column = 0; column < group.Offsets.Length; column++)
        {
            // The loop variable is copied so each lazily built key list reads its own column.
            var at = column;
            yield return new CurveDocument
            {
                Offset = group.Offsets[column] == 0 ? null : group.Offsets[column],
                Type = group.Type,
                KeyType = group.KeyType,
                FrameType = group.FrameType,
                PreWrap = group.PreWrap,
                PostWrap = group.PostWrap,
                Start = group.Start,
                End = group.End,
                Scale = group.Scale,
                Bias = group.Bias,
                Delta = group.Delta,
                Compressed = group.Compressed,
                OtherFlags = group.OtherFlags,
                HeaderWord = group.HeaderWord,
                Keys = group.Keys.Select((key, index) => new KeyDocument
                {
                    Frame = key.Frame,
                    Value = Column(key.Value, at, index, "values", group.Offsets.Length),
                    Slope = key.Slope == null ? null : Column(key.Slope, at, index, "slopes", group.Offsets.Length)
                }).ToList()
            };
        }
    }

    private static float Column(float[] values, int column, int key, string what, int expected)
    {
        // A key shorter than the offset list cannot fill every curve, so the group is rejected
        // rather than padded.
        if (column >= values.Length)
        {
            throw new BfresFormatException($"Key {key} has {values.Length} {what} but there are {expected} offsets");
        }
        return values[column];
    }

    /// `#RRGGBB` gets an opaque alpha, `#RRGGBBAA` keeps its own.  Each channel
    /// is its byte / 255.
    private static float[] ParseColor(string text)
    {
        // The leading '#' is optional, since only '#' characters are trimmed.
        var digits = text.TrimStart('#');
        if ((digits.Length != 6 && digits.Length != 8) || !digits.All(Uri.IsHexDigit))
        {
            throw new BfresFormatException($"Color \"{text}\" is not #RRGGBB or #RRGGBBAA");
        }
        var channels = Enumerable.Range(0, digits.Length / 2)
            .Select(index => Convert.ToInt32(digits.Substring(index * 2, 2), 16) / 255f).ToArray();
        if (channels.Length == 4)
        {
            return channels;
        }
        // Six digits give three channels, so alpha 1 is appended. `#FF0000` becomes [1, 0, 0, 1].
        return [.. channels, 1f];
    }
}
