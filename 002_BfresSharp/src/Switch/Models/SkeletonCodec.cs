/*
 * Reads a skeleton block into a Skeleton and writes one back in two phases. WriteHeader emits the
 * magic, flags, pointer slots and three u16 counts, and returns the Slots it reserved. WriteBody
 * must run later with those Slots, because it resolves each slot as it writes the body. Modern
 * profiles put the flags right after the magic and add a mirror pointer. Older profiles put the
 * flags just before the counts. The counts' position also depends on the major version.
 */
using BfresSharp.Binary;
using BfresSharp.Model;
using BfresSharp.Model.Skeleton;
using BfresSharp.Switch.Common;
using BfresSharp.Switch.IO;

namespace BfresSharp.Switch.Models;

/// <summary>
/// Reads and writes the FSKL block: u16 bone and matrix counts, the matrix-to-bone list,
/// 48-byte inverse matrices, modern mirror indices, and the per-bone UserData blocks.
/// </summary>
public static class SkeletonCodec
{
    /// <summary>Reads the FSKL at <c>at</c>.</summary>
    public static Skeleton Read(SwitchReader reader, long at)
    {
        ByteView view = reader.View;
        SwitchProfile profile = reader.Profile;

        // The header begins 8 bytes past the block start on modern profiles and 16 bytes past it
        // otherwise; for example, a modern version-9 block at 0x100 has its header at 0x108 and
        // its counts at 0x108 + 48 = 0x138.
        long header = at + (profile.Modern ? 8 : 16);
        long counts = header + CountsOffset(profile);

        int boneCount = view.U16(counts);
        int smoothMatrixCount = view.U16(counts + 2);
        int rigidMatrixCount = view.U16(counts + 4);

        // On older profiles the flags are the u32 just before the counts, which is where
        // WriteHeader puts them; the bone dictionary pointer sits at header+0 and the bone array
        // pointer at header+8.
        Skeleton skeleton = new()
        {
            RawFlags = profile.Modern ? view.U32(at + 4) : view.U32(counts - 4),
            Bones = reader.ReadDict(header, header + 8, BoneCodec.Size(profile), offset => BoneCodec.Read(reader, offset)),
        };

        // These two pointers follow the dictionary and array pointers at header+16 and header+24,
        // in the same order as the Slots that WriteHeader creates.
        long matrixToBoneOffset = reader.Pointer(header + 16);
        long inverseMatricesOffset = reader.Pointer(header + 24);

        // The list holds one u16 per smooth and rigid matrix together; a zero pointer leaves the
        // skeleton's default list in place.
        if (matrixToBoneOffset != 0)
            skeleton.MatrixToBoneList =
                [..reader.ReadArray(matrixToBoneOffset, smoothMatrixCount + rigidMatrixCount, 2, offset => view.U16(offset))];

        // Only smooth matrices have an inverse matrix, and each is 48 bytes, so there are
        // smoothMatrixCount entries.
        if (inverseMatricesOffset != 0)
            skeleton.InverseModelMatrices =
                [..reader.ReadArray(inverseMatricesOffset, smoothMatrixCount, 48, offset => ReadMatrix(view, offset))];

        // Only modern profiles have a mirror pointer, and it holds one u16 per bone.
        long mirrored = profile.Modern ? reader.Pointer(header + 40) : 0;
        if (mirrored != 0)
            skeleton.MirroredBoneIndices = reader.ReadArray(mirrored, boneCount, 2, offset => view.U16(offset));

        return skeleton;
    }

    /// <summary>The FSKL's pointer slots, written by <see cref="WriteHeader"/> and resolved by <see cref="WriteBody"/>.</summary>
    public readonly record struct Slots(int BoneDict, int BoneArray, int MatrixToBone, int InverseMatrices, int Mirrored);

