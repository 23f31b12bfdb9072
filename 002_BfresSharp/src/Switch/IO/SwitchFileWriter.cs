/*
 * Serializes a ResFile into the version 0.5 or 0.9 BFRES byte layout in one forward pass over a
 * SwitchWriter, going back to patch slots whose targets are only known later. WriteHeader emits
 * the root header and returns the offsets of its pointer, size and count slots as a RootSlots
 * record. Build then writes, in a fixed order, the section headers, buffer info, external file
 * entries, dictionaries, section bodies and the string pool. Finish appends buffer data, the
 * memory pool, external file data and the relocation table. Finally it patches block links, the
 * table offset and the file size.
 */
using BfresSharp.Binary;
using BfresSharp.Container;
using BfresSharp.Errors;
using BfresSharp.Model;
using BfresSharp.Switch.Animation;
using BfresSharp.Switch.Common;
using BfresSharp.Switch.Models;
using BfresSharp.Switch.Relocation;

namespace BfresSharp.Switch.IO;

/// <summary>Writes version 0.5 and version 0.9 BFRES files.</summary>
public static class SwitchFileWriter
{
    private const int BufferInfoSize = 32;
    private const int BlockOffsetField = 22;

    /// <summary>Slack for relocation pointers the tables add after the counts are summed.</summary>
    private const int RelocationRoom = 64 * 1024;

    /// <summary>Serializes a file back to the version 0.5 / 0.9 byte layout.</summary>
    public static byte[] Write(ResFile file) => Build(file).ToArray();

    /// <summary>
    /// Writes the same bytes as the array overload, streaming the builder's written content into
    /// the destination.
    /// </summary>
    public static void Write(ResFile file, Stream destination) => destination.Write(Build(file).Written);

    private static ByteBuilder Build(ResFile file)
    {
        // Files holding any external string hashes are rejected before anything is written, so no
        // partial output is produced.
        if (file.ExternalStringHashes.Count > 0)
        {
            throw new BfresUnsupportedException("Writing a file of external string hashes is not supported");
        }

        var writer = new SwitchWriter(SwitchProfile.For(file.Version));
        var layout = new SwitchBufferLayout(file);
        RootSlots root = WriteHeader(writer, file, layout);

        if (file.Models.Count > 0)
        {
            writer.Resolve(root.Models);
        }
        // Header slot lists stay index-aligned with each dictionary's Values, which is what lets
        // the body loops below pair them by position.
        var models = file.Models.Values.Select((model) => ModelCodec.WriteHeader(writer, model)).ToList();
        if (file.SkeletalAnims.Count > 0)
        {
            writer.Resolve(root.SkeletalAnims);
        }
        var skeletalAnims = file.SkeletalAnims.Values.Select((anim) => SkeletalAnimCodec.WriteHeader(writer, anim)).ToList();
        if (file.MaterialAnims.Count > 0)
        {
            writer.Resolve(root.MaterialAnims);
        }
        var materialAnims = file.MaterialAnims.Values.Select((anim) => MaterialAnimCodec.WriteHeader(writer, anim)).ToList();
        if (file.VisibilityAnims.Count > 0)
        {
            writer.Resolve(root.VisibilityAnims);
        }
        var visibilityAnims = file.VisibilityAnims.Values.Select((anim) => VisibilityAnimCodec.WriteHeader(writer, anim)).ToList();
        if (file.ShapeAnims.Count > 0)
        {
            writer.Resolve(root.ShapeAnims);
        }
        var shapeAnims = file.ShapeAnims.Values.Select((anim) => ShapeAnimCodec.WriteHeader(writer, anim)).ToList();

        // Buffer info goes after every section header and before the external file entries, so
        // moving it shifts every later offset.
        int bufferData = WriteBufferInfo(writer, root, layout, file, models);
        if (file.ExternalFiles.Count > 0)
        {
            writer.Align(8).Resolve(root.ExternalFiles);
        }
        int[] externalSlots = ExternalFileCodec.WriteEntries(writer, file.ExternalFiles);

        WriteDictionary(writer, root.ModelDict, file.Models);
        WriteDictionary(writer, root.SkeletalAnimDict, file.SkeletalAnims);
        WriteDictionary(writer, root.MaterialAnimDict, file.MaterialAnims);
        WriteDictionary(writer, root.VisibilityAnimDict, file.VisibilityAnims);
        WriteDictionary(writer, root.ShapeAnimDict, file.ShapeAnims);
        WriteDictionary(writer, root.ExternalFileDict, file.ExternalFiles);

        for (int i = 0; i < models.Count; i++)
        {
            ModelCodec.WriteBody(writer, file.Models.Values[i], models[i], layout);
        }
        for (int i = 0; i < skeletalAnims.Count; i++)
        {
            SkeletalAnimCodec.WriteBody(writer, file.SkeletalAnims.Values[i], skeletalAnims[i]);
        }
        for (int i = 0; i < visibilityAnims.Count; i++)
        {
            VisibilityAnimCodec.WriteBody(writer, file.VisibilityAnims.Values[i], visibilityAnims[i]);
        }
        for (int i = 0; i < shapeAnims.Count; i++)
        {
            ShapeAnimCodec.WriteBody(writer, file.ShapeAnims.Values[i], shapeAnims[i]);
        }
        // Material animation bodies come last even though their headers follow the skeletal ones;
        // reordering these loops changes the byte layout.
        for (int i = 0; i < materialAnims.Count; i++)
        {
            MaterialAnimCodec.WriteBody(writer, file.MaterialAnims.Values[i], materialAnims[i]);
        }

        // The string pool must follow every body, since bodies may still register strings through
        // the writer.
        WriteStringPool(writer, file, root);
        return Finish(writer, file, root, layout, bufferData, externalSlots);
    }

