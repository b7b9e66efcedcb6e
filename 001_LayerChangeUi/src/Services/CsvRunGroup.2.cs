namespace LayerChangeUi.Services;

/// <summary>
/// CSV置換対象で得た「図面フォルダ → 置換後CSV」のひと組。
/// </summary>
public sealed class CsvRunGroup
{
    /// <summary>置換後CSVのパス。</summary>
    public string CsvPath { get; init; } = string.Empty;

    /// <summary>この置換後CSVの図面フォルダにあったDWGのパス。</summary>
    public IReadOnlyList<string> DwgPaths { get; init; } = Array.Empty<string>();
}
