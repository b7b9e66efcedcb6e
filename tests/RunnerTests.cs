/*
 * Runs AccoreConsoleRunner end to end through the host. RulesXlsx builds the two-sheet rule
 * workbook the runner reads, and Drawing puts SampleDwg in its own folder, so each group's
 * layer_changed output stays separate. The tests cover one batch per workbook, exporting a layer
 * map, editing it and applying it, rule and per-file failures, cancellation and a missing
 * executable. SettingsStoreTests checks that saved settings read back from a temp data folder.
 */
using LayerChangeUi.Services;
using static LayerChange.Tests.AcadHost;

namespace LayerChange.Tests;

public class RunnerTests
{
    /// <summary>
    /// A path without an extension, passed as the executable, with Dll as the plugin for it to
    /// load.
    /// </summary>
    private static string Accore => Path.Combine(Bin, "accoreconsole");

    /// <summary>A rule workbook: export_rules rows (pattern, target) and Layer_rules rows (name, colour, linetype, lineweight).</summary>
    public static string RulesXlsx(string path, string[][] export, params string[][] layer)
    {
        // Export rows are added with no header row, while the layer sheet gets one first.
        var e = new XlsxIo.SimpleSheet { Name = RulesXlsxIo.ExportSheetName };
        e.Rows.AddRange(export);
        var l = new XlsxIo.SimpleSheet { Name = RulesXlsxIo.LayerSheetName };
        l.Rows.Add(["レイヤー名", "色", "線種", "線の太さ"]);
        l.Rows.AddRange(layer);
        XlsxIo.WriteSheets(path, [e, l]);
        return path;
    }

    private static (string Dir, string Dwg) Drawing(string folder)
    {
        var dir = Path.Combine(TempDir(), folder);
        Directory.CreateDirectory(dir);
        return (dir, Write(dir, "a.dwg", SampleDwg));
    }

    [Fact]
    public async Task RunGroups_RunsOneBatchPerRuleWorkbook()
    {
        var (dir1, dwg1) = Drawing("g1");
        var (dir2, dwg2) = Drawing("g2");
        var groups = new List<CsvRunGroup>
        {
            new() { CsvPath = RulesXlsx(Path.Combine(dir1, "r1.xlsx"), [["*", "ONE"]]), DwgPaths = [dwg1] },
            new() { CsvPath = RulesXlsx(Path.Combine(dir2, "r2.xlsx"), [["*", "TWO"]]), DwgPaths = [dwg2] },
        };
        var lines = new List<string>();
        // The last assert checks that the second group's script ends with FILEDIA 0 and QUIT.
        var runner = new AccoreConsoleRunner { FileDiaRestore = 0 };

        var result = await runner.RunGroupsAsync(Accore, Dll, groups, lines.Add, CancellationToken.None);

        Assert.True(result.Success, result.Error);
        // One progress line per group, so two in total.
        Assert.Equal(2, lines.Count(l => l.Contains("処理中:")));
        Assert.Equal(["ONE", "ONE", "ONE"], EntityLayers(ReadDwg(Path.Combine(dir1, "layer_changed", "a.dwg")), "*Model_Space"));
        Assert.Equal(["TWO", "TWO", "TWO"], EntityLayers(ReadDwg(Path.Combine(dir2, "layer_changed", "a.dwg")), "*Model_Space"));
        Assert.Equal(groups.Select(g => g.CsvPath), result.GroupReports.Select(g => g.CsvPath));
        Assert.NotEqual(result.GroupReports[0].ReportHtmlPath, result.GroupReports[1].ReportHtmlPath);
        Assert.Contains(Path.Combine(dir1, "layer_changed"), File.ReadAllText(result.GroupReports[0].ReportHtmlPath));
        Assert.Contains(Path.Combine(dir2, "layer_changed"), File.ReadAllText(result.GroupReports[1].ReportHtmlPath));
        // Each group gets a numbered subfolder of WorkDir holding its own run_N.scr.
        Assert.Equal(["FILEDIA", "0", "QUIT"], File.ReadAllLines(Path.Combine(result.WorkDir, "2", "run_2.scr"))[^3..]);
    }

