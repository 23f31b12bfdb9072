using BfresSharp.Container;

namespace BfresSharp.Switch.IO;

/// <summary>The file version and whether it uses the modern (v9+) layout.</summary>
public sealed record SwitchProfile(BfresVersion Version, bool Modern)
{
    /// <summary>
    /// Version 9 and later count as modern, which moves every root offset after 0x38 by 32 bytes.
    /// </summary>
    public static SwitchProfile For(BfresVersion version) =>
        new(version, version.Major >= 9);

    /// <summary>
    /// Only the pre-v9 layout writes header blocks.
    /// </summary>
    public bool HasHeaderBlocks => !Modern;
}
