/*
 * Turns a two-sheet workbook into validated rename rules and layer-property rows, writes a starter
 * workbook, and renders loaded data as comma-separated text. Load reads every sheet through
 * XlsxIo, finds each header row by its column-A text, and then scans the rows below it, skipping
 * rows whose first cell starts with # and fully blank rows. All problems go into one list and are
 * thrown together as a single InvalidDataException, so the user sees every error at once. The
 * character check exists because BuildIntermediateCsv joins values with commas and line breaks
 * without quoting.
 */
namespace LayerChangeUi.Services;

/// <summary>
/// ルール定義Excelの読み込み・雛形生成。
/// </summary>
public static class RulesXlsxIo
{
    public const string ExportSheetName = "export_rules";
    public const string LayerSheetName = "Layer_rules";
    private const string ExportHeaderA = "変換前パターン";
    private const string ExportHeaderB = "変換後レイヤー名";
    private const string LayerHeaderA = "レイヤー名";

    public static RulesXlsxData Load(string path)
    {
        Dictionary<string, List<string[]>> sheets;
        try
        {
            // Only these three exception types are replaced by the readable message; any other
            // exception type propagates unchanged.
            sheets = XlsxIo.ReadAllSheetRows(path);
        }
        catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or System.Xml.XmlException)
        {
            throw new InvalidDataException("Excelブックとして読み取れません（.xlsx 形式か確認してください）");
        }

        var errors = new List<string>();
        sheets.TryGetValue(ExportSheetName, out var exportRows);
        sheets.TryGetValue(LayerSheetName, out var layerRows);
        if (exportRows is null) errors.Add($"シート「{ExportSheetName}」がありません");
        if (layerRows is null) errors.Add($"シート「{LayerSheetName}」がありません");
        if (errors.Count > 0) throw new InvalidDataException(string.Join("\n", errors));

        var result = new RulesXlsxData();

        // ---- export_rules: ヘッダー行より後をデータ（行をスキップしても行番号は Excel の行番号）----
        var exportHeader = FindHeaderRow(exportRows!, ExportHeaderA);
        // FindHeaderRow returns the header's 1-based row, which is also the 0-based index of the
        // first data row, e.g. a header in Excel row 17 starts r at 17, giving excelRow 18. With
        // no header it returns 0 and the whole sheet is scanned, which is how the template's
        // export sheet loads.
        for (var r = exportHeader; r < exportRows!.Count; r++)
        {
            var excelRow = r + 1;
            var pattern = CellAt(exportRows[r], 0);
            var target = CellAt(exportRows[r], 1);
            // The test runs on the trimmed cell, so a # after leading spaces still marks a
            // comment, and a pattern that itself begins with # can never become a rule.
            if (pattern.StartsWith("#", StringComparison.Ordinal)) continue;
            if (pattern.Length == 0 && target.Length == 0) continue;   // 空行スキップ
            // A half-filled row is reported, not skipped, so a forgotten target is not silently
            // dropped.
            if (pattern.Length == 0 || target.Length == 0)
            {
                errors.Add($"{ExportSheetName} {excelRow}行目: {ExportHeaderA}と{ExportHeaderB}は両方入力してください");
                continue;
            }

            // Both cells are checked before the row is skipped, so bad characters in each column
            // give two errors.
            var hasError = false;
            if (TryGetForbiddenCharError(pattern, out var pErr))
            {
                errors.Add($"{ExportSheetName} {excelRow}行目: {ExportHeaderA}「{pattern}」— {pErr}");
                hasError = true;
            }

            if (TryGetForbiddenCharError(target, out var tErr))
            {
                errors.Add($"{ExportSheetName} {excelRow}行目: {ExportHeaderB}「{target}」— {tErr}");
                hasError = true;
            }

            if (hasError) continue;
            result.ExportRules.Add(new RuleExportRow(excelRow, pattern, target));
        }

