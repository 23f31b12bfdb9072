/*
 * Parses a big-endian Wii U resource file into a ResFile. The common header is checked for
 * platform, byte order, a minimum version and room for the full 0x6C-byte header. A WiiUReader
 * over the same bytes then reads the name and each section dictionary from its slot in the offset
 * table at 0x20, passing each entry's offset to its codec. The shape and scene animation slots
 * must be zero, so a file with either section fails only after every other section has been read.
 */
using BfresSharp.Binary;
using BfresSharp.Container;
using BfresSharp.Errors;
using BfresSharp.Model;
using BfresSharp.Model.Texture;
using BfresSharp.WiiU.Animation;
using BfresSharp.WiiU.Common;
using BfresSharp.WiiU.Models;
using BfresSharp.WiiU.Texture;

namespace BfresSharp.WiiU.IO;

/// <summary>A Wii U <c>.bfres</c> file.</summary>
public static class WiiUFileReader
{
    private const uint MinVersion = 0x02040000;
    private const int HeaderSize = 0x6C;
    private const int DictBase = 0x20;

    public static ResFile Read(ReadOnlyMemory<byte> data)
    {
        var header = BfresHeaderReader.Read(data);
        if (header.Platform is not BfresPlatform.WiiU || header.ByteOrder != ByteOrder.Big)
        {
            throw new BfresFormatException("Not a big-endian Wii U file");
        }

        // A buffer shorter than the 0x6C-byte header gets the same unsupported-version exception
        // as an old version.
        if (header.Version.Raw < MinVersion || data.Length < HeaderSize)
        {
            throw new BfresUnsupportedException($"Wii U version {header.Version} is not supported");
        }

        var reader = new WiiUReader(new ByteView(data, ByteOrder.Big), header.Version.Raw);

        // The slots run from Models at 0x20 to MatVisibilityAnims at 0x40, then shape at 0x44,
        // scene at 0x48 and ExternalFiles at 0x4C, so the order here differs from slot order.
        var file = new ResFile
        {
            Platform = BfresPlatform.WiiU,
            Version = header.Version,
            DataAlignment = header.DataAlignment,
            Name = reader.String(0x14) ?? "",
            Models = reader.ReadDict(DictBase, at => ModelCodec.Read(reader, at)),
            Textures = reader.ReadDict(DictBase + 4, at => TextureCodec.Read(reader, at)),
            ExternalFiles = reader.ReadDict(DictBase + 0x2C, at => ExternalFileCodec.Read(reader, at)),
            SkeletalAnims = reader.ReadDict(DictBase + 8, at => SkeletalAnimCodec.Read(reader, at)),
            ShaderParamAnims = reader.ReadDict(DictBase + 0x0C, at => MaterialAnimCodec.ReadParam(reader, at)),
            ColorAnims = reader.ReadDict(DictBase + 0x10, at => MaterialAnimCodec.ReadParam(reader, at)),
            TexSrtAnims = reader.ReadDict(DictBase + 0x14, at => MaterialAnimCodec.ReadParam(reader, at)),
            TexPatternAnims = reader.ReadDict(DictBase + 0x18, at => MaterialAnimCodec.ReadPattern(reader, at)),
            VisibilityAnims = reader.ReadDict(DictBase + 0x1C, at => VisibilityAnimCodec.Read(reader, at)),
            MatVisibilityAnims = reader.ReadDict(DictBase + 0x20, at => VisibilityAnimCodec.Read(reader, at)),
        };

        RequireEmpty(reader, DictBase + 0x24, "shape animations");
        RequireEmpty(reader, DictBase + 0x28, "scene animations");
        return file;
    }

    private static void RequireEmpty(WiiUReader reader, int offsetAt, string what)
    {
        // Any nonzero offset is taken to mean the section is present.
        if (reader.Offset(offsetAt) != 0)
        {
            throw new BfresUnsupportedException($"Reading {what} is not supported yet", offsetAt);
        }
    }
}
