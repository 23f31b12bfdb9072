using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BfresSharp.Errors;
using BfresSharp.Model;
using BfresSharp.Model.Animation;

namespace BfresSharp.Text;

/// <summary>
/// Maps <see cref="MaterialAnim"/> and <see cref="UserData"/> to and from their raw documents.
/// </summary>
internal static class RawAnimMapper
{
    /// <summary>
    /// Curve flag layout: bits 0-1 frame type, bits 2-3 key type, bits 4-6 curve type, and two
    /// 2-bit wrap fields at bits 8-9 and 12-13.
    /// </summary>
    private const ushort FrameTypeMask = 0x3;
    private const ushort KeyTypeMask = 3 << 2;
    private const ushort CurveTypeMask = 7 << 4;
    private const ushort WrapMask = (3 << 8) | (3 << 12);
    /// <summary>
    /// Bits outside this mask are written as ExtraFlags, so each flag bit appears in the document
    /// only once, either as a named field or among the extra bits.
    /// </summary>
    private const ushort NamedMask = FrameTypeMask | KeyTypeMask | CurveTypeMask | WrapMask | AnimCurve.CompressedFlag;

    /// <summary>The document for an animation.</summary>
    public static RawAnimDocument ToDocument(MaterialAnim anim) => new()
    {
        Name = anim.Name,
        Path = anim.Path,
        Flags = anim.Flags,
        Pad = anim.Pad,
        FrameCount = anim.FrameCount,
        BakedSize = anim.BakedSize,
        BindIndices = anim.BindIndices,
        TextureNames = anim.TextureNames,
        TextureBinds = anim.TextureBinds,
        Items = [.. anim.Items.Select(ToDocument)],
        UserData = anim.UserData.Count == 0
            ? null
            : [.. anim.UserData.Select(entry => ToUserDocument(entry.Key, entry.Value))],
    };

    /// <summary>The animation for a document; <paramref name="original"/> decides how unchanged constants are restored.</summary>
    public static MaterialAnim FromDocument(RawAnimDocument document, MaterialAnim? original = null)
    {
        // Items pair with the original's items by index; ElementAtOrDefault yields null when there
        // is no original or it has fewer items, so an added item restores its constants from the
        // document alone.
        var anim = new MaterialAnim
        {
            Name = document.Name,
            Path = document.Path,
            Flags = document.Flags,
            Pad = document.Pad,
            FrameCount = document.FrameCount,
            BakedSize = document.BakedSize,
            BindIndices = document.BindIndices,
            TextureNames = document.TextureNames,
            TextureBinds = document.TextureBinds,
            Items = [.. document.Items.Select((item, index) => FromDocument(item, original?.Items.ElementAtOrDefault(index)))],
        };

        // A null user data list gives an animation with no user data; entries are added in
        // document order under each entry's Name.
        foreach (var entry in document.UserData ?? [])
        {
            anim.UserData.Add(entry.Name, FromUserDocument(entry));
        }

        return anim;
    }

    /// <summary>
    /// A zero NameHash and an empty BaseDataList are written as null; FromDocument maps them back
    /// with ?? 0 and ?? [].
    /// </summary>
    private static RawItemDocument ToDocument(MaterialAnimItem item) => new()
    {
        Name = item.Name,
        NameHash = item.NameHash != 0 ? item.NameHash : null,
        ShaderParamCurveIndex = item.ShaderParamCurveIndex,
        TexturePatternCurveIndex = item.TexturePatternCurveIndex,
        VisualConstantIndex = item.VisualConstantIndex,
        VisualCurveIndex = item.VisualCurveIndex,
        BeginVisualConstantIndex = item.BeginVisualConstantIndex,
        InfoIndex = item.InfoIndex,
        BaseDataList = item.BaseDataList.Length == 0 ? null : item.BaseDataList,
        ParamAnimInfos = [.. item.ParamAnimInfos.Select(info => new RawParamDocument
        {
            Name = info.Name,
            NameHash = info.NameHash != 0 ? info.NameHash : null,
            BeginCurve = info.BeginCurve,
            FloatCurveCount = info.FloatCurveCount,
            IntCurveCount = info.IntCurveCount,
            BeginConstant = info.BeginConstant,
            ConstantCount = info.ConstantCount,
            SubBindIndex = info.SubBindIndex,
        })],
        PatternAnimInfos = [.. item.PatternAnimInfos.Select(info => new RawPatternDocument
        {
            Name = info.Name,
            NameHash = info.NameHash != 0 ? info.NameHash : null,
            CurveIndex = info.CurveIndex,
            BeginConstant = info.BeginConstant,
            SubBindIndex = info.SubBindIndex,
        })],
        Curves = [.. item.Curves.Select(ToDocument)],
        Constants = [.. item.Constants.Select(constant => new RawConstantDocument
        {
            Offset = constant.AnimDataOffset,
            Float = constant.AsSingle,
            Value = constant.Value,
        })],
    };

