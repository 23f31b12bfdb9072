using BfresSharp.Model.Geometry;
using BfresSharp.Switch.IO;

namespace BfresSharp.Switch.Models {
    /// <summary>
    /// Reads and writes Switch cluster meshes.
    /// </summary>
    public static class ClusterMeshCodec {
        public const int Size = 0x50;

        const int BufferInfoWords = 9;
        /// <summary>
        /// The 0x20-byte header block starts after the five leading pointers at 0x08 to 0x28.
        /// </summary>
        const int HeaderAt = 0x30;

        public static ClusterMesh Read(SwitchReader reader, long at) {
            var view = reader.View;
            var cluster = new ClusterMesh {
                Header = view.Slice(at + HeaderAt, 0x20).Span.ToArray()
            };
            // Byte 21 of the header block, at 0x45 in the record, holds the level-of-detail count
            // for both tables.
            var lodCount = cluster.Header[21];

            var geometry = reader.Pointer(at + 0x10);
            var content = reader.Pointer(at + 0x18);
            // The data buffer is read only when the geometry record exists; its first u32 is the
            // byte length.
            if (geometry != 0) {
                cluster.BufferFlags = view.U32(geometry + 4);
                // Content holds an offset relative to the buffer base, not an absolute position.
                var dataAt = reader.BufferBase + (long)view.U64(content);
                cluster.Data = view.Slice(dataAt, view.U32(geometry)).Span.ToArray();
            }

            var offsets = reader.Pointer(at + 0x20);
            var sizes = reader.Pointer(at + 0x28);
            if (offsets != 0) {
                cluster.Offsets = reader.ReadArray(offsets, lodCount, 4, position => view.U32(position));
            }
            if (sizes != 0) {
                cluster.Sizes = reader.ReadArray(sizes, lodCount, 4, position => view.U32(position));
            }
            return cluster;
        }

        /// <summary>
        /// Writes the start of the header and the list pointer after it,
        /// returning every slot the body needs.
        /// </summary>
        public static Slots WriteHeader(SwitchWriter writer, ClusterMesh cluster) {
            // Pointer order here must match the offsets Read uses: 0x00 pool, then 0x08 to 0x28.
            writer.PoolPointer();
            var slots = new Slots(writer.Pointer(), writer.Pointer(), writer.Pointer(), writer.Pointer(), writer.Pointer());
            // Only the first 0x18 header bytes are copied; the last eight are replaced by the list
            // pointer.
            writer.Out.Bytes(cluster.Header.AsSpan(0, 0x18));
            var mark = writer.Position;
            writer.Out.U64(0);
            writer.ListPointerAt(mark);
            return slots;
        }

        public static void WriteBody(SwitchWriter writer, ClusterMesh cluster, Slots slots, uint bufferOffset) {
            // Each block is 8-aligned before its slot is resolved so the pointer targets an
            // aligned start.
            writer.Align(8);
            writer.Resolve(slots.Info);
            // The buffer info area is written as nine zero eight-byte words.
            writer.Out.Zeros(BufferInfoWords * 8);

            writer.Align(8);
            writer.Resolve(slots.SizeRecord);
            // Length first, matching Read's slice length, then flags at +4.
            writer.Out.U32((uint)cluster.Data.Length).U32(cluster.BufferFlags).Zeros(8);
            writer.Align(8);

            writer.Resolve(slots.Offset);
            writer.Out.U64(bufferOffset);

            WriteTable(writer, slots.Offsets, cluster.Offsets);
            WriteTable(writer, slots.Sizes, cluster.Sizes);
        }

        private static void WriteTable(SwitchWriter writer, int slot, uint[] values) {
            // An empty table leaves its slot unresolved, so Read sees zero and skips it.
            if (values.Length == 0) {
                return;
            }
            writer.Align(8);
            writer.Resolve(slot);
            foreach (var value in values) {
                writer.Out.U32(value);
            }
            writer.Align(8);
        }

        /// <summary>
        /// The five slots a cluster writes into, allocated together in
        /// this order.
        /// </summary>
        public readonly record struct Slots(int Info, int SizeRecord, int Offset, int Offsets, int Sizes);
    }
}