    private static RootSlots WriteHeader(SwitchWriter writer, ResFile file, SwitchBufferLayout layout)
    {
        ByteBuilder output = writer.Out;
        // These fields take 8 + 4 + 2 + 1 + 1 = 16 bytes, so the name slot sits at 16, the flag at
        // 20, the zero U16 at 22 (BlockOffsetField), the table offset at 24 and the file size at
        // 28.
        output.Bytes("FRES    "u8).U32(file.Version.Raw).U16(0xFEFF).U8(file.Alignment).U8(file.TargetAddressSize);
        int nameOffsetAt = writer.Position;
        output.U32(0).U16(file.Flag).U16(0);
        int tableOffsetAt = writer.Position;
        output.U32(0);
        int fileSizeAt = writer.Position;
        output.U32(0);
        writer.StringPointer(file.Name);
        int models = SectionArray(writer, file.Models.Count > 0);
        int modelDict = writer.Pointer();
        // The modern profile inserts four U64 values taken from file.Reserved at byte offsets 0,
        // 8, 16 and 24, so Reserved must hold at least 32 bytes or BitConverter throws.
        if (writer.Profile.Modern)
        {
            for (int i = 0; i < 4; i++)
            {
                writer.Unlisted(BitConverter.ToUInt64(file.Reserved, i * 8));
            }
        }
        int skeletalAnims = SectionArray(writer, file.SkeletalAnims.Count > 0);
        int skeletalAnimDict = writer.Pointer();
        int materialAnims = SectionArray(writer, file.MaterialAnims.Count > 0);
        int materialAnimDict = writer.Pointer();
        int visibilityAnims = SectionArray(writer, file.VisibilityAnims.Count > 0);
        int visibilityAnimDict = writer.Pointer();
        int shapeAnims = SectionArray(writer, file.ShapeAnims.Count > 0);
        int shapeAnimDict = writer.Pointer();
        // This array and dictionary pair matches the scene animation count written as zero below;
        // passing false keeps the legacy array slot a plain zero.
        SectionArray(writer, false);
        writer.Pointer();
        // The memory pool slot has three forms: a pool pointer when buffers exist, an ordinary
        // pointer for modern non-Switch2 files, otherwise a raw zero.
        if (!layout.IsEmpty)
        {
            writer.PoolPointer();
        }
        else if (writer.Profile.Modern && file.Platform != BfresPlatform.Switch2)
        {
            writer.Pointer();
        }
        else
        {
            writer.Unlisted(0);
        }
        // With no buffers the root gets a raw zero here, so the legacy empty info block written
        // later is laid down in place without a root pointer to it.
        int bufferInfo = layout.IsEmpty ? writer.Unlisted(0) : writer.Pointer();
        int externalFiles = SectionArray(writer, file.ExternalFiles.Count > 0);
        int externalFileDict = writer.Pointer();
        writer.Unlisted(0);
        int stringTable = writer.Pointer();
        int poolSizeAt = writer.Position;
        // This U32 is the pool-size slot recorded as poolSizeAt. WriteStringPool patches it once the
        // pool is written.
        output.U32(0)
            .U16((ushort)file.Models.Count);
        // The modern profile has two extra zero U16 fields between the model count and the
        // skeletal animation count.
        if (writer.Profile.Modern)
        {
            output.U16(0).U16(0);
        }
        output.U16((ushort)file.SkeletalAnims.Count)
            .U16((ushort)file.MaterialAnims.Count)
            .U16((ushort)file.VisibilityAnims.Count)
            .U16((ushort)file.ShapeAnims.Count)
            .U16(0) // scene animations
            .U16((ushort)file.ExternalFiles.Count);
        if (writer.Profile.Modern)
        {
            output.U8(file.ExternalFlags).U8(file.SavedFlags);
        }
        else
        {
            output.Zeros(6);
        }
        return new RootSlots(
            nameOffsetAt, tableOffsetAt, fileSizeAt,
            models, modelDict, skeletalAnims, skeletalAnimDict,
            materialAnims, materialAnimDict, visibilityAnims, visibilityAnimDict,
            shapeAnims, shapeAnimDict, bufferInfo, externalFiles, externalFileDict,
            stringTable, poolSizeAt);
    }

