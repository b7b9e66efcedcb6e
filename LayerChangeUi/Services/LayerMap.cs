/*
 * Holds one drawing's layer mapping. The sheet keeps the ordered layout names and the viewport
 * split flags, and each row keeps one freeze flag per layout, indexed in the order of Layouts.
 */
using System.Collections.Generic;

namespace LayerChangeUi.Services;

/// <summary>1図面ぶんのレイヤー対応表（Sidecar <c>layer-map --project</c> が書く実ファイルを写した DTO）。</summary>
public sealed class LayerMapSheet
{
    public string DwgPath { get; set; } = string.Empty;

    public string? CsvPath { get; set; }

    public bool KeepBlockLayer0 { get; set; } = true;

    /// <summary>対象レイアウト名（Model が先頭）。列 <c>sourceFrozen/targetFrozen/entityCount</c> はこの順。</summary>
    public List<string> Layouts { get; } = [];

    /// <summary>ビューポート分割の検出結果。範囲外の添字は false として扱う。</summary>
    public List<bool> VpSplit { get; } = [];

    /// <summary>
    /// A negative or too-large index gives false instead of throwing: with two VpSplit entries, i =
    /// 5 returns false.
    /// </summary>
    public bool IsVpSplit(int i) => i >= 0 && i < VpSplit.Count && VpSplit[i];

    public List<LayerMapRow> Rows { get; } = [];
}

public sealed class LayerMapRow
{
    public string Source { get; set; } = string.Empty;

    /// <summary>Sidecar が書いた対応先。空＝未割当（変換側の自動パターンマッチへ渡す）。</summary>
    public string Target { get; set; } = string.Empty;

    /// <summary>列 <see cref="LayerMapSheet.Layouts"/> と同じ順。</summary>
    public List<bool> SourceFrozen { get; set; } = [];

    /// <summary>
    /// Indexed in the same layout order as SourceFrozen.
    /// </summary>
    public List<bool> TargetFrozen { get; set; } = [];

    public int EntityCount { get; set; }
}
