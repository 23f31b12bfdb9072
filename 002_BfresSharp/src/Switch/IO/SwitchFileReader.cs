using BfresSharp.Binary;
using BfresSharp.Container;
using BfresSharp.Errors;
using BfresSharp.Model;
using BfresSharp.Switch.Animation;
using BfresSharp.Switch.Common;
using BfresSharp.Switch.Models;

namespace BfresSharp.Switch.IO;

/// <summary>
/// Reads a Switch file into a <see cref="ResFile"/>.
/// </summary>
public static class SwitchFileReader
{
    /// <summary>Reads the file data.</summary>
    public static ResFile Read(ReadOnlyMemory<byte> data)
    {
        // The header is read before the layout profile can be chosen, since the profile depends on
        // its version.
        BfresHeader header = BfresHeaderReader.Read(data);
        if (!BfresPlatforms.UsesSwitchLayout(header.Platform))
        {
            throw new BfresFormatException("Not a Switch file");
        }

        SwitchProfile profile = SwitchProfile.For(header.Version);
        var reader = new SwitchReader(new ByteView(data, ByteOrder.Little), profile);
        var layout = new SwitchRootLayout(profile);

        ByteView view = reader.View;

        var file = new ResFile
        {
            Platform = header.Platform,
            Version = header.Version,
            Alignment = view.U8(0x0E),
            TargetAddressSize = view.U8(0x0F),
            Flag = view.U16(0x14),
            Name = reader.String(SwitchRootLayout.Name) ?? "",
        };

        // The string table holds every name, packed in order.
        long stringTable = reader.Pointer(layout.StringTable);
        if (stringTable != 0)
        {
            // The pool is read only when the pointer is set; a zero pointer leaves the string
            // order untouched.
            file.StringOrder = reader.StringPool(stringTable, view.U32(layout.StringPoolSize));
        }

        // The reserved bytes and the saved flags are only read from a modern format.
        if (profile.Modern)
        {
            file.Reserved = view.Slice(layout.Reserved, SwitchRootLayout.ReservedLength).Span.ToArray();
            file.ExternalFlags = view.U8(layout.Flags);
            file.SavedFlags = view.U8(layout.Flags + 1);
        }

        // The buffer information is a pointer, so it is null when the file has none.
        long bufferInfo = reader.Pointer(layout.BufferInfo);
        if (bufferInfo != 0)
        {
            // The buffer base must be set before any model is read, since vertex streams are
            // placed relative to it.
            reader.BufferBase = (long)view.U64(bufferInfo + 8);
            file.BufferInfoKind = view.U32(bufferInfo);
        }

        file.Models = reader.ReadDict(SwitchRootLayout.ModelDict, SwitchRootLayout.Models, ModelCodec.Size(profile), at => ModelCodec.Read(reader, at));

        file.SkeletalAnims = reader.ReadDict(layout.SkeletalAnims + 8, layout.SkeletalAnims, SkeletalAnimCodec.Size(profile), at => SkeletalAnimCodec.Read(reader, at));
        file.MaterialAnims = reader.ReadDict(layout.MaterialAnims + 8, layout.MaterialAnims, MaterialAnimCodec.Size(profile), at => MaterialAnimCodec.Read(reader, at));
        file.VisibilityAnims = reader.ReadDict(layout.BoneVisibilityAnims + 8, layout.BoneVisibilityAnims, VisibilityAnimCodec.Size(profile), at => VisibilityAnimCodec.Read(reader, at));
        file.ShapeAnims = reader.ReadDict(layout.ShapeAnims + 8, layout.ShapeAnims, ShapeAnimCodec.Size(profile), at => ShapeAnimCodec.Read(reader, at));

        // The scene animations are not read yet, so they have to be empty.
        RequireEmpty(reader, layout.SceneAnims, view.U16(layout.AnimCounts + 8), "scene animations");

        // Flag 4 selects hash entries of 8 bytes in place of external file records of 0x10 bytes;
        // on a legacy format the flags are never read, so records are always used.
        if ((file.ExternalFlags & 4) != 0)
        {
            file.ExternalStringHashes = reader.ReadDict(layout.ExternalFiles + 8, layout.ExternalFiles, 8, at => view.U64(at));
        }
        else
        {
            file.ExternalFiles = reader.ReadDict(layout.ExternalFiles + 8, layout.ExternalFiles, ExternalFileCodec.Size, at => ExternalFileCodec.Read(reader, at));
        }

        return file;
    }

    /// <summary>Raises an error if a list still has entries.</summary>
    private static void RequireEmpty(SwitchReader reader, int pointerAt, int count, string what)
    {
        if (count != 0 || reader.Pointer(pointerAt) != 0)
        {
            throw new BfresUnsupportedException($"Reading {what} is not supported yet", pointerAt);
        }
    }
}
