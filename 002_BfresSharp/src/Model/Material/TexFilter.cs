namespace BfresSharp.Model.Material;

/// <summary>
/// Filtering modes a material's texture sampler can ask for.
/// </summary>
public enum TexFilter : byte
{
    /// <summary>
    /// No filtering.
    /// </summary>
    None = 0,

    /// <summary>
    /// Uses the nearest neighbor for filtering.
    /// </summary>
    Points = 1,

    /// <summary>
    /// Uses a weighted average of the nearby texture samples.
    /// </summary>
    Linear = 2,
}
