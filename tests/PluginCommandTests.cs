/*
 * Runs each plugin command in the host on a temp copy of SampleDwg or a small custom drawing,
 * passing the rule CSV, drawing list or map file as quoted answers. Results are checked through
 * the #RESULT summary line, through report paths taken from labelled output lines, and through the
 * converted copy written to layer_changed beside the source, while the source file stays
 * unchanged.
 */
using System.Text.RegularExpressions;
using static LayerChange.Tests.AcadHost;

namespace LayerChange.Tests;

public class PluginCommandTests
{
    /// <summary>
    /// The list file holds the drawing path on one line, because the batch commands take a list of
    /// drawings.
    /// </summary>
    private static (string Dir, string Dwg, string List) Sample(string dwgText = SampleDwg)
    {
        var dir = TempDir();
        var dwg = Write(dir, "a.dwg", dwgText);
        return (dir, dwg, Write(dir, "list.txt", dwg + "\n"));
    }

    /// <summary>
    /// Returns the text after "label: " up to the line end, or an empty string when the label is
    /// missing.
    /// </summary>
    private static string ReportPath(string output, string label) =>
        Regex.Match(output, label + @": (.+)").Groups[1].Value.Trim();

    [Fact]
    public void WildRenameBatch_WritesConvertedCopyWithPropertiesAndReport()
    {
        var (dir, dwg, list) = Sample();
        // Rule columns are pattern, target, colour, linetype and lineweight, and empty fields are
        // left unset; per the asserts, "red" becomes colour 1 and 0.13 becomes lineweight 13.
        var csv = Write(dir, "r.csv", "*WALL*,D-WALL,3,HIDDEN,0.13\n*COL*,D-COL,red,,0.25\n");

        var output = Run(dir, "WILD_RENAME_BATCH", $"\"{csv}\"", $"\"{list}\"");

        Assert.Contains("#RESULT ok=1 total=1 layerfail=0", output);
        Assert.True(File.Exists(ReportPath(output, "HTMLログ出力")));
        Assert.Equal(SampleDwg, File.ReadAllText(dwg));
        var result = ReadDwg(Path.Combine(dir, "layer_changed", "a.dwg"));
        Assert.Equal(["D-WALL", "D-COL", "D-COL"], EntityLayers(result, "*Model_Space"));
        // In BLK the entity on 0 stays on 0, while WALL-1 in the same block is renamed like model
        // space.
        Assert.Equal(["0", "D-WALL"], EntityLayers(result, "BLK"));
        var wall = Layer(result, "D-WALL");
        Assert.Equal((3, "HIDDEN", 13), ((int)wall["color"]!, (string)wall["linetype"]!, (int)wall["lineweight"]!));
        Assert.Equal((1, 25), ((int)Layer(result, "D-COL")["color"]!, (int)Layer(result, "D-COL")["lineweight"]!));
        Assert.Null(Layer(result, "WALL-1"));
        Assert.Null(Layer(result, "COL-A"));
    }

    [Fact]
    public void WildExportMap_WritesLayoutsSplitAndRows()
    {
        var (dir, dwg, list) = Sample();
        var csv = Write(dir, "r.csv", "*WALL*,D-WALL\n");
        var map = Path.Combine(dir, "map.txt");

        var output = Run(dir, "WILD_EXPORT_MAP", $"\"{csv}\"", $"\"{list}\"", $"\"{map}\"");

        Assert.Contains("#RESULT ok=1 total=1 layerfail=0", output);
        Assert.Equal(map, ReportPath(output, "中間マップ出力"));
        // Map rows are sorted by source layer and give the target and the entity count (layer 0:
        // three viewports plus BLK's entity = 4), then one column per detail viewport listed under
        // LAYOUTS, with x marking the viewports where the layer is frozen.
        Assert.Equal(
            [$"<FILE>\t{dwg}", "<LAYOUTS>\tA1(1)\tA1(2)", "<VPSPLIT>\t1\t1",
             "0\t0\t4\t\t", "COL-A\tD-STR\t2\t\t", "WALL-1\tD-WALL\t2\tx\t"],
            File.ReadAllLines(map));
    }

