using BfresSharp.Container;
using BfresSharp.Model;
using BfresSharp.Model.Geometry;

namespace BfresSharp.Switch.Models;

/// <summary>
/// Where each shape's buffers sit in one file's shared BUFF block among its models, computed in a
/// fresh <see cref="ResFile"/>'s order: index data first, cluster geometry, then the vertex
/// streams, each at its buffer's alignment.
/// </summary>
public sealed class SwitchBufferLayout
{
    /// <summary>The page size the whole block is rounded up to.</summary>
    public const int PageSize = 4096;

    private const int Switch2FaceAlignment = 256;
    private const int ClusterAlignment = 256;

    /// <summary>
    /// Reference equality lets two meshes or buffers with equal contents still get separate
    /// offsets.
    /// </summary>
    private readonly Dictionary<Mesh, uint> _faces = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<ClusterMesh, uint> _clusters = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<VertexBuffer, uint> _streams = new(ReferenceEqualityComparer.Instance);

    public SwitchBufferLayout(ResFile file)
    {
        long cursor = 0;
        // Index data aligns to 256 bytes on Switch2 and to 8 bytes otherwise.
        int faceAlignment = file.Platform == BfresPlatform.Switch2 ? Switch2FaceAlignment : 8;

        // Meshes are laid out in model, shape, mesh order; writers must walk the same order.
        foreach (Mesh mesh in file.Models.Values.SelectMany(model => model.Shapes.Values).SelectMany(shape => shape.Meshes))
        {
            cursor = Align(cursor, faceAlignment);
            _faces[mesh] = (uint)cursor;
            cursor += mesh.IndexData.Length;
        }

        // Clusters start after this end, which is rounded up again to 256 below.
        IndexSize = Align(cursor, faceAlignment);

        foreach (ClusterMesh cluster in file.Models.Values
            .SelectMany(model => model.Shapes.Values)
            .Select(shape => shape.Cluster)
            .OfType<ClusterMesh>())
        {
            // Clusters always start at 256 bytes, so with 100 bytes of indices and 8-byte
            // alignment the first cluster lands at 256.
            cursor = Align(Math.Max(cursor, IndexSize), ClusterAlignment);
            _clusters[cluster] = (uint)cursor;
            cursor += cluster.Data.Length;
        }

        if (_clusters.Count > 0)
        {
            // With clusters, the index region grows to cover them, so vertex streams start after
            // the clusters.
            IndexSize = Align(cursor, faceAlignment);
        }

        cursor = IndexSize;
        foreach (VertexBuffer buffer in file.Models.Values
            .SelectMany(model => model.VertexBuffers)
            .Where(buffer => !buffer.IsBlank))
        {
            // The recorded offset is the aligned start of the buffer's first stream; later streams
            // are each realigned, as BuildInto repeats.
            _streams[buffer] = (uint)Align(cursor, buffer.GpuBufferAlignment);
            foreach (VertexStream stream in buffer.Streams)
            {
                cursor = Align(cursor, buffer.GpuBufferAlignment) + stream.Data.Length;
            }
        }

        // The whole block is rounded up to a page, so 5000 bytes of data give a TotalSize of 8192.
        TotalSize = Align(cursor, PageSize);
        // With no vertex streams, the split point falls back to the end of the index data.
        SplitAt = _streams.Count > 0 ? _streams.Values.Min() : IndexSize;
        Models = file.Models;
    }

    /// <summary>The file's models; the buffer block is filled across them in order.</summary>
    public ResDict<ResModel> Models { get; }

    /// <summary>Where the index and cluster data end, aligned.</summary>
    public long IndexSize { get; }

    /// <summary>The whole block's length, rounded up to a whole page.</summary>
    public long TotalSize { get; }

    /// <summary>Where the first vertex stream starts, or the index size when there are none.</summary>
    public long SplitAt { get; }

    /// <summary>
    /// Only a file with no index, cluster or stream data has a zero total, since any data rounds up
    /// to at least one page.
    /// </summary>
    public bool IsEmpty => TotalSize == 0;

    /// <summary>The offset of a mesh's index data.</summary>
    public uint FaceOffset(Mesh mesh) => _faces[mesh];

    /// <summary>
    /// A blank buffer has no entry and gets offset 0, while the other lookups throw for unknown
    /// keys.
    /// </summary>
    public uint StreamOffset(VertexBuffer buffer) => _streams.GetValueOrDefault(buffer);

    public uint ClusterOffset(ClusterMesh cluster) => _clusters[cluster];

    public bool HasClusters => _clusters.Count > 0;

    /// <summary>Writes every mesh's index data, every cluster and every vertex stream at its offset.</summary>
    public void BuildInto(Span<byte> bytes)
    {
        foreach ((Mesh mesh, uint offset) in _faces)
        {
            mesh.IndexData.Span.CopyTo(bytes.Slice((int)offset));
        }

        foreach ((ClusterMesh cluster, uint offset) in _clusters)
        {
            cluster.Data.CopyTo(bytes.Slice((int)offset));
        }

        foreach (VertexBuffer buffer in Models.Values
            .SelectMany(model => model.VertexBuffers)
            .Where(buffer => !buffer.IsBlank))
        {
            long offset = _streams[buffer];
            foreach (VertexStream stream in buffer.Streams)
            {
                offset = Align(offset, buffer.GpuBufferAlignment);
                stream.Data.Span.CopyTo(bytes.Slice((int)offset));
                offset += stream.Data.Length;
            }
        }
    }

    private static long Align(long value, int alignment) =>
        alignment > 1 ? (value + alignment - 1) / alignment * alignment : value;
}
