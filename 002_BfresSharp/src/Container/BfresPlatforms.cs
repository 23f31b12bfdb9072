namespace BfresSharp.Container;

/// <summary>
/// Platform-sensitive facts kept out of the header records. The header
/// identifies its platform once, and these answers carry that decision into
/// the readers instead of scattering version-width checks through them.
/// </summary>
public static class BfresPlatforms
{
    /// <summary>
    /// The first raw Switch version that belongs to Switch 2.
    /// </summary>
    private const uint SwitchVersion104 = 0x000A_0400;

    /// <summary>
    /// Whether this platform uses the Switch layout rather than the Wii U one.
    /// </summary>
    public static bool UsesSwitchLayout(this BfresPlatform platform) => platform != BfresPlatform.WiiU;

    /// <summary>
    /// Which Switch generation a raw version belongs to.
    /// </summary>
    public static BfresPlatform ForSwitchVersion(uint raw) =>
        raw >= SwitchVersion104 ? BfresPlatform.Switch2 : BfresPlatform.Switch;
}