    /// <summary>Sections without a list pointer carry a zero the way the tool leaves theirs.</summary>
    private static int SectionArray(SwitchWriter writer, bool present)
    {
        // Modern files get a pointer slot for every section array, even an empty one; legacy files
        // get one only when the section has entries.
        return writer.Profile.Modern || present ? writer.Pointer() : writer.Unlisted(0);
    }

    private static void WriteDictionary<T>(SwitchWriter writer, int slot, ResDict<T> dict)
    {
        // An empty dictionary writes nothing, not even alignment padding, and its root slot stays
        // unresolved.
        if (dict.Count == 0)
        {
            return;
        }
        writer.Align(8).Resolve(slot);
        SwitchDictCodec.Write(writer, dict);
    }

    /// <summary>Returns the slot buffer data attaches to, or zero when the file has none.</summary>
    private static int WriteBufferInfo(SwitchWriter writer, RootSlots root, SwitchBufferLayout layout,
                                       ResFile file, List<ModelCodec.Slots> models)
    {
        // When the model layout has an extension, the buffer info fields are written into the
        // first model's extension area rather than into a separate block.
        if (!layout.IsEmpty && new ModelLayout(writer.Profile).HasExtension)
        {
            // Only the first model carries the information the buffer data reads back.
            int info = models[0].ExtensionAt;
            writer.ResolveTo(root.BufferInfo, info);
            writer.Out.SetU32(info, file.BufferInfoKind);
            writer.Out.SetU32(info + 4, (uint)layout.TotalSize);
            writer.ListPointerAt(info + 8);
            // The returned offset is the buffer-data pointer slot that ResolveBuffers later aims
            // at the page-aligned buffer data.
            return info + 8;
        }
        if (layout.IsEmpty)
        {
            // Version 0.5 keeps an empty info block; 0.9 omits it.
            if (!writer.Profile.Modern)
            {
                writer.Out.U32(file.BufferInfoKind).Zeros(BufferInfoSize - 4);
            }
            return 0;
        }
        // In a separate block the 16 subtracted below covers the kind, the size and the pointer
        // slot, so the block fills BufferInfoSize bytes.
        writer.Resolve(root.BufferInfo);
        writer.Out.U32(file.BufferInfoKind).U32((uint)layout.TotalSize);
        int at = writer.Pointer();
        writer.Out.Zeros(BufferInfoSize - 16);
        return at;
    }

    private static int WriteStringPool(SwitchWriter writer, ResFile file, RootSlots root)
    {
        writer.Align(8);

        int at = writer.Position;
        writer.Out.Bytes("_STR"u8);
        writer.Block();
        // The pool size is filled in afterwards.
        writer.Out.U32((uint)writer.Strings.Keys.Count((text) => text.Length > 0));
        writer.Resolve(root.StringTable);
        Dictionary<string, int> pool = writer.WriteStringPool(file.StringOrder);
        // The stored size runs from the "_STR" magic to the end of the pool, so it includes the
        // magic.
        writer.Out.SetU32(root.PoolSizeAt, (uint)(writer.Position - at));
        // The name field points two bytes past the pool entry offset; file.Name must be among the
        // written strings or the dictionary lookup throws.
        writer.Out.SetU32(root.NameOffsetAt, (uint)(pool[file.Name] + 2));
        return at;
    }

