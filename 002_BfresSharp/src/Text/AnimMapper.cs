using System.Buffers.Binary;
using System.Globalization;
using BfresSharp.Errors;
using BfresSharp.Model.Animation;

namespace BfresSharp.Text;

/// <summary>Lowers the two animation containers into documents, read off the format's own indices.</summary>
internal static class AnimMapper
{
    private const ushort None = 0xFFFF;
    /// <summary>
    /// These curve flag bits are dropped from OtherFlags on the way out and masked off again on the
    /// way in, so OtherFlags holds only the remaining bits.
    /// </summary>
    private const ushort NamedMask = 0x737F;

    /// <summary>
    /// Fields equal to their default become null. TextureBinds is dropped only when it has one
    /// entry per texture and every entry is -1, which is exactly the list FromDocument rebuilds
    /// when it is absent.
    /// </summary>
    public static AnimDocument ToDocument(MaterialAnim anim, NameTable names)
    {
        // This list is shared with every item, so pattern curves and pattern constants can show
        // texture names instead of indices.
        var textures = anim.TextureNames;
        var document = new AnimDocument
        {
            Name = anim.Name,
            Path = anim.Path,
            Frames = anim.FrameCount,
            Loop = anim.Loop,
            Baked = anim.Baked,
            OtherFlags = (ushort)(anim.Flags & ~5) is var other && other != 0 ? other : null,
            Pad = anim.Pad == 0 ? null : anim.Pad,
            BakedSize = anim.BakedSize == 0 ? null : anim.BakedSize,
            BindIndices = anim.BindIndices,
            Textures = textures,
            TextureBinds = anim.TextureBinds.Length == textures.Count && anim.TextureBinds.All(bind => bind == -1)
                ? null : anim.TextureBinds,
            UserData = anim.UserData.Count == 0 ? null
                : anim.UserData.Select(entry => RawAnimMapper.ToUserDocument(entry.Key, entry.Value)).ToList(),
        };

        // The slice of the flat curve and constant tables each group starts at.
        var curveStart = 0;
        // This is the running start of each material in the flat constant table; it is the
        // constant counterpart of curveStart.
        var constantStart = 0;
        // Each item gets the totals of all earlier items: with items of 3 and 2 curves, the second
        // item gets a curveStart of 3. Derive adds these totals to item-relative positions.
        foreach (var item in anim.Items)
        {
            document.Materials.Add(ToDocument(item, textures, curveStart, constantStart, names));
            // The totals come from the item's whole tables, visibility included, not from what its
            // infos referenced.
            curveStart += item.Curves.Count;
            constantStart += item.Constants.Count;
        }
        // Bits 0 and 2 of the flags are excluded from OtherFlags because Loop and Baked carry
        // them; FromDocument puts them back from those fields.
        return document;
    }

    /// <summary>
    /// Flags are rebuilt from Baked (value 1) and Loop (value 4) over the remaining OtherFlags. An
    /// omitted TextureBinds becomes one -1 per texture.
    /// </summary>
    public static MaterialAnim FromDocument(AnimDocument document, NameTable names)
    {
        var anim = new MaterialAnim
        {
            Name = document.Name,
            Path = document.Path,
            FrameCount = document.Frames,
            Flags = (ushort)((document.OtherFlags ?? 0) & ~5 | (document.Baked ? 1 : 0) | (document.Loop ? 4 : 0)),
            Pad = document.Pad ?? 0,
            BakedSize = document.BakedSize ?? 0,
            BindIndices = document.BindIndices,
            TextureNames = document.Textures,
            TextureBinds = document.TextureBinds ?? [.. document.Textures.Select(_ => -1L)],
        };

        var curveStart = 0;
        var constantStart = 0;
        foreach (var materialDocument in document.Materials)
        {
            var item = FromDocument(materialDocument, document.Textures, curveStart, constantStart, names);
            anim.Items.Add(item);
            curveStart += item.Curves.Count;
            constantStart += item.Constants.Count;
        }

        // An absent user data list adds nothing; entries are added in document order.
        foreach (var entry in document.UserData ?? [])
            anim.UserData.Add(entry.Name, RawAnimMapper.FromUserDocument(entry), null);
        return anim;
    }