        // ---- Layer_rules: ヘッダー見出しを先に検査し、見出しがあれば必ずデータ行を走査する ----
        var layerHeader = FindHeaderRow(layerRows!, LayerHeaderA);
        // Unlike the export sheet, a missing header here is an error and no data rows are read.
        if (layerHeader == 0)
        {
            errors.Add("Layer_rules: ヘッダー行（A列「レイヤー名」）が見つかりません");
        }
        else
        {
            // layerHeader is 1-based, so subtracting one gives the header row's own index.
            var headers = layerRows![layerHeader - 1];
            string[] expected = ["色", "線種", "線の太さ"];
            for (var i = 0; i < expected.Length; i++)
            {
                var actual = CellAt(headers, i + 1);
                // Headings are compared by prefix and blank headings are accepted, so the
                // template's D-column heading with its (mm) suffix passes; a mismatch is collected
                // while the data rows are still scanned.
                if (actual.Length > 0 && !actual.StartsWith(expected[i], StringComparison.Ordinal))
                {
                    // 'B' + i maps check indexes 0 to 2 onto column letters B to D, matching
                    // CellAt columns 1 to 3.
                    var col = (char)('B' + i);
                    errors.Add($"{LayerSheetName} {layerHeader}行目: {col}列の見出しが「{actual}」です" +
                               $"（想定: {expected[i]}）。列の並びを変えずに入力してください");
                }
            }

            // The comparison ignores case, so names that differ only in letter case count as
            // duplicates; the value keeps the first row for the message.
            var seenLayerNames = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (var r = layerHeader; r < layerRows!.Count; r++)
            {
                var excelRow = r + 1;
                var name = CellAt(layerRows[r], 0);
                var color = CellAt(layerRows[r], 1);
                var linetype = CellAt(layerRows[r], 2);
                var lineweight = CellAt(layerRows[r], 3);
                if (name.StartsWith("#", StringComparison.Ordinal)) continue;
                // A row with property cells but no name is not skipped here and falls to the
                // empty-name error below.
                if (name.Length == 0 && color.Length == 0 && linetype.Length == 0 && lineweight.Length == 0) continue;
                if (name.Length == 0)
                {
                    errors.Add($"{LayerSheetName} {excelRow}行目: {LayerHeaderA}が空欄です");
                    continue;
                }

                var rowHasError = false;
                // Property values are checked as well as the name, and every offending column in
                // the row is reported.
                foreach (var (header, value) in new[]
                         {
                             (LayerHeaderA, name), ("色", color), ("線種", linetype), ("線の太さ", lineweight),
                         })
                {
                    if (TryGetForbiddenCharError(value, out var reason))
                    {
                        errors.Add($"{LayerSheetName} {excelRow}行目: {header}「{value}」— {reason}");
                        rowHasError = true;
                    }
                }

                // Rows rejected for bad characters are never recorded as seen, so a later valid
                // row with the same name raises no duplicate error.
                if (rowHasError) continue;
                if (seenLayerNames.TryGetValue(name, out var firstExcelRow))
                {
                    // Layer_rules はレイヤー単位のマスタなので同名は禁止。
                    errors.Add($"{LayerSheetName} {excelRow}行目: レイヤー名「{name}」が {firstExcelRow}行目と重複しています");
                    continue;
                }

                seenLayerNames[name] = excelRow;
                result.LayerRules.Add(new RuleLayerRow(excelRow, name, color, linetype, lineweight));
            }
        }

