/*
 * Converts a material render-info entry between its binary form and RenderInfo: a 16-bit count, a
 * type byte, a name, and values starting 8 bytes in.
 */
using BfresSharp.Binary;
using BfresSharp.Model.Material;
using BfresSharp.WiiU.IO;

namespace BfresSharp.WiiU.Models;

/// <summary>
/// Reads and writes a material's render parameters.
/// </summary>
public static class RenderInfoCodec
{
    public static RenderInfo Read(WiiUReader reader, long at)
    {
        ByteView view = reader.View;
        int count = view.U16(at);
        var info = new RenderInfo { Name = reader.String(at + 4) ?? "" };
        long values = at + 8;
        // Int32 and Single values are 4-byte numbers. Every other type is read as 4-byte string
        // references, so entry 2 sits at values + 8.
        switch ((RenderInfoType)view.U8(at + 2))
        {
            case RenderInfoType.Int32:
                info.SetValue(Enumerable.Range(0, count).Select(index => view.I32(values + (index * 4))).ToArray());
                break;
            case RenderInfoType.Single:
                info.SetValue(Enumerable.Range(0, count).Select(index => view.F32(values + (index * 4))).ToArray());
                break;
            default:
                info.SetValue(Enumerable.Range(0, count).Select(index => reader.String(values + (index * 4)) ?? "").ToArray());
                break;
        }
        return info;
    }

    public static void Write(WiiUWriter writer, RenderInfo info)
    {
        ByteBuilder b = writer.Out;
        // The trailing zero byte pads the count and type to 4 bytes before the name slot, matching
        // Read's name at offset 4.
        b.U16((ushort)info.Count).U8((byte)info.Type).U8(0);
        writer.Name(info.Name);
        switch (info.Type)
        {
            case RenderInfoType.Int32:
                foreach (int value in info.Ints)
                {
                    b.U32((uint)value);
                }
                // Number lists always get one extra zero word after their values. String lists get
                // one only when they are empty.
                b.U32(0);
                break;
            case RenderInfoType.Single:
                foreach (float value in info.Floats)
                {
                    b.F32(value);
                }
                b.U32(0);
                break;
            default:
                foreach (string value in info.Strings)
                {
                    writer.Name(value);
                }
                if (info.Strings.Length == 0)
                {
                    b.U32(0);
                }
                break;
        }
    }
}
