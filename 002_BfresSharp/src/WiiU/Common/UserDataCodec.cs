/*
 * Reads and writes a user data record. The record holds a name reference, a 16-bit value count at
 * +4, a type byte at +6, a zero byte at +7, and then the values from +8. Numbers and bytes are
 * stored inline. Strings are a table of slot-relative offsets followed by their terminated text,
 * which Read follows through the reader's TerminatedString and WriteInline produces. Dictionaries
 * of records go through the reader's and writer's dictionary helpers, which call Read or Write for
 * each entry.
 */
using System.Text;
using BfresSharp.Model;
using BfresSharp.WiiU.IO;

namespace BfresSharp.WiiU.Common;

/// <summary>User data's WiiU form, with its strings stored in place.</summary>
public static class UserDataCodec
{
    public static ResDict<UserData>? ReadDict(WiiUReader reader, long offsetAt) =>
        reader.ReadDict(offsetAt, at => Read(reader, at));

    public static UserData Read(WiiUReader reader, long at)
    {
        var view = reader.View;
        var count = view.U16(at + 4);
        var data = new UserData { Name = reader.String(at) ?? "" };
        var values = at + 8;
        // A type byte other than the four named cases falls to the default branch, which reads
        // count raw bytes and reinterprets each as signed.
        switch ((UserDataType)view.U8(at + 6))
        {
            case UserDataType.Int32:
                data.SetInts([.. Enumerable.Range(0, count).Select(index => view.I32(values + index * 4))]);
                break;
            case UserDataType.Single:
                data.SetFloats([.. Enumerable.Range(0, count).Select(index => view.F32(values + index * 4))]);
                break;
            case UserDataType.String:
                // Each 4-byte slot holds an offset relative to itself; a zero offset gives an
                // empty string.
                data.SetStrings([.. Enumerable.Range(0, count)
                    .Select(index => reader.TerminatedString(values + index * 4))], wide: false);
                break;
            case UserDataType.WString:
                // Wide strings end at a two-byte zero unit, which the reader derives from the
                // encoding.
                data.SetStrings([.. Enumerable.Range(0, count)
                    .Select(index => reader.TerminatedString(values + index * 4, Encoding.BigEndianUnicode))], wide: true);
                break;
            default:
                data.SetBytes([.. view.Slice(values, count).Span.ToArray().Select(value => unchecked((sbyte)value))]);
                break;
        }

        return data;
    }

    /// <summary>A user data dictionary, each entry written as a record of its own.</summary>
    public static void WriteDict(WiiUWriter writer, ResDict<UserData> dict) => writer.Dict(dict, (data, _) => Write(writer, data));

    public static void Write(WiiUWriter writer, UserData data)
    {
        var output = writer.Out;
        writer.Name(data.Name);
        // Keeps the header layout Read expects, ending with the zero pad byte at +7 so the values
        // start at +8.
        output.U16((ushort)data.Value.Length).U8((byte)data.Type).U8(0);
        switch (data.Type)
        {
            case UserDataType.Int32:
                foreach (var value in data.GetInts())
                    output.U32((uint)value);
                break;

            case UserDataType.Single:
                foreach (var value in data.GetFloats())
                    output.F32(value);
                break;

            case UserDataType.String:
                WriteInline(writer, data.GetStrings(), Encoding.UTF8);
                break;

            case UserDataType.WString:
                WriteInline(writer, data.GetStrings(), Encoding.BigEndianUnicode);
                break;

            default:
                foreach (var value in data.GetBytes())
                    output.U8((byte)value);
                break;
        }
    }

    /// <summary>Strings stored in place: a table of offsets, each relative to its own slot, then every string
    /// with its terminator, padded to four bytes at the end.</summary>
    static void WriteInline(WiiUWriter writer, IReadOnlyList<string> values, Encoding encoding)
    {
        var output = writer.Out;
        var table = output.Length;
        // Reserves the offset table, whose slots are filled in as each string's position becomes
        // known.
        output.Zeros(values.Count * 4);
        for (var i = 0; i < values.Count; i++)
        {
            var slot = table + i * 4;
            // With two strings and the table at 100, the first string starts at 108, so slot 100
            // gets 8.
            output.SetU32(slot, (uint)(output.Length - slot));
            // The terminator is one byte under UTF-8 and two under big-endian UTF-16.
            output.Bytes(encoding.GetBytes(values[i])).Zeros(encoding.GetByteCount("\0"));
        }

        output.Align(4);
    }
}
