using System.Numerics;
using BfresSharp.Binary;
using BfresSharp.Model;
using BfresSharp.Model.Skeleton;
using BfresSharp.Switch.IO;
using BfresSharp.Switch.Common;

namespace BfresSharp.Switch.Models {
	/// <summary>
	/// Reads and writes Switch bones.
	/// </summary>
	public static class BoneCodec {
		/// <summary>
		/// Versions 8.x and 9.x pad the bone before its indices by sixteen
		/// bytes, later versions by eight, earlier ones not at all.
		/// </summary>
		public static int Size(SwitchProfile profile) => 0x50 + Skip(profile);

		/// <summary>
		/// Name and user data sit at fixed offsets; everything from the index block onward moves by
		/// the version padding.
		/// </summary>
		public static Bone Read(SwitchReader reader, long at) {
			var view = reader.View;
			// The first u16 at o is the bone's own index, which is skipped on read because list
			// position gives it.
			var o = at + 0x18 + Skip(reader.Profile);
			return new Bone {
				Name = reader.String(at) ?? "",
				UserData = UserDataCodec.ReadDict(reader, at + 0x10, at + 0x08),
				ParentIndex = (short)view.U16(o + 0x02),
				SmoothMatrixIndex = (short)view.U16(o + 0x04),
				RigidMatrixIndex = (short)view.U16(o + 0x06),
				BillboardIndex = (short)view.U16(o + 0x08),
				RawFlags = view.U32(o + 0x0c),
				Scale = ReadVector3(view, o + 0x10),
				Rotation = new Vector4(view.F32(o + 0x1c), view.F32(o + 0x20), view.F32(o + 0x24), view.F32(o + 0x28)),
				Position = ReadVector3(view, o + 0x2c)
			};
		}

		/// <summary>
		/// Writes the bone records; the caller writes each user-data value
		/// and patches the two slots it returns, keeping this synchronous.
		/// </summary>
		public static List<(int Array, int Dict)> WriteHeaders(SwitchWriter writer, ResDict<Bone> bones) {
			var slots = new List<(int, int)>();
			for (var i = 0; i < bones.Count; i++) {
				var bone = bones.Values[i];
				writer.StringPointer(bone.Name);
				slots.Add((writer.Pointer(), writer.Pointer()));
				// The padding must come exactly here, between the pointers and the indices, to
				// keep Read's offsets valid.
				writer.Out.Zeros(Skip(writer.Profile));
				// The first value is the bone's position in the dictionary, so Values order
				// defines the stored index.
				writer.Out
					.U16((ushort)i)
					.U16((ushort)bone.ParentIndex)
					.U16((ushort)bone.SmoothMatrixIndex)
					.U16((ushort)bone.RigidMatrixIndex)
					.U16((ushort)bone.BillboardIndex)
					.U16((ushort)bone.UserData.Count)
					.U32(bone.RawFlags);
				WriteVector3(writer, bone.Scale);
				writer.Out.F32(bone.Rotation.X).F32(bone.Rotation.Y).F32(bone.Rotation.Z).F32(bone.Rotation.W);
				WriteVector3(writer, bone.Position);
			}
			return slots;
		}

		/// <summary>
		/// Arm order matters: a major of 10 hits "&gt; 9" first, giving 8 bytes; 8 and 9 give 16.
		/// </summary>
		private static int Skip(SwitchProfile profile) => profile.Version.Major switch {
			> 9 => 8,
			>= 8 => 16,
			_ => 0
		};

		private static Vector3 ReadVector3(ByteView view, long at) {
			return new Vector3(view.F32(at), view.F32(at + 4), view.F32(at + 8));
		}

		private static void WriteVector3(SwitchWriter writer, Vector3 value) {
			writer.Out.F32(value.X).F32(value.Y).F32(value.Z);
		}
	}
}
