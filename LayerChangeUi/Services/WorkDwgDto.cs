using System.Text.Json.Serialization;

namespace LayerChangeUi.Services;

/// <summary>WebView/ビルド文脈へ渡す図面レコード（正本パス・CSV・変換対象フラグ）。</summary>
public sealed record WorkDwgDto(
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("csvPath")] string CsvPath,
    [property: JsonPropertyName("convertTarget")] bool ConvertTarget,
    [property: JsonPropertyName("keepBlockLayer0")] bool KeepBlockLayer0 = true);
