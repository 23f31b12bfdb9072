/*
 * Reads and writes material animation records in two header layouts chosen by
 * SwitchProfile.Modern. Read finds the shared 80-byte pointer block and the numeric block after
 * it. It then loads the items through MaterialAnimItemCodec, the user data through UserDataCodec,
 * and the optional bind index, texture name and texture bind arrays. WriteHeader emits the header
 * with placeholder pointers and returns their slots as Slots, and WriteBody must be called with
 * that value to emit the data and resolve the slots. A bound model is never written and makes Read
 * throw.
 */
using BfresSharp.Errors;
using BfresSharp.Model.Animation;
using BfresSharp.Switch.Common;
using BfresSharp.Switch.IO;

namespace BfresSharp.Switch.Animation;

public static class MaterialAnimCodec
{
    /// <summary>
    /// Modern is an 8-byte prefix, 80 bytes of pointers and 24 bytes of counts, which is 112; the
    /// legacy prefix is 16 bytes, which gives 120.
    /// </summary>
    public static int Size(SwitchProfile profile) => profile.Modern ? 112 : 120;

    public static MaterialAnim Read(SwitchReader reader, long at)
    {
        var view = reader.View;
        bool modern = reader.Profile.Modern;
        // Both layouts share the block of pointers (name, path, model, bind indices,
        // items, ...). The numeric fields start 0x50 later.
        long pointers = at + (modern ? 8 : 16);
        // Pointer block offsets: name 0, path 8, model 16, bind indices 24, items 32, unknown
        // texture array 40, texture names 48, user array 56, user dict 64, texture binds 72.
        long data = pointers + 0x50;
        var anim = new MaterialAnim
        {
            Name = reader.String(pointers) ?? "",
            Path = reader.String(pointers + 8) ?? "",
            Flags = view.U16(modern ? at + 4 : data),
            Pad = modern ? view.U16(at + 6) : (ushort)0,
            FrameCount = view.I32(modern ? data : data + 0x08),
            BakedSize = view.U32(modern ? data + 0x04 : data + 0x0C)
        };
        if (reader.Pointer(pointers + 16) != 0)
            throw new BfresUnsupportedException("A bound model inside an animation is not supported yet", pointers + 16);

        // Modern puts frame count and baked size before the counts, while legacy puts flags and
        // the counts first, so each field is read at a profile-specific offset.
        int itemCount = view.U16(modern ? data + 0x0A : data + 0x04);
        int textureCount = view.U16(modern ? data + 0x14 : data + 0x16);
        long bindIndicesAt = reader.Pointer(pointers + 24);
        long textureNamesAt = reader.Pointer(pointers + 48);
        long textureBindsAt = reader.Pointer(pointers + 72);
        long itemsAt = reader.Pointer(pointers + 32);

        anim.Items = reader.ReadArray(itemsAt, itemCount, MaterialAnimItemCodec.Size, offset => MaterialAnimItemCodec.Read(reader, offset)).ToList();
        anim.UserData = UserDataCodec.ReadDict(reader, pointers + 64, pointers + 56);
        if (bindIndicesAt != 0)
            anim.BindIndices = reader.ReadArray(bindIndicesAt, itemCount, 2, offset => view.U16(offset));
        if (textureNamesAt != 0)
            anim.TextureNames = reader.ReadArray(textureNamesAt, textureCount, 8, offset => reader.String(offset) ?? "").ToList();
        if (textureBindsAt != 0)
            anim.TextureBinds = reader.ReadArray(textureBindsAt, textureCount, 8, offset => (long)view.U64(offset));
        return anim;
    }