    /// <summary>
    /// Splits the item's flat curve and constant lists into params, patterns and visibility, and
    /// stores each begin index only when it differs from where a back-to-back layout would put it.
    /// curveStart and constantStart are the totals of earlier items and are used only to derive the
    /// five indices.
    /// </summary>
    private static MaterialDocument ToDocument(MaterialAnimItem item, List<string> textures, int curveStart,
        int constantStart, NameTable names)
    {
        // Take sets a flag for each entry that an info references; every entry whose flag stays
        // false ends up under visibility.
        var claimedCurves = new bool[item.Curves.Count];
        var claimedConstants = new bool[item.Constants.Count];
        // The cursors track where the next entry would begin if the infos laid out their data back
        // to back. They grow by the declared counts, even when Take found fewer entries.
        var curveCursor = 0;
        var constantCursor = 0;
        var document = new MaterialDocument
        {
            Material = names.Show(item.Name, item.NameHash),
        };

        // The info list classifies itself: each entry declares how many curves and constants it owns, and a
        // constant either stands for an info entry or for a pattern-ordered constant; the leftovers, which none
        // of those references claim, are the visibility data.
        var parameters = new List<ParamDocument>();
        foreach (var info in item.ParamAnimInfos)
        {
            // Float curves come first in the slice, then int curves. With 2 float curves and 1 int
            // curve starting at 5, curves 5 and 6 become Curves and curve 7 becomes IntCurves.
            var curveCount = info.FloatCurveCount + info.IntCurveCount;
            var parameter = new ParamDocument
            {
                Name = names.Show(info.Name, info.NameHash),
                SubBind = info.SubBindIndex == None ? null : info.SubBindIndex,
                BeginCurve = info.BeginCurve == curveCursor ? null : info.BeginCurve,
                BeginConstant = info.BeginConstant == constantCursor ? null : info.BeginConstant,
            };
            // Take is bounds-guarded, so a begin index past the table yields fewer curves than
            // curveCount and never throws.
            var curves = Take(item.Curves, claimedCurves, info.BeginCurve, curveCount)
                .Select(curve => ToDocument(curve, null)).ToList();
            parameter.Curves = curves.Take(info.FloatCurveCount).ToList() is { Count: > 0 } floatCurves ? floatCurves : null;
            parameter.IntCurves = curves.Skip(info.FloatCurveCount).ToList() is { Count: > 0 } intCurves ? intCurves : null;
            var constants = Take(item.Constants, claimedConstants, info.BeginConstant, info.ConstantCount)
                .Select(constant => ToDocument(constant, null)).ToList();
            parameter.Constants = constants.Count == 0 ? null : constants;
            ParamShortForm.Compact(parameter);
            curveCursor += curveCount;
            constantCursor += info.ConstantCount;
            parameters.Add(parameter);
        }
        // Pattern curves are expected right after the params' curves; this item-relative position
        // is the texture pattern start passed to Derive.
        var patternCurveStart = curveCursor;

        var patterns = new List<PatternDocument>();
        foreach (var info in item.PatternAnimInfos)
        {
            var pattern = new PatternDocument
            {
                Name = names.Show(info.Name, info.NameHash),
                SubBind = info.SubBindIndex == -1 ? null : info.SubBindIndex,
            };
            // A non-negative CurveIndex makes the pattern curve-driven. Its curve is read with the
            // texture list, so integer keys can show names. Its constant index is kept only when
            // set, because FromDocument defaults it to None when a curve is present.
            if (info.CurveIndex >= 0)
            {
                pattern.Curve = Take(item.Curves, claimedCurves, info.CurveIndex, 1)
                    .Select(curve => ToDocument(curve, textures)).FirstOrDefault();
                pattern.CurveIndex = info.CurveIndex == curveCursor ? null : info.CurveIndex;
                pattern.BeginConstant = info.BeginConstant == None ? null : info.BeginConstant;
                // The cursor moves one slot for each curve pattern, so curve patterns that sit in
                // order write no CurveIndex.
                curveCursor++;
            }
            else
            {
                // Without a curve, a set BeginConstant names one constant, again read against the
                // texture list. A BeginConstant of None leaves both Constant and BeginConstant
                // null, which FromDocument reads back as None.
                if (info.BeginConstant != None)
                {
                    pattern.Constant = Take(item.Constants, claimedConstants, info.BeginConstant, 1)
                        .Select(constant => ToDocument(constant, textures)).FirstOrDefault();
                    pattern.BeginConstant = info.BeginConstant == constantCursor ? null : info.BeginConstant;
                    constantCursor++;
                }
                // Any CurveIndex other than -1 is kept as written, so it comes back unchanged.
                pattern.CurveIndex = info.CurveIndex == -1 ? null : info.CurveIndex;
            }
            // A pattern that is only a texture constant at offset zero, in its expected slot,
            // shrinks to a Texture name; FromDocument expands it back into a Constant holding that
            // texture.
            if (pattern is { Curve: null, Constant: { Texture: { } texture, Offset: null }, BeginConstant: null, CurveIndex: null })
                (pattern.Texture, pattern.Constant) = (texture, null);
            patterns.Add(pattern);
        }
        document.Params = parameters.Count == 0 ? null : parameters;
        document.Patterns = patterns.Count == 0 ? null : patterns;

        // The unclaimed leftovers are the visibility curves and constants.
        var visibilityCurves = item.Curves.Where((_, index) => !claimedCurves[index])
            .Select(curve => ToDocument(curve, null)).ToList();
        var visibilityConstants = item.Constants.Where((_, index) => !claimedConstants[index])
            .Select(constant => ToDocument(constant, null)).ToList();
        if (visibilityCurves.Count + visibilityConstants.Count > 0)
            document.Visibility = new VisibilityDocument
            {
                Curves = visibilityCurves.Count == 0 ? null : visibilityCurves,
                Constants = visibilityConstants.Count == 0 ? null : visibilityConstants,
            };

        // The five indices are written out only when they differ from what this item's own layout derives.
        var observed = new IndicesDocument
        {
            ShaderParamCurve = item.ShaderParamCurveIndex,
            TexturePatternCurve = item.TexturePatternCurveIndex,
            VisualConstant = item.VisualConstantIndex,
            VisualCurve = item.VisualCurveIndex,
            BeginVisualConstant = item.BeginVisualConstantIndex,
        };
        // Derive gets item-relative positions. For example, curveStart 10 with 3 param curves and
        // 2 pattern curves derives ShaderParamCurve 10, TexturePatternCurve 13 and VisualCurve 15,
        // and a group with no entries gets None.
        var derived = Derive(item.ParamAnimInfos.Count, item.PatternAnimInfos.Count,
            patternCurveStart, curveCursor, curveStart, constantStart + constantCursor,
            visibilityCurves.Count, visibilityConstants.Count);
        // When all five match, Indices is omitted and FromDocument derives the same values from
        // the rebuilt layout.
        if (!SameIndices(observed, derived))
            document.Indices = observed;
        document.InfoIndex = item.InfoIndex == 0 ? null : item.InfoIndex;
        document.BaseData = item.BaseDataList.Length == 0 ? null : item.BaseDataList;
        return document;
    }

