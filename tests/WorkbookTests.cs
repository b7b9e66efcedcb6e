/*
 * Tests for the rule workbook, the layer-map workbook and the work file, each writing real files
 * into a temporary directory and reading them back. Rule tests check that a template loads into
 * the expected intermediate CSV and that bad input is refused with every problem listed. Layer-map
 * tests check the write/read round trip and how a freshly scanned map is merged with an edited
 * one. The work-file test checks a save/load round trip and which format versions are rejected.
 */
using LayerChangeUi.Services;
using static LayerChange.Tests.AcadHost;

namespace LayerChange.Tests;

public class WorkbookTests
{
    /// <summary>
    /// Builds an in-memory sheet whose rows are given as string arrays, so a test can write exactly
    /// the cells it needs.
    /// </summary>
    private static XlsxIo.SimpleSheet Sheet(string name, params string[][] rows)
    {
        var sheet = new XlsxIo.SimpleSheet { Name = name };
        sheet.Rows.AddRange(rows);
        return sheet;
    }

    [Fact]
    public void RuleTemplate_LoadsAndBuildsIntermediateCsv()
    {
        var path = Path.Combine(TempDir(), "rules.xlsx");
        RulesXlsxIo.WriteTemplate(path);

        // The path is passed again so the generated CSV's first comment line can name the workbook
        // it came from.
        var csv = RulesXlsxIo.BuildIntermediateCsv(RulesXlsxIo.Load(path), path);

        // Layer rows come out with an empty first field, and the export rule keeps its pattern in
        // the first field.
        Assert.Equal(
            $"# 生成元: {path}（エラー時の行番号はこの自動生成ファイルのもの。Excel側は行内容から特定してください）\r\n" +
            ",D-STR-COLUMN,red,Continuous,0.25\r\n,D-WALL,3,HIDDEN,0.13\r\n*,D-STR-DIM\r\n", csv);
    }

    [Fact]
    public void RuleLoad_ReportsAllErrorsTogetherWithExcelRowNumbers()
    {
        var dir = TempDir();
        var bad = Path.Combine(dir, "bad.xlsx");
        // The empty second row keeps the numbering Excel-based: the errors point at rows 3 and 4
        // of export_rules, not at positions in a compacted list.
        XlsxIo.WriteSheets(bad, [
            Sheet(RulesXlsxIo.ExportSheetName, ["変換前パターン", "変換後レイヤー名"], [], ["A*", ""], ["B,1", "X"]),
            Sheet(RulesXlsxIo.LayerSheetName, ["レイヤー名", "色", "種類"], ["L1", "1"], ["l1", "2"]),
        ]);
        var missing = Path.Combine(dir, "missing.xlsx");
        XlsxIo.WriteSheets(missing, [Sheet(RulesXlsxIo.ExportSheetName, ["*", "X"])]);
        var notWorkbook = Write(dir, "text.xlsx", "not a workbook");

        // All problems come back in one exception, one per line, so the message is split on
        // newline and compared in order.
        var errors = Assert.Throws<InvalidDataException>(() => RulesXlsxIo.Load(bad)).Message.Split('\n');

        Assert.Equal([
            "export_rules 3行目: 変換前パターンと変換後レイヤー名は両方入力してください",
            "export_rules 4行目: 変換前パターン「B,1」— カンマは使用できません",
            "Layer_rules 1行目: C列の見出しが「種類」です（想定: 線種）。列の並びを変えずに入力してください",
            "Layer_rules 3行目: レイヤー名「l1」が 2行目と重複しています"], errors);
        Assert.Equal("シート「Layer_rules」がありません", Assert.Throws<InvalidDataException>(() => RulesXlsxIo.Load(missing)).Message);
        Assert.StartsWith("Excelブックとして読み取れません", Assert.Throws<InvalidDataException>(() => RulesXlsxIo.Load(notWorkbook)).Message);
    }

    private static LayerMapSheet MapSheet(string dwg, string[] layouts, params (string Source, string Target, bool[] Frozen)[] rows)
    {
        var sheet = new LayerMapSheet { DwgPath = dwg };
        sheet.Layouts.AddRange(layouts);
        sheet.VpSplit.AddRange(layouts.Select(l => l.EndsWith(')')));
        foreach (var (source, target, frozen) in rows)
            sheet.Rows.Add(new LayerMapRow { Source = source, Target = target, EntityCount = 3, SourceFrozen = [.. frozen], TargetFrozen = [.. frozen] });
        return sheet;
    }

