namespace BfresSharp.WiiU.IO;

/// <summary>Every data array in the file, written once and referenced from each use.</summary>
internal sealed class WiiUDataBlocks
{
    /// <summary>
    /// The data section starts and ends on a 0x40 boundary, but only when there is at least one
    /// block.
    /// </summary>
    const int SectionAlignment = 0x40;

    private sealed class Block(ReadOnlyMemory<byte> bytes, Layout layout)
    {
        public List<int> Fields { get; } = [];
        public ReadOnlyMemory<byte> Bytes { get; } = bytes;
        public Layout Layout { get; } = layout;
    }

    private readonly Dictionary<BlockKey, Block> _known = [];
    private readonly List<Block> _blocks = [];

    public void Add(BlockKey key, ReadOnlyMemory<byte> bytes, Layout layout, int field)
    {
        // Blocks with the same key are written once, and every field that refers to one gets the
        // same target.
        if (!_known.TryGetValue(key, out var block))
        {
            block = new Block(bytes, layout);
            _known[key] = block;
            _blocks.Add(block);
        }

        block.Fields.Add(field);
    }

    public void Write(Binary.ByteBuilder o)
    {
        if (_blocks.Count > 0)
        {
            o.Align(SectionAlignment);
        }

        o.Reserve(_blocks.Sum(block => block.Bytes.Length));
        // OrderBy keeps insertion order among blocks of the same rank, so rank 0 blocks come
        // before vertex data.
        foreach (var block in _blocks.OrderBy(block => block.Layout.Rank))
        {
            var position = block.Layout.Position;
            if (position < o.Length)
            {
                if (block.Layout.Alignment != 0)
                {
                    o.Align(block.Layout.Alignment);
                }

                // A block without a fixed position, or whose fixed position lies inside the bytes
                // already written, is appended after aligning; a fixed position at or past the end
                // is kept, so an unchanged file writes back as it was read.
                position = o.Length;
            }

            foreach (var field in block.Fields)
            {
                // Each field stores a relative offset from itself, for example a field at 0x100
                // and data at 0x400 gives 0x300.
                o.SetU32(field, (uint)(position - field));
            }

            o.SetBytes(position, block.Bytes.Span);
            if (block.Layout.PadTo != 0)
            {
                o.Align(block.Layout.PadTo);
            }
        }

        if (_blocks.Count > 0)
        {
            o.Align(SectionAlignment);
        }
    }
}
