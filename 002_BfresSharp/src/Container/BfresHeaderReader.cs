using System;
using System.Diagnostics.CodeAnalysis;
using BfresSharp.Binary;
using BfresSharp.Errors;

namespace BfresSharp.Container;

/// <summary>
/// Recognizes a resource header. Every platform opens with the same magic,
/// but the length, byte order, alignment, version width, and where the
/// later offsets live all depend on the platform.
/// </summary>
public static class BfresHeaderReader
{
    /// <summary>
    /// The length of the Switch header.
    /// </summary>
    private const int SwitchHeaderLength = 32;

    /// <summary>
    /// The length of the Wii U header.
    /// </summary>
    private const int WiiUHeaderLength = 20;

    /// <summary>
    /// The largest alignment shift a header may carry.
    /// </summary>
    private const int MaxAlignmentShift = 31;

    /// <summary>
    /// Decodes the header, failing loudly when the data is not a resource or
    /// is shorter than its own layout promises.
    /// </summary>
    /// <exception cref="BfresFormatException">Thrown when the magic, byte order mark, or size is wrong.</exception>
    public static BfresHeader Read(ReadOnlyMemory<byte> data)
    {
        // Every null result from Parse comes with a message, so the exception always carries a
        // reason.
        BfresHeader? header = Parse(data, out string? error);
        return header ?? throw new BfresFormatException(error);
    }

    /// <summary>
    /// Decodes the header when the data is a resource, returning false for
    /// anything else. This is how a caller sniffs an arbitrary byte stream.
    /// </summary>
    public static bool TryRead(ReadOnlyMemory<byte> data, [NotNullWhen(true)] out BfresHeader? header)
    {
        // The reason is discarded here. Only whether a header was found is reported.
        header = Parse(data, out _);
        return header is not null;
    }

    /// <summary>
    /// Parses the header, reporting why a resource could not be recognized.
    /// </summary>
    private static BfresHeader? Parse(ReadOnlyMemory<byte> data, out string? error)
    {
        error = null;
        // The order here is a placeholder. The magic and the four-space check compare raw bytes,
        // which no byte order affects.
        ByteView view = new(data, ByteOrder.Little);
        if (!view.StartsWith(0, "FRES"u8))
        {
            error = "Data does not start with the FRES magic";
            return null;
        }

        // Four spaces follow the magic on the Switches, where Wii U puts its
        // version. The byte order mark then sits at different offsets too.
        return view.StartsWith(4, "    "u8) ? ParseSwitch(view, out error) : ParseWiiU(view, out error);
    }

    /// <summary>
    /// Decodes the thirty-two-byte Switch header. The platform is decided by
    /// the version here once, leaving the readers free to branch on the parts
    /// that differ between the generations.
    /// </summary>
    private static BfresHeader? ParseSwitch(ByteView view, out string? error)
    {
        error = null;
        // The length is checked before any read, so a short stream yields a failure instead of the
        // exception ByteView throws. This keeps TryRead from throwing.
        if (view.Length < SwitchHeaderLength)
        {
            return Fail($"A Switch header needs {SwitchHeaderLength} bytes, found {view.Length}", out error);
        }

        // On Switch the mark sits at offset 12, while Wii U keeps it at 8, after its version.
        if (!TryReadByteOrder(view, 12, out ByteOrder order))
        {
            return Fail("Switch byte order mark is not FF FE or FE FF", out error);
        }

        // Every offset from here on is read through the file's own byte
        // order.
        view = view.WithOrder(order);
        int shift = view.U8(14);
        // Capped at 31 because a uint shift count is taken modulo 32, so a shift of 32 would give
        // alignment 1. A shift of 12 gives 4096.
        if (shift > MaxAlignmentShift)
        {
            return Fail($"Alignment shift {shift} is out of range", out error);
        }

        uint raw = view.U32(8);
        // Raw versions from 0x000A0400 up are Switch 2, and everything lower is Switch.
        BfresPlatform platform = BfresPlatforms.ForSwitchVersion(raw);
        BfresVersion version = new(platform, raw);
        return new BfresHeader(
            platform,
            order,
            version,
            view.U32(28),
            1u << shift
        );
    }

    /// <summary>
    /// Decodes the twenty-byte Wii U header, whose alignment is stored as it
    /// is rather than as a shift.
    /// </summary>
    private static BfresHeader? ParseWiiU(ByteView view, out string? error)
    {
        error = null;
        if (view.Length < WiiUHeaderLength)
        {
            return Fail($"A Wii U header needs {WiiUHeaderLength} bytes, found {view.Length}", out error);
        }

        if (!TryReadByteOrder(view, 8, out ByteOrder order))
        {
            return Fail("Wii U byte order mark is not FF FE or FE FF", out error);
        }

        view = view.WithOrder(order);
        // The version is read only after WithOrder, since it is stored in the file's order.
        BfresVersion version = new(BfresPlatform.WiiU, view.U32(4));
        return new BfresHeader(
            BfresPlatform.WiiU,
            order,
            version,
            view.U32(12),
            view.U32(16)
        );
    }

    /// <summary>
    /// Reads the byte order mark, FF FE being little-endian and FE FF being
    /// big-endian.
    /// </summary>
    private static bool TryReadByteOrder(ByteView view, long offset, out ByteOrder order)
    {
        // Little is tried first. When neither mark matches, order is left as Big and must be
        // ignored.
        order = ByteOrder.Little;
        if (view.StartsWith(offset, [0xFF, 0xFE]))
        {
            return true;
        }

        order = ByteOrder.Big;
        return view.StartsWith(offset, [0xFE, 0xFF]);
    }

    /// <summary>
    /// Reports a recognition failure without deciding how the caller should
    /// react to it.
    /// </summary>
    private static BfresHeader? Fail(string message, out string? error)
    {
        error = message;
        return null;
    }
}