    [Fact]
    public void LayerMap_WrittenAndReadBackKeepsPathsTargetsAndStates()
    {
        var dir = TempDir();
        var first = MapSheet(Path.Combine(dir, "x", "a.dwg"), ["A1(1)", "A1(2)"], ("WALL", "D-WALL", [true, false]));
        first.Rows[0].TargetFrozen = [false, true];
        var second = MapSheet(Path.Combine(dir, "y", "a.dwg"), ["B"], ("0", "0", [false]));
        var path = Path.Combine(dir, "map.xlsx");

        XlsxIo.WriteLayerMap(path, [first, second]);
        var read = XlsxIo.ReadLayerMap(path);

        // Both drawings are named a.dwg in different folders, so the second sheet is named "a(2)"
        // to keep sheet names unique.
        Assert.Equal(["a", "a(2)"], XlsxIo.ReadAllSheetRows(path).Keys);
        Assert.Equal([first.DwgPath, second.DwgPath], read.Select(s => s.DwgPath));
        Assert.Equal(first.Layouts, read[0].Layouts);
        Assert.Equal([true, true], read[0].VpSplit);
        var row = Assert.Single(read[0].Rows);
        Assert.Equal(("WALL", "D-WALL", 3), (row.Source, row.Target, row.EntityCount));
        Assert.Equal([true, false], row.SourceFrozen);
        Assert.Equal([false, true], row.TargetFrozen);
    }

    [Fact]
    public void LayerMap_MergeKeepsEditsAddsAndDropsAndCounts()
    {
        var dir = TempDir();
        var dwg = Path.Combine(dir, "a.dwg");
        var edited = MapSheet(dwg, ["P1", "P2"], ("WALL", "EDITED", [false, false]), ("GONE", "X", [false, false]));
        edited.Rows[0].TargetFrozen = [false, true];
        var existing = new List<LayerMapSheet> { edited, MapSheet(Path.Combine(dir, "old.dwg"), []) };
        var fresh = new List<LayerMapSheet>
        {
            MapSheet(Path.Combine(dir, ".", "A.DWG"), ["P2", "P3"], ("wall", "D-WALL", [false, false]), ("NEW", "D-NEW", [true, false])),
            MapSheet(Path.Combine(dir, "b.dwg"), [], ("L", "L", [])),
        };

        var result = XlsxIo.MergeLayerMap(existing, fresh);

        // One matched sheet, one removed (old.dwg), one added row (NEW), and one removed row
        // (GONE). The L row of b.dwg, a sheet with no earlier version, is not counted.
        Assert.Equal((1, 1, 1, 1), (result.MatchedSheets, result.RemovedSheets, result.AddedRows, result.RemovedRows));
        Assert.Equal(fresh, result.Merged);
        var wall = result.Merged[0].Rows[0];
        Assert.Equal("EDITED", wall.Target);
        // The edited frozen state is carried over by layout name. P2 was true and moves to index
        // 0, and the new P3 takes false.
        Assert.Equal([true, false], wall.TargetFrozen);
        Assert.Equal("D-NEW", result.Merged[0].Rows[1].Target);
        Assert.Equal([true, false], result.Merged[0].Rows[1].TargetFrozen);
    }

    [Fact]
    public void WorkFile_SavesLoadsAndRejectsUnknownVersions()
    {
        var dir = TempDir();
        var path = Path.Combine(dir, "w.lcwork");
        var dto = new WorkFileDto(3, [@"O:\rules.xlsx"], [new WorkDwgDto(@"O:\a.dwg", @"O:\rules.xlsx", false, false)]);

        WorkFileIo.Save(path, dto);
        var loaded = WorkFileIo.Load(path);

        Assert.Equal(dto.CsvFiles, loaded.CsvFiles);
        Assert.Equal(dto.DwgFiles, loaded.DwgFiles);
        // Version 3 loads. Both a lower and a higher version must be refused.
        foreach (var version in new[] { 0, 4 })
        {
            File.WriteAllText(path, $$"""{"formatVersion":{{version}},"csvFiles":[],"dwgFiles":[]}""");
            Assert.Throws<InvalidDataException>(() => WorkFileIo.Load(path));
        }
    }
}