    private static MaterialAnimItem FromDocument(MaterialDocument document, List<string> textures,
        int curveStart, int constantStart, NameTable names)
    {
        var item = new MaterialAnimItem
        {
            Name = names.Store(document.Material), NameHash = names.HashOf(document.Material),
            InfoIndex = document.InfoIndex ?? 0,
            BaseDataList = document.BaseData ?? [],
        };
        foreach (var written in document.Params ?? [])
        {
            // The compact form is expanded first, so the code below sees the full curve and
            // constant lists.
            var parameter = ParamShortForm.Expand(written);
            var floatCurves = parameter.Curves ?? [];
            var intCurves = parameter.IntCurves ?? [];
            var constants = parameter.Constants ?? [];
            item.ParamAnimInfos.Add(new ParamAnimInfo
            {
                Name = names.Store(parameter.Name), NameHash = names.HashOf(parameter.Name),
                // Absent, the begin indices follow on from what is already laid out.
                BeginCurve = parameter.BeginCurve ?? (ushort)item.Curves.Count,
                FloatCurveCount = (ushort)floatCurves.Count,
                IntCurveCount = (ushort)intCurves.Count,
                BeginConstant = parameter.BeginConstant ?? (ushort)item.Constants.Count,
                ConstantCount = (ushort)constants.Count,
                SubBindIndex = parameter.SubBind ?? None,
            });
            // Float curves go before int curves, which is the split that FloatCurveCount and
            // IntCurveCount describe.
            item.Curves.AddRange(floatCurves.Concat(intCurves).Select(curve => FromDocument(curve, null)));
            item.Constants.AddRange(constants.Select(constant => FromDocument(constant, null)));
        }

        var patternCurveStart = item.Curves.Count;
        foreach (var written in document.Patterns ?? [])
        {
            var pattern = written.Texture is not null
                ? new PatternDocument { Name = written.Name, SubBind = written.SubBind,
                    Constant = new ConstantDocument { Texture = written.Texture } }
                : written;
            item.PatternAnimInfos.Add(new PatternAnimInfo
            {
                Name = names.Store(pattern.Name), NameHash = names.HashOf(pattern.Name),
                CurveIndex = pattern.CurveIndex ?? (pattern.Curve is null ? (short)-1 : (short)item.Curves.Count),
                BeginConstant = pattern.BeginConstant ?? (pattern.Constant is null || pattern.Curve is not null
                    ? None : (ushort)item.Constants.Count),
                SubBindIndex = pattern.SubBind ?? -1,
            });
            // Entries are appended after the info is built, so the defaults above point at these
            // very entries.
            if (pattern.Curve is not null) item.Curves.Add(FromDocument(pattern.Curve, textures));
            if (pattern.Constant is not null) item.Constants.Add(FromDocument(pattern.Constant, textures));
        }

        // Visibility curves start after all pattern curves; this is the patternEnd that Derive
        // adds to curveStart.
        var visibilityCurveStart = item.Curves.Count;
        item.Curves.AddRange((document.Visibility?.Curves ?? []).Select(curve => FromDocument(curve, null)));
        item.Constants.AddRange((document.Visibility?.Constants ?? []).Select(constant => FromDocument(constant, null)));

        // An explicit Indices block wins. Otherwise visibility constants start after everything
        // laid out before them: constantStart 4 with 6 constants, 2 of them visibility, gives
        // VisualConstant 8.
        var indices = document.Indices ?? Derive(item.ParamAnimInfos.Count, item.PatternAnimInfos.Count,
            patternCurveStart, visibilityCurveStart, curveStart,
            constantStart + item.Constants.Count - (document.Visibility?.Constants?.Count ?? 0),
            document.Visibility?.Curves?.Count ?? 0, document.Visibility?.Constants?.Count ?? 0);
        item.ShaderParamCurveIndex = indices.ShaderParamCurve;
        item.TexturePatternCurveIndex = indices.TexturePatternCurve;
        item.VisualConstantIndex = indices.VisualConstant;
        item.VisualCurveIndex = indices.VisualCurve;
        item.BeginVisualConstantIndex = indices.BeginVisualConstant;
        return item;
    }

