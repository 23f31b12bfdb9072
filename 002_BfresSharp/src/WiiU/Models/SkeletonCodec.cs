/*
 * Reads and writes the FSKL skeleton block: its bones, the matrix-to-bone index list and the
 * inverse model matrices. Read rejects files older than 3.4 and sizes both arrays from the smooth
 * and rigid matrix counts in the header. Write emits the header fields, then the bone dictionary
 * and bone list slots, then the two arrays. It finishes with Place for the deferred data and each
 * bone's user data.
 */
using BfresSharp.Binary;
using BfresSharp.Errors;
using BfresSharp.Model;
using BfresSharp.Model.Skeleton;
using BfresSharp.WiiU.IO;

namespace BfresSharp.WiiU.Models;

/// <summary>
/// Skeleton block. Versions before 3.4 are unsupported.
/// </summary>
public static class SkeletonCodec
{
    private const uint MinVersion = 0x03040000;

    public static Skeleton Read(WiiUReader reader, long at)
    {
        if (!reader.AtLeast(MinVersion))
        {
            throw new BfresUnsupportedException("Skeletons before version 3.4 are not supported yet", at);
        }

        ByteView view = reader.View;
        int inverseCount = view.U16(at + 10);
        // The index list covers smooth then rigid matrices, but only smooth matrices have
        // inverses: 3 smooth and 5 rigid give 8 indices and 3 matrices.
        int indexCount = inverseCount + view.U16(at + 12);
        var skeleton = new Skeleton
        {
            RawFlags = view.U32(at + 4),
            Bones = reader.ReadDict(at + 16, (offset) => BoneCodec.Read(reader, offset)),
        };
        long toBone = reader.Offset(at + 24);
        long inverse = reader.Offset(at + 28);
        if (toBone != 0)
        {
            skeleton.MatrixToBoneList = Enumerable.Range(0, indexCount).Select(index => view.U16(toBone + (index * 2))).ToList();
        }
        if (inverse != 0)
        {
            // Each inverse matrix is 12 floats, so consecutive matrices are 48 bytes apart.
            skeleton.InverseModelMatrices = Enumerable.Range(0, inverseCount).Select(index => ReadMatrix(view, inverse + (index * 48))).ToList();
        }
        return skeleton;
    }

    public static void Write(WiiUWriter writer, Skeleton skeleton, int index)
    {
        ByteBuilder b = writer.Out;
        // Offsets 10 and 12 take the smooth and rigid counts that Read uses to size the arrays,
        // and the final zero pads to 16.
        b.Bytes("FSKL"u8)
            .U32(skeleton.RawFlags)
            .U16((ushort)skeleton.Bones.Count)
            .U16((ushort)skeleton.NumSmoothMatrices)
            .U16((ushort)skeleton.NumRigidMatrices)
            .U16(0);
        writer.Dict(skeleton.Bones, (bone, boneIndex) => BoneCodec.Write(writer, bone, boneIndex));
        writer.List(skeleton.Bones.Values, (bone, boneIndex) => BoneCodec.Write(writer, bone, boneIndex), pointWhenEmpty: false);
        object? indices = writer.Array(() =>
        {
            foreach (ushort value in skeleton.MatrixToBoneList)
            {
                b.U16(value);
            }
        });
        object? inverse = writer.Array(() =>
        {
            foreach (Matrix3x4 matrix in skeleton.InverseModelMatrices)
            {
                foreach (float value in matrix.ToArray())
                {
                    b.F32(value);
                }
            }
        });
        // This trailing zero word follows the array slots at 24 and 28.
        b.U32(0);

        writer.Place(skeleton.Bones.Values, indices, inverse, skeleton.Bones);
        foreach (Bone bone in skeleton.Bones.Values)
        {
            writer.PlaceAll(bone.UserData);
        }
    }

    private static Matrix3x4 ReadMatrix(ByteView view, long at)
    {
        var values = new float[12];
        for (int i = 0; i < values.Length; i++)
        {
            values[i] = view.F32(at + (i * 4));
        }
        return Matrix3x4.FromArray(values);
    }
}