    private static ByteBuilder Finish(SwitchWriter writer, ResFile file, RootSlots root,
                                      SwitchBufferLayout layout, int bufferData, int[] externalSlots)
    {
        int dataAt = writer.Position;
        // Capacity for the whole tail is requested up front, before the bulk buffer and external
        // data are appended.
        writer.Out.Reserve(TailSize(file, layout));
        long bufferBase = 0;
        long poolAt = 0;
        if (!layout.IsEmpty)
        {
            // Buffer data starts on a page boundary; Claim hands BuildInto a span of exactly
            // TotalSize bytes to fill in place, followed by a zeroed memory pool.
            writer.Align(SwitchBufferLayout.PageSize);
            bufferBase = writer.Position;
            layout.BuildInto(writer.Out.Claim((int)layout.TotalSize));
            poolAt = writer.Position;
            writer.Out.Zeros(SwitchSectionBuilder.MemoryPoolSize);
            ResolveBuffers(writer, bufferData, bufferBase, poolAt);
        }
        // externalAt stays 0 when there are no external files and is passed that way as a section
        // bound.
        long externalAt = file.ExternalFiles.Count == 0 ? 0 :
            ExternalFileCodec.WriteData(writer, file.ExternalFiles, externalSlots, SwitchBufferLayout.PageSize);
        writer.Align(ExternalFileCodec.TailAlignment(file.ExternalFiles, SwitchBufferLayout.PageSize));

        int tableAt = writer.Position;
        // The bounds split the output into header data, buffer data, pool, external data and table
        // regions for the relocation sections.
        List<RelocationSection> sections = SwitchSectionBuilder.Build(writer, file, layout, new SectionBounds(
            dataAt, bufferBase, poolAt, externalAt, tableAt));
        writer.Out.Bytes(new RelocationTable(sections).ToBytes((uint)tableAt));
        PatchBlocks(writer, tableAt);
        // The table offset and file size are patched last; the size is the final position,
        // including the relocation table.
        writer.Out.SetU32(root.TableOffsetAt, (uint)tableAt);
        writer.Out.SetU32(root.FileSizeAt, (uint)writer.Position);
        return writer.Out;
    }

    /// <summary>How much room the data after the string pool can need at most.</summary>
    private static int TailSize(ResFile file, SwitchBufferLayout layout)
    {
        long externalSize = file.ExternalFiles.Values.Sum((external) => external.Data.Length + 4096L);
        // For a 10000-byte layout and one 500-byte external file: external = 4596, claimed = 10000
        // + 288 + 4096 + 4596 = 18980, and the result is 18980 + 65536 = 84516.
        long claimed = layout.TotalSize + 288L + 4096L + externalSize;
        // The clamp keeps the cast to int in range for very large inputs.
        return (int)Math.Min(0x3FFFFFFFL, claimed + RelocationRoom);
    }

    private static void ResolveBuffers(SwitchWriter writer, int bufferData, long bufferBase, long poolAt)
    {
        // Every slot registered through PoolPointer is aimed at the memory pool that follows the
        // buffer data.
        foreach (int slot in writer.PoolSlots)
        {
            writer.ResolveTo(slot, poolAt);
        }
        writer.ResolveTo(bufferData, bufferBase);
    }

    /// <summary>Each block points to the next; the last one's size runs to the table.</summary>
    private static void PatchBlocks(SwitchWriter writer, int tableAt)
    {
        List<int> blocks = writer.BlockPositions;
        // Recorded block positions lie four bytes past each block's magic, so subtracting 4 gives
        // the block start stored in the header field at offset 22.
        writer.Out.SetU16(BlockOffsetField, (ushort)(blocks[0] - 4));
        for (int i = 0; i < blocks.Count; i++)
        {
            bool last = i == blocks.Count - 1;
            // With blocks at 0x1004 and 0x2004 and the table at 0x3000, the first size is 0x2000 -
            // 0x1000 = 0x1000 and the last is 0x3000 - 0x2000 = 0x1000.
            uint size = (uint)((last ? tableAt : blocks[i + 1] - 4) - (blocks[i] - 4));
            // The U32 is the distance to the next block and is 0 for the last; the U64 always
            // holds the block size.
            writer.Out.SetU32(blocks[i], last ? 0 : size);
            writer.Out.SetU64(blocks[i] + 4, size);
        }
    }

    /// <summary>The pointer slots and counts of the root header, by offset.</summary>
    private sealed record RootSlots(
        int NameOffsetAt, int TableOffsetAt, int FileSizeAt,
        int Models, int ModelDict,
        int SkeletalAnims, int SkeletalAnimDict,
        int MaterialAnims, int MaterialAnimDict,
        int VisibilityAnims, int VisibilityAnimDict,
        int ShapeAnims, int ShapeAnimDict,
        int BufferInfo,
        int ExternalFiles, int ExternalFileDict,
        int StringTable, int PoolSizeAt);
}
