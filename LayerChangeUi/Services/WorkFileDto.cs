using System.Text.Json.Serialization;

namespace LayerChangeUi.Services;

/// <summary>
/// .lcwork（作業ファイル）。CSV パスとDWGパスの組。
/// </summary>
public sealed record WorkFileDto(
    [property: JsonPropertyName("formatVersion")] int FormatVersion,
    [property: JsonPropertyName("csvFiles")] IReadOnlyList<string> CsvFiles,
    [property: JsonPropertyName("dwgFiles")] IReadOnlyList<WorkDwgDto> DwgFiles);
