/*
 * Converts user data entries, which are named arrays of ints, floats, bytes or strings, between
 * 64-byte binary entries and UserData objects. Writing takes two passes. First WriteArray or
 * WriteEntries emits the entries and returns one value slot per entry. Later WriteDictAndValues
 * emits the dictionary and the value arrays, resolving those slots by entry index. The two
 * profiles differ in block order and in how value arrays are grouped.
 */
using BfresSharp.Errors;
using BfresSharp.Model;
using BfresSharp.Switch.IO;

namespace BfresSharp.Switch.Common;

public static class UserDataCodec
{
    /// <summary>
    /// Each entry is a name pointer, a values pointer, a 32-bit count, a type byte, then 43 raw
    /// bytes kept as Reserved.
    /// </summary>
    public const int EntrySize = 64;

    public static UserData Read(SwitchReader reader, long at)
    {
        var userData = new UserData { Name = reader.String(at) ?? "" };
        long values = reader.Pointer(at + 8);
        int count = reader.View.I32(at + 16);
        var type = (UserDataType)reader.View.U8(at + 20);
        userData.Reserved = reader.View.Slice(at + 21, 43).Span.ToArray();
        switch (type)
        {
            case UserDataType.Int32:
                userData.SetInts(ReadAll(count, i => reader.View.I32(values + (i * 4))));
                break;
            case UserDataType.Single:
                userData.SetFloats(ReadAll(count, i => reader.View.F32(values + (i * 4))));
                break;
            case UserDataType.Byte:
                // Bytes are stored unsigned and reinterpreted as signed, so 0xFF reads as -1.
                userData.SetBytes(ReadAll(count, i => (sbyte)reader.View.U8(values + i)));
                break;
            case UserDataType.String:
                userData.SetStrings(ReadStrings(reader, values, count), false);
                break;
            case UserDataType.WString:
                userData.SetStrings(ReadStrings(reader, values, count), true);
                break;
            default:
                throw new BfresFormatException($"Unknown user data type {(byte)type}", at + 20);
        }
        return userData;
    }

    public static ResDict<UserData> ReadDict(SwitchReader reader, long dictPointerAt, long arrayPointerAt) =>
        reader.ReadDict(dictPointerAt, arrayPointerAt, EntrySize, at => Read(reader, at));

    public static int[] WriteArray(SwitchWriter writer, ResDict<UserData> userData, int arraySlot)
    {
        // Modern with no entries writes nothing and resolves no slot; legacy still aligns and
        // resolves the array slot at the current position.
        if (userData.Count == 0 && writer.Profile.Modern)
            return [];
        writer.Align(8).Resolve(arraySlot);
        return WriteEntries(writer, userData);
    }

    public static void WriteDictAndValues(SwitchWriter writer, ResDict<UserData> userData, int dictSlot, int[] valueSlots)
    {
        // Modern emits the value arrays before the dictionary, and legacy emits the dictionary
        // first.
        if (writer.Profile.Modern)
        {
            WriteValuesAligned(writer, userData, valueSlots);
            WriteDict(writer, userData, dictSlot);
            return;
        }
        WriteDict(writer, userData, dictSlot);
        WriteValuesAligned(writer, userData, valueSlots);
    }

    public static void WriteDict(SwitchWriter writer, ResDict<UserData> userData, int dictSlot)
    {
        if (userData.Count != 0)
            SwitchDictCodec.WriteAt(writer, dictSlot, userData);
    }

    public static void WriteValuesAligned(SwitchWriter writer, ResDict<UserData> userData, int[] valueSlots)
    {
        if (userData.Count == 0)
            return;
        WriteValues(writer, userData, valueSlots);
        writer.Align(8);
    }

    public static int[] WriteEntries(SwitchWriter writer, ResDict<UserData> userData)
    {
        var slots = new int[userData.Count];
        for (int i = 0; i < userData.Count; i++)
        {
            UserData data = userData.Values[i];
            writer.StringPointer(data.Name);
            // Entries with an empty value get no values pointer, so WriteValues skips them and
            // never resolves their slot.
            slots[i] = data.Value.Length == 0 ? writer.Unlisted() : writer.Pointer();
            // Reserved must hold 43 bytes for the entry to stay 64 bytes long.
            writer.Out.U32((uint)data.Value.Length).U8((byte)data.Type).Bytes(data.Reserved);
        }
        return slots;
    }

    public static void WriteValues(SwitchWriter writer, ResDict<UserData> userData, int[] slots)
    {
        if (writer.Profile.Modern)
        {
            for (int i = 0; i < userData.Count; i++)
                if (userData.Values[i].Value.Length != 0)
                {
                    writer.Align(8).Resolve(slots[i]);
                    WriteValue(writer, userData.Values[i]);
                }
            return;
        }
        // Legacy groups value arrays by type, not by entry order: with an Int32 entry followed by
        // a String entry, the string pointers are written first.
        UserDataType[] groups = [UserDataType.String, UserDataType.WString, UserDataType.Int32, UserDataType.Single, UserDataType.Byte];
        foreach (UserDataType type in groups)
            for (int i = 0; i < userData.Count; i++)
            {
                UserData data = userData.Values[i];
                if (data.Type == type && data.Value.Length != 0)
                {
                    // Each value array starts 8-aligned at the slot of its own entry index, so
                    // valueSlots must come from WriteEntries over the same dictionary.
                    writer.Align(8).Resolve(slots[i]);
                    WriteValue(writer, data);
                }
            }
    }

    private static void WriteValue(SwitchWriter writer, UserData data)
    {
        switch (data.Type)
        {
            case UserDataType.Int32:
                foreach (int value in data.GetInts())
                    writer.Out.U32((uint)value);
                break;
            case UserDataType.Single:
                foreach (float value in data.GetFloats())
                    writer.Out.F32(value);
                break;
            case UserDataType.Byte:
                foreach (sbyte value in data.GetBytes())
                    writer.Out.U8((byte)value);
                break;
            // String and WString entries both land here and are written as 8-byte string pointers,
            // matching ReadStrings.
            default:
                foreach (string value in data.GetStrings())
                    writer.StringPointer(value);
                break;
        }
    }

    private static string[] ReadStrings(SwitchReader reader, long values, int count) =>
        ReadAll(count, i => reader.String(values + (i * 8)) ?? "");

    /// <summary>
    /// Builds the array by calling read with each index from 0 up to count minus one, so a count of
    /// zero gives an empty array.
    /// </summary>
    private static T[] ReadAll<T>(int count, Func<int, T> read)
    {
        var result = new T[count];
        for (int i = 0; i < count; i++)
            result[i] = read(i);
        return result;
    }
}