    /// <summary>The five entries a curve list puts on the file, read off the groups that own them.</summary>
    private static IndicesDocument Derive(int parameters, int patterns, int patternStart, int patternEnd,
        int curveStart, int visualConstantStart, int visualCurves, int visualConstants) =>
        new()
        {
            ShaderParamCurve = parameters > 0 ? Saturate(curveStart) : None,
            TexturePatternCurve = patterns > 0 ? Saturate(curveStart + patternStart) : None,
            VisualConstant = visualConstants > 0 ? Saturate(visualConstantStart) : None,
            VisualCurve = visualCurves > 0 ? Saturate(curveStart + patternEnd) : None,
            BeginVisualConstant = visualConstants > 0 ? (ushort)0 : None,
        };

    /// <summary>Saturates at the file's 16-bit cursor width.</summary>
    private static ushort Saturate(int value) => (ushort)Math.Clamp(value, 0, ushort.MaxValue);

    private static bool SameIndices(IndicesDocument left, IndicesDocument right) =>
        left.ShaderParamCurve == right.ShaderParamCurve && left.TexturePatternCurve == right.TexturePatternCurve
        && left.VisualConstant == right.VisualConstant && left.VisualCurve == right.VisualCurve
        && left.BeginVisualConstant == right.BeginVisualConstant;

    /// <summary>The entries [begin, begin+count), claimed so the leftovers can be sorted out whole.</summary>
    private static IEnumerable<T> Take<T>(List<T> list, bool[] claimed, int begin, int count)
    {
        // Claims happen only as the caller enumerates, so callers materialize with ToList or
        // FirstOrDefault before the leftovers are collected. An entry referenced twice is claimed
        // twice without error and shows up under both owners.
        for (var index = begin; index < begin + count && index < list.Count && index >= 0; index++)
        {
            claimed[index] = true;
            yield return list[index];
        }
    }

    /// <summary>The values carry no type tag; a texture is matched against its own subtable by the index.</summary>
    private static ConstantDocument ToDocument(AnimConstant constant, List<string>? textures)
    {
        // With a texture list, a word that indexes it becomes a texture name and any other word
        // stays raw, never a float. Without a list, a word that passes IsPlainFloat becomes a
        // Value and the rest stay raw.
        var document = new ConstantDocument
        {
            Offset = constant.AnimDataOffset == 0 ? null : constant.AnimDataOffset,
        };
        // For example, with three textures, word 2 gives the third name and word 7 gives Raw 7.
        if (textures is not null && constant.AsInt32 >= 0 && constant.AsInt32 < textures.Count)
            document.Texture = textures[constant.AsInt32];
        else if (textures is null && IsPlainFloat(constant.Value))
            document.Value = constant.AsSingle;
        else
            document.Raw = constant.AsInt32;
        return document;
    }

    private static AnimConstant FromDocument(ConstantDocument document, List<string>? textures)
    {
        // When a document sets more than one field, Texture wins over Value and Value wins over
        // Raw. A float Value is stored by its bit pattern.
        var word = document switch
        {
            { Texture: { } texture } => (uint)TextureIndex(texture, textures),
            { Value: { } value } => BitConverter.SingleToUInt32Bits(value),
            { Raw: { } raw } => (uint)raw,
            _ => throw new BfresFormatException("A constant needs a value"),
        };
        return new AnimConstant(document.Offset ?? 0, word);
    }

    /// <summary>The type tag is not in the word; a value shaped like a number reads back as one, which a
    /// texture index (a small positive integer) or a bool never is. Exact: the bits survive the round trip.</summary>
    private static bool IsPlainFloat(uint word)
    {
        // Zero counts as the float 0. Other words qualify only as finite floats with a magnitude
        // from 1e-6 to 1e9: the word 1, read as a float of about 1.4e-45, stays raw, while the
        // bits of 1.0f give the value 1.
        if (word == 0) return true;
        var value = BitConverter.UInt32BitsToSingle(word);
        var magnitude = Math.Abs(value);
        return float.IsFinite(value) && magnitude >= 1e-6f && magnitude <= 1e9f;
    }

    /// <summary>
    /// A null texture list fails the pattern match just as a missing name does, so a texture in a
    /// param constant or curve is rejected with an empty list shown.
    /// </summary>
    private static int TextureIndex(string name, List<string>? textures) =>
        textures?.IndexOf(name) is >= 0 and var index ? index
        : throw new BfresFormatException($"Texture \"{name}\" is not one of: {string.Join(", ", textures ?? [])}");