    /// <summary>Writes the FSKL magic, flags, pointer slots and counts.</summary>
    public static Slots WriteHeader(SwitchWriter writer, Skeleton skeleton)
    {
        SwitchProfile profile = writer.Profile;

        writer.Out.Bytes("FSKL"u8);
        if (profile.Modern)
        {
            writer.Out.U32(skeleton.RawFlags);
        }
        else
        {
            writer.Block();
        }

        // The four pointers are written in the order Read expects: dictionary, bone array,
        // matrix-to-bone, inverse matrices; Mirrored is filled in below.
        Slots slots = new(writer.Pointer(), writer.Pointer(), writer.Pointer(), writer.Pointer(), 0);
        writer.Unlisted(0);
        if (profile.Version.Major == 8)
        {
            writer.Out.Zeros(16);
        }

        // With no mirror indices, an unlisted entry takes the slot's place instead of a pointer;
        // older profiles get 0, which tells WriteBody to skip the mirror list.
        int mirrored = profile.Modern
            ? skeleton.MirroredBoneIndices.Length != 0 ? writer.Pointer() : writer.Unlisted(0)
            : 0;

        if (!profile.Modern)
        {
            writer.Out.U32(skeleton.RawFlags);
        }

        writer.Out.U16((ushort)skeleton.Bones.Count)
            .U16((ushort)skeleton.NumSmoothMatrices)
            .U16((ushort)skeleton.NumRigidMatrices);
        // The padding after the three counts is 2 bytes on modern profiles and 6 bytes on older
        // ones.
        writer.Out.Zeros(profile.Modern ? 2 : 6);

        return slots with { Mirrored = mirrored };
    }

    /// <summary>Writes every slot's body and the bone dictionary with its UserData blocks.</summary>
    public static void WriteBody(SwitchWriter writer, Skeleton skeleton, Slots slots)
    {
        if (skeleton.Bones.Count > 0)
        {
            writer.Align(8).Resolve(slots.BoneArray);
        }

        // Each bone gets an (Array, Dict) slot pair here, and WriteBoneUserData resolves those
        // pairs after everything else has been written.
        List<(int Array, int Dict)> boneSlots = BoneCodec.WriteHeaders(writer, skeleton.Bones);
        WriteMatrixLists(writer, skeleton, slots);

        if (slots.Mirrored != 0 && skeleton.MirroredBoneIndices.Length != 0)
        {
            writer.Resolve(slots.Mirrored);
            foreach (ushort index in skeleton.MirroredBoneIndices)
            {
                writer.Out.U16(index);
            }

            writer.Align(8);
        }

        if (skeleton.Bones.Count > 0)
        {
            writer.Align(8).Resolve(slots.BoneDict);
            SwitchDictCodec.Write(writer, skeleton.Bones);
        }

        WriteBoneUserData(writer, skeleton, boneSlots);
    }

    private static void WriteMatrixLists(SwitchWriter writer, Skeleton skeleton, Slots slots)
    {
        bool modern = writer.Profile.Modern;

        // Older profiles always resolve these pointers, even for empty lists, so an empty list
        // points at the current aligned position; modern profiles leave an empty list's slot
        // unresolved.
        if (!modern || skeleton.MatrixToBoneList.Count > 0)
        {
            writer.Align(8).Resolve(slots.MatrixToBone);
        }
        foreach (ushort index in skeleton.MatrixToBoneList)
        {
            writer.Out.U16(index);
        }

        if (!modern || skeleton.InverseModelMatrices.Count > 0)
        {
            writer.Align(8).Resolve(slots.InverseMatrices);
        }
        foreach (Matrix3x4 matrix in skeleton.InverseModelMatrices)
        {
            foreach (float value in matrix.ToArray())
            {
                writer.Out.F32(value);
            }
        }

        writer.Align(8);
    }

    private static void WriteBoneUserData(SwitchWriter writer, Skeleton skeleton, List<(int Array, int Dict)> boneSlots)
    {
        for (int boneIndex = 0; boneIndex < skeleton.Bones.Count; boneIndex++)
        {
            // A bone with no user data is skipped, so its slot pair stays unresolved.
            ResDict<UserData> userData = skeleton.Bones.Values[boneIndex].UserData;
            if (userData.Count == 0)
            {
                continue;
            }

            // WriteArray returns one slot per entry, and WriteDictAndValues then fills those slots
            // with the values.
            int[] entrySlots = UserDataCodec.WriteArray(writer, userData, boneSlots[boneIndex].Array);
            UserDataCodec.WriteDictAndValues(writer, userData, boneSlots[boneIndex].Dict, entrySlots);
        }
    }

    /// <summary>
    /// Version 8 has its counts at header+60, version 9 and later at header+48, and earlier
    /// versions at header+44.
    /// </summary>
    private static int CountsOffset(SwitchProfile profile) =>
        profile.Version.Major switch
        {
            8 => 60,
            >= 9 => 48,
            _ => 44,
        };

    /// <summary>
    /// A matrix is 12 consecutive little floats of 4 bytes each, so 48 bytes in all.
    /// </summary>
    private static Matrix3x4 ReadMatrix(ByteView view, long at)
    {
        float[] values = new float[12];
        for (int index = 0; index < values.Length; index++)
        {
            values[index] = view.F32(at + index * 4);
        }

        return Matrix3x4.FromArray(values);
    }
}