    [Fact]
    public async Task ExportThenApplyMap_AppliesEditedTargetStateAndLayerRules()
    {
        var (dir, dwg) = Drawing("m");
        var rules = RulesXlsx(Path.Combine(dir, "r.xlsx"), [["*WALL*", "D-WALL"]], ["D-COL", "6", "DASHED", "0.35"]);
        var runner = new AccoreConsoleRunner();
        var group = new CsvRunGroup { CsvPath = rules, DwgPaths = [dwg] };

        // Export returns one editable sheet per drawing, tied to its rule workbook; the test edits
        // it in memory and applies it without rerunning the rules.
        var (exported, sheets) = await runner.RunExportMapGroupsAsync(Accore, Dll, [group], [dwg], _ => { }, CancellationToken.None);
        Assert.True(exported.Success, exported.Error);
        var sheet = Assert.Single(sheets);
        Assert.Equal((dwg, rules), (sheet.DwgPath, sheet.CsvPath));
        sheet.Rows.Single(r => r.Source == "COL-A").Target = "D-COL";
        // TargetFrozen[1] is the second detail viewport, which in the result is vps[2], the third
        // paper-space entity.
        sheet.Rows.Single(r => r.Source == "WALL-1").TargetFrozen[1] = true;
        var applied = await runner.RunApplyMapAsync(Accore, Dll, sheets, _ => { }, CancellationToken.None);

        Assert.True(applied.Success, applied.Error);
        var result = ReadDwg(Path.Combine(dir, "layer_changed", "a.dwg"));
        Assert.Equal(["D-WALL", "D-COL", "D-COL"], EntityLayers(result, "*Model_Space"));
        // D-COL is a target only through the edit, yet it still takes the Layer_rules properties,
        // with 0.35 written as 35.
        Assert.Equal((6, "DASHED", 35), ((int)Layer(result, "D-COL")["color"]!, (string)Layer(result, "D-COL")["linetype"]!, (int)Layer(result, "D-COL")["lineweight"]!));
        var vps = result["blocks"]!.AsArray().Single(b => (string)b!["name"]! == "*Paper_Space")!["entities"]!.AsArray();
        Assert.Equal(["D-WALL"], vps[2]!["frozen"]!.AsArray().Select(f => (string)f!));
    }

    [Fact]
    public async Task RunGroups_BadColourOrFailedFileFailsWithReport()
    {
        var (dir, dwg) = Drawing("bad");
        // The first group fails on its colour value with a rule error report; the second lists a
        // drawing that does not exist, so one of its two files fails.
        var badColour = new CsvRunGroup { CsvPath = RulesXlsx(Path.Combine(dir, "r.xlsx"), [["*", "X"]], ["X", "purple", "", ""]), DwgPaths = [dwg] };
        var missingFile = new CsvRunGroup { CsvPath = RulesXlsx(Path.Combine(dir, "ok.xlsx"), [["*", "X"]]), DwgPaths = [dwg, Path.Combine(dir, "none.dwg")] };

        var result = await new AccoreConsoleRunner().RunGroupsAsync(Accore, Dll, [badColour], _ => { }, CancellationToken.None);
        var partial = await new AccoreConsoleRunner().RunGroupsAsync(Accore, Dll, [missingFile], _ => { }, CancellationToken.None);

        Assert.False(result.Success);
        Assert.Contains("layer_rule_error_", result.ReportHtmlPath);
        Assert.Contains(result.ReportHtmlPath!, result.Error);
        Assert.False(partial.Success);
        Assert.Contains("1 / 2 ファイルが失敗しました", partial.Error);
        Assert.Contains("layer_change_report_", partial.ReportHtmlPath);
    }

    [Fact]
    public async Task RunGroups_CancelledOrUnstartableRunFails()
    {
        var (dir, dwg) = Drawing("cancel");
        var group = new CsvRunGroup { CsvPath = RulesXlsx(Path.Combine(dir, "r.xlsx"), [["*", "X"]]), DwgPaths = [dwg] };

        // The token is already cancelled, and the runner returns a failed result with its message
        // rather than throwing.
        var cancelled = await new AccoreConsoleRunner().RunGroupsAsync(Accore, Dll, [group], _ => { }, new CancellationToken(true));
        var unstartable = await new AccoreConsoleRunner().RunGroupsAsync(Path.Combine(dir, "none.exe"), Dll, [group], _ => { }, CancellationToken.None);

        Assert.Equal((false, "キャンセルしました。"), (cancelled.Success, cancelled.Error));
        Assert.False(unstartable.Success);
        Assert.StartsWith("accoreconsole.exe を起動できませんでした", unstartable.Error);
    }
}

[Collection("LocalAppData")]
public class SettingsStoreTests
{
    [Fact]
    public void KeepsWhatItSaved()
    {
        // A fresh data folder shows the defaults, so the dialog restore value reads 1 before
        // anything is saved.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", TempDir());
        Assert.Equal(1, SettingsStore.GetFileDiaRestore());

        SettingsStore.SaveToolPaths("/a/accoreconsole.exe", "/b/layer_change.dll");
        SettingsStore.SetFileDiaRestore(0);
        SettingsStore.SetUpdateDismissedVersion("2.0.0");

        Assert.Equal(("/a/accoreconsole.exe", "/b/layer_change.dll", 0, "2.0.0"),
            (SettingsStore.GetAccorePath(), SettingsStore.GetDllPath(), SettingsStore.GetFileDiaRestore(), SettingsStore.GetUpdateDismissedVersion()));
    }
}
