/*
 * Pairs one master CSV with the drawings it is applied to.
 */
namespace LayerChangeUi.Services;

/// <summary>
/// One grouped run: a master CSV applied to a list of DWGs.
/// </summary>
public sealed class CsvRunGroup
{
    public string CsvPath { get; init; } = string.Empty;
    /// <summary>
    /// Empty, not null, when left unset.
    /// </summary>
    public IReadOnlyList<string> DwgPaths { get; init; } = Array.Empty<string>();
}