    [Fact]
    public void WildApplyMap_AppliesTargetsPropsKeepBlock0AndFreezeColumns()
    {
        var (dir, dwg, _) = Sample();
        // KEEPBLOCK0 keeps layer 0 inside blocks while the paper-space viewports move to NEW-ZERO;
        // PROPS gives NEW-WALL its colour, linetype and lineweight (0.5 becomes 50); x columns set
        // each viewport's frozen list.
        var map = Write(dir, "map.txt", string.Join("\n",
            $"<FILE>\t{dwg}", "<LAYOUTS>\tA1(1)\tA1(2)", "<VPSPLIT>\t1\t1", "<OPT>\tKEEPBLOCK0\t1",
            "<PROPS>\tNEW-WALL\t5\tDASHED\t0.5",
            "0\tNEW-ZERO\t4\t\t", "COL-A\tCOL-A\t2\tx\tx", "WALL-1\tNEW-WALL\t2\t\tx"));

        var output = Run(dir, "WILD_APPLY_MAP", $"\"{map}\"");

        Assert.Contains("#RESULT ok=1 total=1 layerfail=0", output);
        var result = ReadDwg(Path.Combine(dir, "layer_changed", "a.dwg"));
        Assert.Equal(["NEW-WALL", "COL-A", "COL-A"], EntityLayers(result, "*Model_Space"));
        Assert.Equal(["0", "NEW-WALL"], EntityLayers(result, "BLK"));
        Assert.Equal(["NEW-ZERO", "NEW-ZERO", "NEW-ZERO"], EntityLayers(result, "*Paper_Space"));
        var wall = Layer(result, "NEW-WALL");
        Assert.Equal((5, "DASHED", 50), ((int)wall["color"]!, (string)wall["linetype"]!, (int)wall["lineweight"]!));
        var vps = result["blocks"]!.AsArray().Single(b => (string)b!["name"]! == "*Paper_Space")!["entities"]!.AsArray();
        // vps[0] is the paper-space viewport itself, so vps[1] and vps[2] are the two map columns;
        // WALL-1's earlier freeze in vps[1] is replaced.
        Assert.Equal(["COL-A"], vps[1]!["frozen"]!.AsArray().Select(f => (string)f!).Order());
        Assert.Equal(["COL-A", "NEW-WALL"], vps[2]!["frozen"]!.AsArray().Select(f => (string)f!).Order());
    }

    [Fact]
    public void ExportCsvTemplate_LoadsAsRules()
    {
        // Because these layer names are mapped by rows of the exported template, the template can
        // be passed straight back as a rule CSV.
        var (dir, _, list) = Sample("""{"layers":[{"name":"1F柱"},{"name":"外壁"},{"name":"基礎"}]}""");
        var template = Path.Combine(dir, "template.csv");

        Assert.Contains("テンプレート出力: " + template, Run(dir, "EXPORT_CSV_TEMPLATE", $"\"{template}\""));
        var output = Run(dir, "WILD_RENAME_BATCH", $"\"{template}\"", $"\"{list}\"");

        Assert.Contains("#RESULT ok=1 total=1 layerfail=0", output);
        var result = ReadDwg(Path.Combine(dir, "layer_changed", "a.dwg"));
        Assert.Equal(1, (int)Layer(result, "D-STR-COLUMN")["color"]!);
        Assert.Equal("HIDDEN", (string)Layer(result, "D-WALL")["linetype"]!);
        Assert.NotNull(Layer(result, "D-FOUND"));
        Assert.Null(Layer(result, "1F柱"));
    }

    [Fact]
    public void Rules_LongestPatternWinsAndCyclesAreReportedAndLeftAlone()
    {
        var (dir, _, list) = Sample("""
            {"blocks":[{"name":"*Model_Space","entities":[{"layer":"ABC"},{"layer":"P"},{"layer":"Q"}]}]}
            """);
        // ABC matches *, A* and AB*, and AB*, the longest pattern, wins; P and Q map to each
        // other, so both are left as they are, counted in layerfail=2 and listed as a cycle in the
        // report.
        var csv = Write(dir, "r.csv", "P,Q\nQ,P\n*,X-ALL\nA*,X-A\nAB*,X-AB\n");

        var output = Run(dir, "WILD_RENAME_BATCH", $"\"{csv}\"", $"\"{list}\"");

        Assert.Contains("#RESULT ok=1 total=1 layerfail=2", output);
        Assert.Equal(["X-AB", "P", "Q"], EntityLayers(ReadDwg(Path.Combine(dir, "layer_changed", "a.dwg")), "*Model_Space"));
        Assert.Contains("[循環マップ] P", File.ReadAllText(ReportPath(output, "HTMLログ出力")));
    }

    [Fact]
    public void Rules_BadValuesAndConflictingPropertiesStopTheRunWithErrorReport()
    {
        var (dir, _, list) = Sample();
        // Four bad rows: an unknown colour name, lineweight 0.33, a target containing '<', and D-X
        // given colours 1 and 2 by two rules; the run stops before writing any output or a #RESULT
        // line.
        var csv = Write(dir, "r.csv", "*A*,D-A,purple\n*B*,D-B,,,0.33\n*C*,D<C\n*D*,D-X,1\n*E*,D-X,2\n");

        var output = Run(dir, "WILD_RENAME_BATCH", $"\"{csv}\"", $"\"{list}\"");

        Assert.Contains("ルールCSVに不正が 4 件あるため", output);
        var report = File.ReadAllText(ReportPath(output, "ルールエラーHTMLログ出力"));
        Assert.Contains("色不正", report);
        Assert.Contains("線の太さ不正", report);
        Assert.Contains("レイヤー名不正", report);
        Assert.Contains("プロパティ矛盾", report);
        Assert.False(Directory.Exists(Path.Combine(dir, "layer_changed")));
        Assert.DoesNotContain("#RESULT", output);
    }
}
