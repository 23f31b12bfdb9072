/*
 * Reads and writes the per-material entries of material animations in two fixed layouts: 0x20
 * bytes for shader parameter items and 0x1C for texture pattern items. The entries are read
 * together with their info records, constants, curves and base data. The Write methods emit an
 * item's fields and leave pointers to its child arrays pending. The matching Place...Children
 * method must then be called to place those arrays and the curve data, which MaterialAnimCodec
 * does after placing the item list.
 */
using System.Linq;
using BfresSharp.Binary;
using BfresSharp.Model.Animation;
using BfresSharp.WiiU.IO;

namespace BfresSharp.WiiU.Animation;

/// <summary>
/// The per-material blocks of a material animation.
/// </summary>
public static class MaterialAnimItemCodec
{
    public const int ParamItemSize = 0x20;
    public const int PatternItemSize = 0x1C;

    const int ParamInfoSize = 0x10;
    const int PatternInfoSize = 0x8;
    const int ConstantSize = 0x8;

    public static MaterialAnimItem ReadParam(WiiUReader reader, long at)
    {
        var view = reader.View;
        return new MaterialAnimItem
        {
            Name = reader.String(at + 0x10) ?? "",
            ShaderParamCurveIndex = (ushort)view.I32(at + 0x8),
            InfoIndex = view.I32(at + 0xC),
            ParamAnimInfos = reader.ReadList(at + 0x14, view.U16(at), ParamInfoSize,
                o => ReadParamInfo(reader, o)),
            Curves = CurveCodec.ReadList(reader, at + 0x18, view.U16(at + 0x2)),
            Constants = reader.ReadList(at + 0x1C, view.U16(at + 0x4), ConstantSize, o =>
                new AnimConstant(view.U32(o), view.U32(o + 4))),
        };
    }

    public static MaterialAnimItem ReadPattern(WiiUReader reader, long at)
    {
        var view = reader.View;
        // The info count also sizes the base data array, one U16 per info.
        var count = view.U16(at);
        var item = new MaterialAnimItem
        {
            Name = reader.String(at + 0xC) ?? "",
            TexturePatternCurveIndex = (ushort)view.I32(at + 0x4),
            InfoIndex = view.I32(at + 0x8),
            PatternAnimInfos = reader.ReadList(at + 0x10, count, PatternInfoSize,
                o => ReadPatternInfo(reader, o)),
            Curves = CurveCodec.ReadList(reader, at + 0x14, view.U16(at + 0x2)),
        };

        // Pattern item pointers: infos at 0x10, curves at 0x14 and base data at 0x18; a zero
        // pointer leaves BaseDataList at its default.
        var baseData = reader.Offset(at + 0x18);
        if (baseData != 0)
            item.BaseDataList = Enumerable.Range(0, count)
                .Select(index => view.U16(baseData + index * 2L)).ToArray();
        return item;
    }

    public static void WriteParam(WiiUWriter writer, MaterialAnimItem item)
    {
        var b = writer.Out;
        b.U16((ushort)item.ParamAnimInfos.Count)
         .U16((ushort)item.Curves.Count)
         .U16((ushort)item.Constants.Count)
         .U16(0)
         .U32((uint)(short)item.ShaderParamCurveIndex)
         .U32((uint)item.InfoIndex);
        writer.Name(item.Name);
        writer.List(item.ParamAnimInfos, (info, _) => WriteParamInfo(writer, info));
        CurveCodec.WriteList(writer, item.Curves);
        writer.Records(item.Constants, (constant, _) =>
            b.U32(constant.AnimDataOffset).U32(constant.Value));
    }

    public static void PlaceParamChildren(WiiUWriter writer, MaterialAnimItem item)
    {
        writer.Place(item.ParamAnimInfos, item.Constants, item.Curves);
        // Curve frame and key data is placed after the curve records themselves, so each curve's
        // pending pointers are resolved last.
        CurveCodec.PlaceData(writer, item.Curves);
    }

    public static void WritePattern(WiiUWriter writer, MaterialAnimItem item)
    {
        var b = writer.Out;
        b.U16((ushort)item.PatternAnimInfos.Count)
         .U16((ushort)item.Curves.Count)
         .U32((uint)(short)item.TexturePatternCurveIndex)
         .U32((uint)item.InfoIndex);
        writer.Name(item.Name);
        writer.List(item.PatternAnimInfos, (info, _) => WritePatternInfo(writer, info));
        CurveCodec.WriteList(writer, item.Curves);
        // An empty base data list writes the empty reference, so ReadPattern keeps its default
        // instead of reading entries.
        writer.Custom(item.BaseDataList.Length == 0 ? null : item.BaseDataList, () =>
        {
            foreach (var index in item.BaseDataList)
                b.U16(index);
        });
    }

    public static void PlacePatternChildren(WiiUWriter writer, MaterialAnimItem item)
    {
        writer.Place(item.PatternAnimInfos, item.Curves, item.BaseDataList);
        CurveCodec.PlaceData(writer, item.Curves);
    }

    /// <summary>
    /// Six U16 fields take 12 bytes, and the name reference at 0xC brings each info to 0x10.
    /// </summary>
    static ParamAnimInfo ReadParamInfo(WiiUReader reader, long at)
    {
        var view = reader.View;
        return new ParamAnimInfo
        {
            BeginCurve = view.U16(at),
            FloatCurveCount = view.U16(at + 0x2),
            IntCurveCount = view.U16(at + 0x4),
            BeginConstant = view.U16(at + 0x6),
            ConstantCount = view.U16(at + 0x8),
            SubBindIndex = view.U16(at + 0xA),
            Name = reader.String(at + 0xC) ?? "",
        };
    }

    static void WriteParamInfo(WiiUWriter writer, ParamAnimInfo info)
    {
        writer.Out.U16(info.BeginCurve)
                  .U16(info.FloatCurveCount)
                  .U16(info.IntCurveCount)
                  .U16(info.BeginConstant)
                  .U16(info.ConstantCount)
                  .U16(info.SubBindIndex);
        writer.Name(info.Name);
    }

    static PatternAnimInfo ReadPatternInfo(WiiUReader reader, long at)
    {
        var view = reader.View;
        return new PatternAnimInfo
        {
            CurveIndex = (sbyte)view.U8(at),
            SubBindIndex = (sbyte)view.U8(at + 0x1),
            Name = reader.String(at + 0x4) ?? "",
        };
    }

    static void WritePatternInfo(WiiUWriter writer, PatternAnimInfo info)
    {
        // Each pattern info is 8 bytes: a signed curve index, a signed sub-bind index, two zero
        // bytes and the name at 0x4; the byte casts keep -1 as 0xFF in both directions.
        writer.Out.U8((byte)info.CurveIndex)
                  .U8((byte)info.SubBindIndex)
                  .Zeros(2);
        writer.Name(info.Name);
    }
}