    public static Slots WriteHeader(SwitchWriter writer, MaterialAnim anim)
    {
        bool modern = writer.Profile.Modern;
        writer.Out.Bytes("FMAA"u8);
        if (modern)
            writer.Out.U16(anim.Flags).U16(anim.Pad);
        else
            writer.Out.Zeros(12);
        writer.StringPointer(anim.Name);
        writer.StringPointer(anim.Path);
        writer.Unlisted(); // no bound model

        bool hasTextures = anim.TextureNames.Count > 0;
        int bindIndices = writer.Pointer();
        int items = writer.Pointer();
        int textureUnknown = writer.Pointer();
        int textureNames = hasTextures ? writer.Pointer() : writer.Unlisted();
        // In the modern layout the user array pointer is reserved even when there is no user data,
        // while legacy uses Unlisted in that case.
        int userArray = anim.UserData.Count > 0 || modern ? writer.Pointer() : writer.Unlisted();
        int userDict = writer.Pointer();
        int textureBinds = hasTextures ? writer.Pointer() : writer.Unlisted();

        ushort userCount = (ushort)anim.UserData.Count;
        ushort itemCount = (ushort)anim.Items.Count;
        ushort curveCount = (ushort)anim.Items.Sum(item => item.Curves.Count);
        if (modern)
            writer.Out.U32((uint)anim.FrameCount).U32(anim.BakedSize).U16(userCount).U16(itemCount).U16(curveCount);
        else
            writer.Out.U16(anim.Flags).U16(userCount).U16(itemCount).U16(curveCount).U32((uint)anim.FrameCount).U32(anim.BakedSize);
        // The param, pattern and visual totals are summed across all items; legacy writes zero in
        // place of the visual count.
        writer.Out.U16((ushort)anim.Items.Sum(item => item.ParamCount))
            .U16((ushort)anim.Items.Sum(item => item.PatternCount))
            .U16(modern ? (ushort)anim.Items.Sum(item => item.VisualCount) : (ushort)0)
            .U16((ushort)anim.TextureNames.Count);
        if (modern)
            writer.Out.U16(0);

        return new Slots
        {
            BindIndices = bindIndices,
            Items = items,
            TextureUnknown = textureUnknown,
            TextureNames = textureNames,
            UserArray = userArray,
            UserDict = userDict,
            TextureBinds = textureBinds
        };
    }

    public static void WriteBody(SwitchWriter writer, MaterialAnim anim, Slots slots)
    {
        // Data follows in this order: bind indices, contiguous item headers, texture arrays, item
        // bodies, then user data. Item bodies use the header slots collected by index, so both
        // loops must walk Items in the same order.
        if (anim.BindIndices.Length != 0)
        {
            writer.Align(8).Resolve(slots.BindIndices);
            foreach (ushort value in anim.BindIndices)
                writer.Out.U16(value);
            writer.Align(8);
        }

        var itemSlots = new List<MaterialAnimItemCodec.Slots>();
        if (anim.Items.Count > 0)
        {
            writer.Align(8).Resolve(slots.Items);
            foreach (var item in anim.Items)
                itemSlots.Add(MaterialAnimItemCodec.WriteHeader(writer, item));
        }

        WriteTextures(writer, anim, slots);

        for (int i = 0; i < anim.Items.Count; i++)
            MaterialAnimItemCodec.WriteBody(writer, anim.Items[i], itemSlots[i]);

        int[] userSlots = anim.UserData.Count > 0 ? UserDataCodec.WriteArray(writer, anim.UserData, slots.UserArray) : [];
        UserDataCodec.WriteDictAndValues(writer, anim.UserData, slots.UserDict, userSlots);
    }

    private static void WriteTextures(SwitchWriter writer, MaterialAnim anim, Slots slots)
    {
        if (anim.TextureNames.Count > 0)
        {
            // Texture binds are written only when texture names exist, as one 64-bit value for
            // each entry of TextureBinds.
            writer.Align(8).Resolve(slots.TextureBinds);
            foreach (long value in anim.TextureBinds)
                writer.Out.U64((ulong)value);
        }
        if (anim.Items.Count == 0)
            return;
        if (anim.TextureNames.Count == 0 && writer.Profile.Modern)
            return;
        // The legacy layout resolves this slot even with no texture names, pointing it at the
        // current position with nothing written there.
        writer.Align(8).Resolve(slots.TextureUnknown);
        if (anim.TextureNames.Count == 0)
            return;
        // One zeroed 8-byte entry per texture name comes before the name pointers, so three names
        // give 24 zero bytes followed by 24 bytes of string pointers.
        writer.Out.Zeros(anim.TextureNames.Count * 8);
        writer.Resolve(slots.TextureNames);
        foreach (string name in anim.TextureNames)
            writer.StringPointer(name);
    }

    /// <summary>
    /// Pointer slots returned by WriteHeader and used by WriteBody and WriteTextures.
    /// </summary>
    public readonly record struct Slots(
        int BindIndices, int Items, int TextureUnknown, int TextureNames, int UserArray, int UserDict, int TextureBinds);
}