    /// <summary>
    /// Only the constants use the original item; curves and info lists are rebuilt from the
    /// document alone.
    /// </summary>
    private static MaterialAnimItem FromDocument(RawItemDocument document, MaterialAnimItem? original) => new()
    {
        Name = document.Name,
        NameHash = document.NameHash ?? 0,
        ShaderParamCurveIndex = document.ShaderParamCurveIndex,
        TexturePatternCurveIndex = document.TexturePatternCurveIndex,
        VisualConstantIndex = document.VisualConstantIndex,
        VisualCurveIndex = document.VisualCurveIndex,
        BeginVisualConstantIndex = document.BeginVisualConstantIndex,
        InfoIndex = document.InfoIndex,
        BaseDataList = document.BaseDataList ?? [],
        ParamAnimInfos = [.. document.ParamAnimInfos.Select(info => new ParamAnimInfo
        {
            Name = info.Name,
            NameHash = info.NameHash ?? 0,
            BeginCurve = info.BeginCurve,
            FloatCurveCount = info.FloatCurveCount,
            IntCurveCount = info.IntCurveCount,
            BeginConstant = info.BeginConstant,
            ConstantCount = info.ConstantCount,
            SubBindIndex = info.SubBindIndex,
        })],
        PatternAnimInfos = [.. document.PatternAnimInfos.Select(info => new PatternAnimInfo
        {
            Name = info.Name,
            NameHash = info.NameHash ?? 0,
            CurveIndex = info.CurveIndex,
            BeginConstant = info.BeginConstant,
            SubBindIndex = info.SubBindIndex,
        })],
        Curves = [.. document.Curves.Select(FromDocument)],
        Constants = [.. document.Constants.Select((constant, index) => ToConstant(constant, original?.Constants.ElementAtOrDefault(index)))],
    };

    // When the raw value is unchanged from the original, the float field wins, so an edit to it takes
    // effect. Otherwise `value` is used, falling back to the float's bits.
    private static AnimConstant ToConstant(RawConstantDocument document, AnimConstant? original)
    {
        // The float's IEEE bit pattern, so a Float of 1.0 gives 0x3F800000.
        var fromValue = document.Float is float f ? BitConverter.SingleToUInt32Bits(f) : (uint?)null;
        // Value is preferred, then the float's bits, then 0 when both are absent.
        var value = document.Value ?? fromValue ?? 0;

        // Value equal to the original's means the raw field was left alone, so a present Float
        // wins: original 0x3F800000 with Float edited to 2.0 stores 0x40000000.
        if (original is { } o && document.Value == o.Value && fromValue is { } keep)
        {
            value = keep;
        }

        return new AnimConstant(document.Offset, value);
    }

    // A compressed curve whose keys come from its compressed data stores that data as hex instead of
    // its keys.
    private static RawCurveDocument ToDocument(AnimCurve curve)
    {
        // When the keys are derived from the compressed data, the key arrays are left out and the
        // compressed bytes are written as hex, so the document holds one copy of the keys.
        var computed = curve.IsCompressed && CurveData.UsesCompressedData(curve);

        return new RawCurveDocument
        {
            FrameType = curve.FrameType.ToString(),
            KeyType = curve.KeyType.ToString(),
            CurveType = curve.CurveType.ToString(),
            PreWrap = curve.PreWrap.ToString(),
            PostWrap = curve.PostWrap.ToString(),
            Compressed = curve.IsCompressed,
            ExtraFlags = (ushort)(curve.Flags & ~NamedMask),
            AnimDataOffset = curve.AnimDataOffset,
            StartFrame = curve.StartFrame,
            EndFrame = curve.EndFrame,
            Scale = curve.Scale,
            Offset = curve.Offset,
            Delta = curve.Delta,
            CompressedHeaderWord = curve.CompressedHeaderWord is 0 ? null : curve.CompressedHeaderWord,
            Frames = curve.Frames,
            Keys = computed || curve.Keys.Length == 0 ? null : curve.Keys,
            IntKeys = computed || curve.IntKeys.Length == 0 ? null : curve.IntKeys,
            BoolKeys = computed || curve.BoolKeys.Length == 0 ? null : curve.BoolKeys,
            CompressedKeyData = computed ? Convert.ToHexString(curve.CompressedKeyData) : null,
        };
    }