        // Any error discards the partial result, so callers get either complete data or an
        // exception.
        if (errors.Count > 0)
            throw new InvalidDataException(string.Join("\n", errors));
        return result;
    }

    /// <summary>雛形（説明・既定行入り）を新規作成して保存する。</summary>
    public static void WriteTemplate(string path)
    {
        // This sheet has no row whose column A matches ExportHeaderA, so Load scans it from the
        // top; every note line starts with # and the empty row is blank, so only the last row is
        // read as a rule.
        var export = new XlsxIo.SimpleSheet
        {
            Name = ExportSheetName,
            ColumnWidths = new double[] { 42, 42 },
        };
        export.Rows.Add(new[] { "# レイヤー変換ルール定義ファイル (Excel形式)" });
        export.Rows.Add(new[] { "#A列が # で始まる行はコメントです。(アプリが読み込む際に無視します）" });
        export.Rows.Add(new[] { "# 1列目に「現在のレイヤー名」(ワイルドカード * ? 可)、2列目に「新しいレイヤー名」を記述" });
        export.Rows.Add(new[] { "#新しいレイヤーの色、線種、線の太さはシート「Layer_rules」で指定可能" });
        export.Rows.Add(new[] { "# ※ ルールの長さ（具体性）が長いものから優先されます。" });
        export.Rows.Add(new[] { "# ※ 同じ文字数の場合は上の行が優先されます。" });
        export.Rows.Add(new[] { "# ==========================================" });
        export.Rows.Add(new[] { "# CAD製図基準（〇〇編－〇〇設計）" });
        export.Rows.Add(new[] { "# ※文字数が長いパターンから優先して自動評価されます。" });
        export.Rows.Add(new[] { "# ==========================================" });
        export.Rows.Add(Array.Empty<string>());
        export.Rows.Add(new[] { "# ------------------------------------------" });
        export.Rows.Add(new[] { "# ★ 既定の統合先：どのルールにも一致しないレイヤーの行き先" });
        export.Rows.Add(new[] { "# ※「*」は全レイヤーに一致する最短パターンのため必ず最後に評価される。" });
        export.Rows.Add(new[] { "#   この行はファイル内のどこにあっても既定の統合先として機能する。" });
        export.Rows.Add(new[] { "# ------------------------------------------" });
        export.Rows.Add(new[] { "*", "D-STR-DIM" });

        var layer = new XlsxIo.SimpleSheet
        {
            Name = LayerSheetName,
            ColumnWidths = new double[] { 42, 14, 14, 14 },
        };
        // These notes need no #, because they sit above the header row and Load starts scanning
        // after it.
        layer.Rows.Add(new[] { "※変換後レイヤー名ごとの色・線種・線の太さのマスタです（レイヤー名の重複禁止）。" });
        layer.Rows.Add(new[] { "※色: 1〜255 の色番号 または red/yellow/green/cyan/blue/magenta/white" });
        layer.Rows.Add(new[] { "※線種: 線種名（DWGに未ロードなら acadiso.lin → acad.lin から自動読込）" });
        layer.Rows.Add(new[] { "※線の太さ: 0.13 / 0.25 / 0.5 など AutoCAD 標準値(mm)。空欄=そのプロパティは変更しない" });
        layer.Rows.Add(new[] { "※このシートのレイヤー名が変換後のDWGに存在すれば、名前の変換が無くてもプロパティが適用されます。" });
        layer.Rows.Add(new[] { LayerHeaderA, "色", "線種", "線の太さ(mm)" });
        layer.Rows.Add(new[] { "D-STR-COLUMN", "red", "Continuous", "0.25" });
        layer.Rows.Add(new[] { "D-WALL", "3", "HIDDEN", "0.13" });

        XlsxIo.WriteSheets(path, new[] { export, layer });
    }

    /// <summary>
    /// 一時CSVを合成する。プロパティ行（先頭カンマ）を先頭に置き、ルール行はExcelの行順のまま。
    /// </summary>
    public static string BuildIntermediateCsv(RulesXlsxData data, string sourceXlsxPath)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("# 生成元: ").Append(sourceXlsxPath)
            .Append("（エラー時の行番号はこの自動生成ファイルのもの。Excel側は行内容から特定してください）\r\n");
        // Property rows start with an empty first field and come before every rule row, e.g.
        // D-WALL, 3, HIDDEN, 0.13 becomes ",D-WALL,3,HIDDEN,0.13".
        foreach (var l in data.LayerRules)
        {
            // Rows with no color, linetype or lineweight add nothing and are left out; blank
            // fields in other rows stay as empty fields between commas.
            if (!l.HasAnyProperty) continue;
            sb.Append(',').Append(l.Name).Append(',').Append(l.Color).Append(',')
                .Append(l.Linetype).Append(',').Append(l.Lineweight).Append("\r\n");
        }

        // Rule rows keep sheet order, e.g. * and D-STR-DIM become "*,D-STR-DIM".
        foreach (var e in data.ExportRules)
            sb.Append(e.Pattern).Append(',').Append(e.Target).Append("\r\n");
        return sb.ToString();
    }

    /// <summary>
    /// Matches the trimmed column-A text exactly and returns the first hit as a 1-based row number;
    /// 0 means not found.
    /// </summary>
    private static int FindHeaderRow(List<string[]> rows, string headerA)
    {
        for (var i = 0; i < rows.Count; i++)
        {
            if (CellAt(rows[i], 0) == headerA) return i + 1;
        }

        return 0;
    }

    /// <summary>
    /// Missing columns in short rows read as empty strings, and trimming makes whitespace-only
    /// cells count as blank.
    /// </summary>
    private static string CellAt(string[] row, int col) =>
        col < row.Length ? row[col].Trim() : string.Empty;

    /// <summary>最終CSVへ書き出すと壊れる文字（カンマ・タブ・改行）の検査。reason が空なら問題なし。</summary>
    private static bool TryGetForbiddenCharError(string value, out string reason)
    {
        // Commas are tested first, so a value that holds both a comma and a tab reports only the
        // comma.
        if (value.Contains(','))
        {
            reason = "カンマは使用できません";
            return true;
        }

        if (value.Contains('\t') || value.Contains('\n') || value.Contains('\r'))
        {
            reason = "タブ・改行は使用できません";
            return true;
        }

        reason = string.Empty;
        return false;
    }
}
