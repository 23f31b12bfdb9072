using System;
using System.Text;

namespace BfresSharp.Container;

/// <summary>
/// The target hardware a resource is laid out for.
/// </summary>
public enum BfresPlatform
{
    WiiU,
    Switch,
    Switch2,
}

/// <summary>
/// A platform and version pair, decoded the way the original tool reports it.
/// </summary>
public readonly record struct BfresVersion(BfresPlatform Platform, uint Raw) : IComparable<BfresVersion>
{
    /// <summary>
    /// The major component. Wii U versions carry the original four-byte
    /// layout, where Switch carries it in the high half.
    /// </summary>
    public int Major =>
        Platform.UsesSwitchLayout() ? (int)(Raw >>> 16) : (int)(Raw >>> 24);

    /// <summary>
    /// The minor component.
    /// </summary>
    public int Minor =>
        Platform.UsesSwitchLayout()
            ? (int)(Raw >>> 8) & 0xFF
            : (int)(Raw >>> 16) & 0xFF;

    /// <summary>
    /// The micro component.
    /// </summary>
    public int Micro =>
        Platform.UsesSwitchLayout()
            ? (int)Raw & 0xFF
            : (int)(Raw >>> 8) & 0xFF;

    /// <summary>
    /// The revision component. Only the Wii U layout carries a revision.
    /// </summary>
    public int Revision => Platform.UsesSwitchLayout() ? 0 : (int)Raw & 0xFF;

    /// <summary>
    /// Orders by the raw value alone, so it is only meaningful between versions of one layout.
    /// Platform is ignored here, though record equality still compares it.
    /// </summary>
    public int CompareTo(BfresVersion other) => Raw.CompareTo(other.Raw);

    public override string ToString()
    {
        StringBuilder builder = new();
        _ = builder.Append(Major);
        _ = builder.Append('.');
        _ = builder.Append(Minor);
        _ = builder.Append('.');
        _ = builder.Append(Micro);

        // Wii U raw 0x03040002 prints as 3.4.0.2. Switch raw 0x000A0400 prints as 10.4.0, with no
        // revision.
        if (!Platform.UsesSwitchLayout())
        {
            _ = builder.Append('.');
            _ = builder.Append(Revision);
        }

        return builder.ToString();
    }
}