    private static AnimCurve FromDocument(RawCurveDocument document)
    {
        // Flags starts from the extra bits; the enum fields are parsed with their field names so
        // an error says which one was wrong.
        var curve = new AnimCurve
        {
            Flags = document.ExtraFlags,
            FrameType = ParseEnum<AnimCurveFrameType>(document.FrameType, nameof(RawCurveDocument.FrameType)),
            KeyType = ParseEnum<AnimCurveKeyType>(document.KeyType, nameof(RawCurveDocument.KeyType)),
            CurveType = ParseEnum<AnimCurveType>(document.CurveType, nameof(RawCurveDocument.CurveType)),
            PreWrap = ParseWrap(document.PreWrap, nameof(RawCurveDocument.PreWrap)),
            PostWrap = ParseWrap(document.PostWrap, nameof(RawCurveDocument.PostWrap)),
            AnimDataOffset = document.AnimDataOffset,
            StartFrame = document.StartFrame,
            EndFrame = document.EndFrame,
            Scale = document.Scale,
            Offset = document.Offset,
            Delta = document.Delta,
            CompressedHeaderWord = document.CompressedHeaderWord ?? 0,
            Frames = document.Frames,
            Keys = document.Keys ?? [],
            IntKeys = document.IntKeys ?? [],
            BoolKeys = document.BoolKeys ?? [],
        };

        // The compressed bit is set or cleared from Compressed, overriding any copy of it carried
        // in ExtraFlags.
        curve.Flags = (ushort)((curve.Flags & ~AnimCurve.CompressedFlag) | (document.Compressed ? AnimCurve.CompressedFlag : 0));

        // Hex is present only for curves whose keys came from compressed data; otherwise
        // CompressedKeyData keeps its default.
        if (document.CompressedKeyData is { } hex)
        {
            curve.CompressedKeyData = ParseHex(hex, nameof(RawCurveDocument.CompressedKeyData));
        }

        return curve;
    }

    /// <summary>The raw document for a user data entry.</summary>
    internal static UserDataDocument ToUserDocument(string name, UserData entry) => new()
    {
        Name = name,
        Type = entry.Type.ToString(),
        Values = [.. entry.Value.Cast<object>().Select(value => Convert.ToString(value, CultureInfo.InvariantCulture) ?? "")],
        Reserved = entry.Reserved.All(b => b == 0) ? null : Convert.ToHexString(entry.Reserved),
    };

    /// <summary>The user data entry for a raw document.</summary>
    internal static UserData FromUserDocument(UserDataDocument document)
    {
        var entry = new UserData { Name = document.Name };
        // Values are parsed with the invariant culture, matching the invariant formatting in
        // ToUserDocument, so a float such as 1.5 reads back the same on any machine culture.
        IEnumerable<string> values = document.Values;

        // An unknown type name throws here, before any value is parsed.
        switch (ParseEnum<UserDataType>(document.Type, nameof(UserDataDocument.Type)))
        {
            case UserDataType.Int32: entry.SetInts(values.Select(value => Parse<int>(value, int.Parse)).ToArray()); break;
            case UserDataType.Single: entry.SetFloats(values.Select(value => Parse<float>(value, float.Parse)).ToArray()); break;
            // Strings are stored as given; the boolean picks narrow strings here and wide strings
            // in the next case.
            case UserDataType.String: entry.SetStrings(values.ToArray(), false); break;
            case UserDataType.WString: entry.SetStrings(values.ToArray(), true); break;
            // Byte entries hold signed bytes, so "-1" is accepted and "200" throws as out of
            // range.
            case UserDataType.Byte: entry.SetBytes(values.Select(value => Parse<sbyte>(value, sbyte.Parse)).ToArray()); break;
        }

        // A null Reserved means the bytes were all zero when written, so the entry keeps its
        // default reserved bytes.
        if (document.Reserved is { } hex)
        {
            entry.Reserved = ParseHex(hex, nameof(UserDataDocument.Reserved));
        }

        return entry;
    }

    /// <summary>
    /// Turns the parser's exceptions into BfresFormatException: "abc" for an int reports not a
    /// valid number, "3000000000" reports out of range.
    /// </summary>
    private static T Parse<T>(string text, Func<string, IFormatProvider, T> parse)
    {
        try
        {
            return parse(text, CultureInfo.InvariantCulture);
        }
        catch (FormatException) { throw new BfresFormatException($"\"{text}\" is not a valid number"); }
        catch (OverflowException) { throw new BfresFormatException($"\"{text}\" is out of range"); }
    }

    // Accepts a wrap mode by its number 0 to 3 or by its name.
    private static WrapMode ParseWrap(string text, string field) =>
        int.TryParse(text, out var value) && value is >= 0 and <= 3 ? (WrapMode)value : ParseEnum<WrapMode>(text, field);

    /// <summary>
    /// Parsing is case-sensitive, and IsDefined rejects a numeric string such as "9" that TryParse
    /// accepts but that names no member; the error lists every valid name.
    /// </summary>
    private static T ParseEnum<T>(string text, string field) where T : struct, Enum =>
        Enum.TryParse(text, ignoreCase: false, out T value) && Enum.IsDefined(value)
            ? value
            : throw new BfresFormatException($"{field} \"{text}\" is not one of: {string.Join(", ", Enum.GetNames<T>())}");

    /// <summary>
    /// Convert.FromHexString needs an even number of hex digits; any other text is reported under
    /// the given field name.
    /// </summary>
    private static byte[] ParseHex(string text, string field)
    {
        try
        {
            return Convert.FromHexString(text);
        }
        catch (FormatException) { throw new BfresFormatException($"{field} is not a hex string"); }
    }
}