    /// <summary>A curve as a document: its header fields, and its keys when they decode, else its raw data.</summary>
    private static CurveDocument ToDocument(AnimCurve curve, List<string>? textures)
    {
        // An absent KeyType or FrameType is read back as Single, and an absent wrap as Clamp.
        var document = new CurveDocument
        {
            Offset = curve.AnimDataOffset == 0 ? null : curve.AnimDataOffset,
            Type = curve.CurveType.ToString(), KeyType = curve.KeyType == 0 ? null : curve.KeyType.ToString(),
            FrameType = curve.FrameType == 0 ? null : curve.FrameType.ToString(),
            PreWrap = curve.PreWrap == 0 ? null : WrapText(curve.PreWrap),
            PostWrap = curve.PostWrap == 0 ? null : WrapText(curve.PostWrap),
            Start = curve.StartFrame, End = curve.EndFrame,
            // Zero stands for an absent value here too.
            Scale = curve.Scale == 0 ? null : curve.Scale,
            Bias = curve.Offset == 0 ? null : curve.Offset,
            Delta = curve.Delta == 0 ? null : curve.Delta,
            Compressed = curve.IsCompressed ? true : null,
            OtherFlags = (ushort)(curve.Flags & ~NamedMask) is var other && other != 0 ? other : null,
            HeaderWord = curve.CompressedHeaderWord == 0 ? null : curve.CompressedHeaderWord,
        };

        // Keys are preferred; a curve that KeyCodec cannot represent falls through to the raw form
        // below, which copies frames and payload as they stand.
        if (KeyCodec.Decode(curve, textures) is { } keys)
        {
            document.Keys = keys;
            return document;
        }

        // A shape that does not decode as keys travels as its frame list and its raw values.
        document.Frames = curve.Frames;
        if (CurveData.UsesCompressedData(curve))
            // Compressed data travels as a hex string.
            document.Data = Convert.ToHexString(curve.CompressedKeyData);
        else
        {
            document.Values = curve.Keys.Length == 0 ? null : curve.Keys;
            document.IntValues = curve.IntKeys.Length == 0 ? null : curve.IntKeys;
            document.BoolValues = curve.BoolKeys.Length == 0 ? null : curve.BoolKeys;
        }
        return document;
    }

    private static AnimCurve FromDocument(CurveDocument document, List<string>? textures)
    {
        // The compressed bit is OR'd in after the initializer, so the Flags assignment inside it
        // cannot clear that bit, and it is in place before Encode runs.
        var curve = new AnimCurve
        {
            Flags = (ushort)((document.OtherFlags ?? 0) & ~NamedMask),
            AnimDataOffset = document.Offset ?? 0,
            StartFrame = document.Start, EndFrame = document.End,
            Scale = document.Scale ?? 0, Offset = document.Bias ?? 0, Delta = document.Delta ?? 0,
            CompressedHeaderWord = document.HeaderWord ?? 0,
            CurveType = ParseEnum<AnimCurveType>(document.Type, "type"),
            KeyType = document.KeyType is null ? AnimCurveKeyType.Single : ParseEnum<AnimCurveKeyType>(document.KeyType, "keyType"),
            FrameType = document.FrameType is null ? AnimCurveFrameType.Single : ParseEnum<AnimCurveFrameType>(document.FrameType, "frameType"),
            PreWrap = ParseWrap(document.PreWrap, "preWrap"),
            PostWrap = ParseWrap(document.PostWrap, "postWrap"),
        };
        if (document.Compressed == true) curve.Flags |= AnimCurve.CompressedFlag;

        // Keys are encoded against this curve's scale and offset, which Quantize may replace.
        if (document.Keys is { } keys)
        {
            KeyCodec.Encode(curve, keys, textures);
            return curve;
        }

        // In the raw form, absent arrays become empty, and the compressed bytes are set only when
        // hex Data is present.
        curve.Frames = document.Frames ?? [];
        curve.Keys = document.Values ?? [];
        curve.IntKeys = document.IntValues ?? [];
        curve.BoolKeys = document.BoolValues ?? [];
        if (document.Data is { } data)
            curve.CompressedKeyData = ParseHex(data);
        return curve;
    }

    /// <summary>
    /// A mode that is not a named member is written as its number.
    /// </summary>
    private static string WrapText(WrapMode mode) => Enum.IsDefined(mode) ? mode.ToString() : ((int)mode).ToString(CultureInfo.InvariantCulture);

    /// <summary>Reads a wrap mode's name, or its number from 0 to 3.</summary>
    private static WrapMode ParseWrap(string? text, string field) =>
        text is null ? WrapMode.Clamp
        : int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var number) && number is >= 0 and <= 3
            ? (WrapMode)number
            : ParseEnum<WrapMode>(text, field);

    /// <summary>
    /// Case is ignored, but the parsed value must be a named member, so a numeric string for an
    /// undefined value is rejected too.
    /// </summary>
    private static T ParseEnum<T>(string text, string field) where T : struct, Enum =>
        Enum.TryParse<T>(text, ignoreCase: true, out var value) && Enum.IsDefined(value)
            ? value
            : throw new BfresFormatException($"{field} \"{text}\" is not one of: {string.Join(", ", Enum.GetNames<T>())}");

    private static byte[] ParseHex(string text)
    {
        try
        {
            return Convert.FromHexString(text);
        }
        catch (FormatException)
        {
            // A FormatException from odd-length or non-hex input is rethrown as the library's own
            // format error.
            throw new BfresFormatException("data is not a hex string");
        }
    }

    /// <summary>Maps a curve's keys to and from key documents.</summary>
    private static class KeyCodec
    {
        /// <summary>The curve's keys, or null when they do not decode, or, for compressed data, when they do not
        /// encode back to the same bytes.</summary>
        public static List<KeyDocument>? Decode(AnimCurve curve, List<string>? textures)
        {
            var count = curve.Frames.Length;
            // No frames means no keys, so such a curve always travels in raw form.
            if (count == 0) return null;
            var keys = new List<KeyDocument>(count);
            for (var key = 0; key < count; key++)
                keys.Add(new KeyDocument { Frame = curve.Frames[key] });

            // A compressed payload is accepted as keys only if re-encoding them reproduces the
            // same bytes, scale and offset; otherwise the hex form keeps it exact.
            if (CurveData.UsesCompressedData(curve))
                return DecodeCompressed(curve, keys, textures) && EncodesBack(curve, keys, textures) ? keys : null;

            // Bool and int arrays are used only with KeyType 0 and one entry per frame. On any
            // mismatch these step types fall to the check below, which returns null for them.
            if (curve.CurveType == AnimCurveType.StepBool && curve.KeyType == 0 && curve.BoolKeys.Length == count)
            {
                for (var key = 0; key < count; key++) keys[key].Bool = curve.BoolKeys[key];
                return keys;
            }
            if (curve.CurveType == AnimCurveType.StepInt && curve.KeyType == 0 && curve.IntKeys.Length == count)
            {
                for (var key = 0; key < count; key++) SetInt(keys[key], curve.IntKeys[key], textures);
                return keys;
            }
            // Float keys need exactly ElementsPerKey values per frame. Linear keys take a second
            // value as Delta, and Cubic keys take three more as C1 to C3.
            var width = curve.ElementsPerKey;
            var travelsRaw = curve.CurveType is AnimCurveType.BakedFloat or AnimCurveType.StepInt
                or AnimCurveType.BakedInt or AnimCurveType.StepBool or AnimCurveType.BakedBool;
            if (travelsRaw || curve.Keys.Length != count * width) return null;
            for (var key = 0; key < count; key++)
            {
                var values = curve.Keys.AsSpan(key * width, width);
                keys[key].Value = values[0];
                if (curve.CurveType == AnimCurveType.Linear) keys[key].Delta = values[1];
                if (curve.CurveType == AnimCurveType.Cubic) (keys[key].C1, keys[key].C2, keys[key].C3) = (values[1], values[2], values[3]);
            }
            return keys;
        }

        /// <summary>Whether the decoded keys encode back to the curve's own payload, scale and offset.</summary>
        private static bool EncodesBack(AnimCurve curve, List<KeyDocument> keys, List<string>? textures)
        {
            // Only flags, scale and offset are copied, so Quantize first tries this curve's own
            // scale and offset. A key missing a field surfaces as a format exception and gives
            // false.
            var rebuilt = new AnimCurve { Flags = curve.Flags, Scale = curve.Scale, Offset = curve.Offset };
            try { Encode(rebuilt, keys, textures); }
            catch (BfresFormatException) { return false; }
            return rebuilt.CompressedKeyData.AsSpan().SequenceEqual(curve.CompressedKeyData)
                && rebuilt.Scale == curve.Scale && rebuilt.Offset == curve.Offset;
        }

        /// <summary>Reads the compressed payload into the keys: packed bits, quantized steps through the curve's
        /// scale and offset, or plain floats.</summary>
        private static bool DecodeCompressed(AnimCurve curve, List<KeyDocument> keys, List<string>? textures)
        {
            var data = curve.CompressedKeyData;
            var count = keys.Count;
            // Int16 keys take two bytes, SByte keys one, and every other key type four.
            var width = curve.KeyType switch { AnimCurveKeyType.Int16 => 2, AnimCurveKeyType.SByte => 1, _ => 4 };
            if (curve.CurveType == AnimCurveType.StepBool)
            {
                // Bits are packed eight keys to a byte, lowest bit first: 10 keys need a 2-byte
                // payload, and key 9 is bit 1 of byte 1.
                if (data.Length != (count + 7) / 8) return false;
                for (var key = 0; key < count; key++) keys[key].Bool = (data[key / 8] >> key % 8 & 1) != 0;
                return true;
            }
            if (curve.CurveType == AnimCurveType.StepInt)
            {
                // For narrow keys, with width 2, scale 1 and offset 10, the step 5 reads back as
                // 15, rounded to an integer.
                if (data.Length != count * width) return false;
                // Four-byte keys are plain Int32, as EncodeCompressed writes them; narrower ones are
                // steps through the scale and offset.
                for (var key = 0; key < count; key++) SetInt(keys[key], width == 4
                    ? BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(key * 4))
                    : (int)Math.Round(Dequantize(curve, Quantized(data, key, width))), textures);
                return true;
            }
            // Other quantized keys are allowed only for Linear and StepFloat curves, and they set
            // only a Value.
            if (curve.KeyType != 0)
            {
                if (curve.CurveType is not (AnimCurveType.Linear or AnimCurveType.StepFloat)
                    || data.Length != count * width)
                    return false;
                for (var key = 0; key < count; key++) keys[key].Value = (float)Dequantize(curve, Quantized(data, key, width));
                return true;
            }
            // Plain floats: a value per key, and a slope for cubic keys.
            var floats = curve.CurveType == AnimCurveType.Cubic ? 2 : 1;
            // Each float takes 4 bytes, so 3 cubic keys need 24 bytes, laid out as value then
            // slope for each key.
            if (curve.CurveType is not (AnimCurveType.Cubic or AnimCurveType.Linear or AnimCurveType.StepFloat)
                || data.Length != count * floats * 4)
                return false;
            for (var key = 0; key < count; key++)
            {
                keys[key].Value = BinaryPrimitives.ReadSingleLittleEndian(data.AsSpan(key * floats * 4));
                if (floats == 2) keys[key].Slope = BinaryPrimitives.ReadSingleLittleEndian(data.AsSpan(key * 8 + 4));
            }
            return true;
        }

        /// <summary>Integer keys name a texture when they index the model's texture table, else stay numbers.</summary>
        private static void SetInt(KeyDocument key, int value, List<string>? textures)
        {
            // With a texture list, an in-range integer becomes the texture name. Out of range, or
            // with no list, it stays an Int: 5 against three textures stays 5.
            if (textures is not null && value >= 0 && value < textures.Count)
                key.Texture = textures[value];
            else
                key.Int = value;
        }

        /// <summary>Writes the keys back into the curve: as compressed data, as bool or int keys, or as the flat
        /// float keys.</summary>
        public static void Encode(AnimCurve curve, List<KeyDocument> keys, List<string>? textures)
        {
            // Frames are always replaced from the keys. Then only one of the compressed payload,
            // BoolKeys, IntKeys or Keys is written, and the others are left as they were.
            var count = keys.Count;
            curve.Frames = keys.Select(key => key.Frame).ToArray();
            if (CurveData.UsesCompressedData(curve))
            {
                curve.CompressedKeyData = EncodeCompressed(curve, keys, textures);
                return;
            }
            // Step bool and step int curves with KeyType 0 store one array entry per key; a key
            // missing its field throws, naming the key's index.
            if (curve.CurveType == AnimCurveType.StepBool && curve.KeyType == 0)
            {
                curve.BoolKeys = keys.Select((key, index) => key.Bool ?? throw Missing("bool", index)).ToArray();
                return;
            }
            if (curve.CurveType == AnimCurveType.StepInt && curve.KeyType == 0)
            {
                curve.IntKeys = keys.Select((key, index) => IntOf(key, index, textures)).ToArray();
                return;
            }
            // Keys are flattened in order: a Linear key gives value then delta, and a Cubic key
            // gives value, C1, C2 and C3.
            var width = curve.ElementsPerKey;
            var elements = new List<float>(count * width);
            for (var key = 0; key < count; key++)
            {
                var keyData = keys[key];
                elements.Add(keyData.Value ?? throw Missing("value", key));
                if (curve.CurveType == AnimCurveType.Linear) elements.Add(keyData.Delta ?? throw Missing("delta", key));
                if (curve.CurveType == AnimCurveType.Cubic)
                    elements.AddRange([
                        keyData.C1 ?? throw Missing("c1", key),
                        keyData.C2 ?? throw Missing("c2", key),
                        keyData.C3 ?? throw Missing("c3", key),
                    ]);
            }
            curve.Keys = [.. elements];
        }

        /// <summary>The compressed payload: bit i is key i's boolean, a quantized key is its step, and a float key
        /// is its value, followed by its slope for cubic curves.</summary>
        private static byte[] EncodeCompressed(AnimCurve curve, List<KeyDocument> keys, List<string>? textures)
        {
            var count = keys.Count;
            if (curve.CurveType == AnimCurveType.StepBool)
            {
                // (count + 7) / 8 rounds up, so 9 keys need 2 bytes.
                var bits = new byte[(count + 7) / 8];
                for (var key = 0; key < count; key++)
                {
                    if (keys[key].Bool ?? throw Missing("bool", key)) bits[key / 8] |= (byte)(1 << key % 8);
                }
                return bits;
            }
            var width = curve.KeyType switch { AnimCurveKeyType.Int16 => 2, AnimCurveKeyType.SByte => 1, _ => 4 };
            if (curve.CurveType == AnimCurveType.StepInt)
            {
                var integers = keys.Select((key, index) => IntOf(key, index, textures)).ToArray();
                // Narrow int keys are quantized as whole numbers. Four-byte ones are written as
                // plain little-endian Int32, which DecodeCompressed reads back directly.
                if (width < 4) return Quantize(curve, integers.Select(value => (double)value).ToArray(), width, whole: true);
                var bytes = new byte[count * 4];
                for (var key = 0; key < count; key++) BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(key * 4), integers[key]);
                return bytes;
            }
            // Other non-zero key types quantize each key's Value at single precision.
            if (curve.KeyType != 0)
                return Quantize(curve, keys.Select((key, index) => (double)(key.Value ?? throw Missing("value", index))).ToArray(), width, whole: false);

            // Plain floats are written as the value, followed by the slope for cubic curves, 4
            // bytes each.
            var floats = curve.CurveType == AnimCurveType.Cubic ? 2 : 1;
            var data = new byte[count * floats * 4];
            for (var key = 0; key < count; key++)
            {
                BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(key * floats * 4), keys[key].Value ?? throw Missing("value", key));
                if (floats == 2) BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(key * 8 + 4), keys[key].Slope ?? throw Missing("slope", key));
            }
            return data;
        }

        /// <summary>
        /// A one-byte step is read unsigned, and any wider one as an unsigned little-endian 16-bit
        /// word.
        /// </summary>
        private static uint Quantized(byte[] data, int index, int width) =>
            width == 1 ? data[index] : BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(index * 2));

        /// <summary>A quantized step read back through the curve's scale and offset, at single precision.</summary>
        private static double Dequantize(AnimCurve curve, uint step) => (float)((double)step * curve.Scale + curve.Offset);

        /// <summary>Keeps the curve's scale and offset when they give back exactly these values; otherwise picks
        /// fresh ones from the value range.</summary>
        private static byte[] Quantize(AnimCurve curve, double[] values, int width, bool whole)
        {
            // 255 or 65535 is the largest step each width holds.
            var levels = width == 1 ? 255u : 65535u;
            var steps = new uint[values.Length];
            // A zero scale cannot be reused, so that case goes straight to fresh fitting.
            var exact = curve.Scale != 0;
            for (var key = 0; exact && key < values.Length; key++)
            {
                // Each value must land on an in-range step and read back unchanged: by rounding
                // for whole numbers, at single precision otherwise. The first failure ends the
                // loop.
                var step = Math.Round((values[key] - curve.Offset) / curve.Scale);
                exact = step >= 0 && step <= levels
                    && (whole ? Math.Round(Dequantize(curve, (uint)step)) == values[key]
                              : (float)Dequantize(curve, (uint)step) == (float)values[key]);
                if (exact) steps[key] = (uint)step;
            }
            // Fresh fitting overwrites the curve's Scale and Offset, and the caller sees the new
            // values.
            if (!exact)
            {
                var minimum = values.Min();
                var maximum = values.Max();
                if (whole)
                {
                    // Whole values use scale 1: the integers 10, 12 and 200 get offset 10 and
                    // steps 0, 2 and 190, while a span wider than the level count throws.
                    if (maximum - minimum > levels)
                        throw new BfresFormatException($"The values span {maximum - minimum}, more than this curve's {width * 8}-bit keys can hold");
                    curve.Scale = 1;
                }
                else curve.Scale = maximum > minimum ? (float)((maximum - minimum) / levels) : 0;
                // The offset is the minimum, so the smallest value is step 0. When all values are
                // equal the scale is 0 and every step is 0.
                curve.Offset = (float)minimum;
                for (var key = 0; key < values.Length; key++)
                    steps[key] = curve.Scale == 0 ? 0 : (uint)Math.Clamp(Math.Round((values[key] - curve.Offset) / curve.Scale), 0, levels);
            }
            // Steps are written one byte each, or as little-endian 16-bit words.
            var bytes = new byte[values.Length * width];
            for (var key = 0; key < values.Length; key++)
            {
                if (width == 1) bytes[key] = (byte)steps[key];
                else BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(key * 2), (ushort)steps[key]);
            }
            return bytes;
        }

        /// <summary>A key's integer: its texture's index in the model's texture table, or its plain number.</summary>
        private static int IntOf(KeyDocument key, int index, List<string>? textures) =>
            key.Texture is { } name
                ? TextureIndex(name, textures)
                : key.Int ?? throw Missing(textures is null ? "int" : "texture", index);

        /// <summary>
        /// Returns the exception rather than throwing it, so callers can use it in throw
        /// expressions; index is the key's position in the list.
        /// </summary>
        private static BfresFormatException Missing(string field, int index) => new($"Key {index} needs a {field}");
    }
}
