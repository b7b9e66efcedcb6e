/*
 * Runs layer_change.dll in AutoCAD's accoreconsole.exe. For each run it writes, in a work folder
 * under the user's temp folder (one subfolder per rule group), the rule CSV (RulesXlsxIo.Load,
 * then BuildIntermediateCsv), the list file (one drawing a line) or the map file, and the script
 * (FILEDIA 0, NETLOAD, the command and its answers, FILEDIA back to FileDiaRestore, QUIT), then
 * starts accoreconsole /s <script>.
 * Standard output is read as bytes, decoded as TextEncodingDetector says, and passed on line by
 * line; the plug-in's #RESULT, report and map lines are picked out of it. A cancelled token ends
 * the process.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace LayerChangeUi.Services;

public sealed class AccoreConsoleRunner
{
    private const string PluginDllName = "layer_change.dll";
    private const string Cancelled = "キャンセルしました。";

    /// <summary>スクリプトの最後に戻す FILEDIA の値。</summary>
    public int FileDiaRestore { get; set; } = 1;

    /// <summary>Program Files\Autodesk\AutoCAD * の最新版の accoreconsole.exe。</summary>
    public static string? DetectAccoreConsolePath()
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Autodesk");
        if (!Directory.Exists(root)) return null;
        return Directory.GetDirectories(root, "AutoCAD *")
            .Select(d => Path.Combine(d, "accoreconsole.exe"))
            .Where(File.Exists)
            .OrderByDescending(p => int.TryParse(Regex.Match(Path.GetFileName(Path.GetDirectoryName(p)!), @"\d+").Value, out var y) ? y : 0)
            .FirstOrDefault();
    }

    /// <summary>ユーザー用・全ユーザー用の Autodesk\ApplicationPlugins にある layer_change.dll。</summary>
    public static string? DetectPluginDllPath()
    {
        foreach (var folder in new[] { Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.CommonApplicationData })
        {
            var root = Path.Combine(Environment.GetFolderPath(folder), "Autodesk", "ApplicationPlugins");
            try
            {
                var found = Directory.Exists(root)
                    ? Directory.EnumerateFiles(root, PluginDllName, SearchOption.AllDirectories).FirstOrDefault()
                    : null;
                if (found != null) return found;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
        return null;
    }

    /// <summary>アプリと同じフォルダの layer_change.dll。</summary>
    public static string? AdjacentPluginDllPath()
    {
        var path = Path.Combine(AppContext.BaseDirectory, PluginDllName);
        return File.Exists(path) ? path : null;
    }

    /// <summary>ルールExcelごとに WILD_RENAME_BATCH を1回ずつ実行する。</summary>
    public async Task<BatchRunResult> RunGroupsAsync(
        string accorePath, string dllPath, IReadOnlyList<CsvRunGroup> groups, Action<string> onLine, CancellationToken ct)
    {
        var work = NewWorkDir();
        var runs = new List<(CsvRunGroup Group, ScriptRun Run)>();
        for (var i = 0; i < groups.Count; i++)
        {
            var dir = GroupDir(work, i);
            var csv = WriteRulesCsv(groups[i].CsvPath, dir, i, out var error);
            if (csv == null) return Result(work, runs, ct, error);
            var list = WriteList(dir, i, groups[i].DwgPaths);
            var run = await RunScriptAsync(accorePath, dllPath, dir, i, "WILD_RENAME_BATCH", [csv, list], onLine, ct);
            runs.Add((groups[i], run));
            if (run.StartError != null || ct.IsCancellationRequested) break;
        }
        return Result(work, runs, ct);
    }

    /// <summary>ルールExcelごとに WILD_EXPORT_MAP を実行し、中間マップを図面一覧の順のシートにする。</summary>
    public async Task<(BatchRunResult Result, List<LayerMapSheet> Sheets)> RunExportMapGroupsAsync(
        string accorePath, string dllPath, IReadOnlyList<CsvRunGroup> groups, IReadOnlyList<string> allDwgPaths,
        Action<string> onLine, CancellationToken ct)
    {
        var work = NewWorkDir();
        var runs = new List<(CsvRunGroup Group, ScriptRun Run)>();
        var sheets = new List<LayerMapSheet>();
        for (var i = 0; i < groups.Count; i++)
        {
            var dir = GroupDir(work, i);
            var csv = WriteRulesCsv(groups[i].CsvPath, dir, i, out var error);
            if (csv == null) return (Result(work, runs, ct, error), sheets);
            var list = WriteList(dir, i, groups[i].DwgPaths);
            var map = Path.Combine(dir, $"map_{i + 1}.txt");
            var run = await RunScriptAsync(accorePath, dllPath, dir, i, "WILD_EXPORT_MAP", [csv, list, map], onLine, ct);
            runs.Add((groups[i], run));
            if (run.StartError != null || ct.IsCancellationRequested) break;
            if (File.Exists(map)) sheets.AddRange(ReadMapFile(map, groups[i].CsvPath));
        }

        var order = allDwgPaths.ToList();
        int Order(LayerMapSheet s)
        {
            var i = order.FindIndex(p => string.Equals(Path.GetFullPath(p), Path.GetFullPath(s.DwgPath), StringComparison.OrdinalIgnoreCase));
            return i < 0 ? int.MaxValue : i;
        }
        return (Result(work, runs, ct), sheets.OrderBy(Order).ToList());
    }

    /// <summary>対比表のシートを1つのマップファイルにして WILD_APPLY_MAP を1回実行する。</summary>
    public async Task<BatchRunResult> RunApplyMapAsync(
        string accorePath, string dllPath, IReadOnlyList<LayerMapSheet> sheets, Action<string> onLine, CancellationToken ct)
    {
        var work = NewWorkDir();
        var sb = new StringBuilder();
        var rulesByPath = new Dictionary<string, RulesXlsxData>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in sheets)
        {
            sb.Append("<FILE>\t").Append(s.DwgPath).Append('\n');
            sb.Append("<LAYOUTS>\t").Append(string.Join("\t", s.Layouts)).Append('\n');
            sb.Append("<VPSPLIT>\t").Append(string.Join("\t", s.Layouts.Select((_, i) => s.IsVpSplit(i) ? "1" : "0"))).Append('\n');
            if (s.KeepBlockLayer0) sb.Append("<OPT>\tKEEPBLOCK0\t1\n");
            if (s.CsvPath != null)
            {
                if (!rulesByPath.TryGetValue(s.CsvPath, out var rules))
                {
                    try
                    {
                        rulesByPath[s.CsvPath] = rules = RulesXlsxIo.Load(s.CsvPath);
                    }
                    catch (Exception ex)
                    {
                        return Result(work, [], ct, RulesError(s.CsvPath, ex));
                    }
                }
                foreach (var l in rules.LayerRules.Where(l => l.HasAnyProperty))
                    sb.Append($"<PROPS>\t{l.Name}\t{l.Color}\t{l.Linetype}\t{l.Lineweight}\n");
            }
            foreach (var r in s.Rows)
            {
                sb.Append($"{r.Source}\t{r.Target}\t{r.EntityCount}");
                for (var i = 0; i < s.Layouts.Count; i++) sb.Append('\t').Append(i < r.TargetFrozen.Count && r.TargetFrozen[i] ? "x" : "");
                sb.Append('\n');
            }
        }
        var map = Path.Combine(work, "apply_map.txt");
        File.WriteAllText(map, sb.ToString(), new UTF8Encoding(false));
        var run = await RunScriptAsync(accorePath, dllPath, work, 0, "WILD_APPLY_MAP", [map], onLine, ct);
        return Result(work, [(new CsvRunGroup(), run)], ct);
    }

    /// <summary>1回の accoreconsole 実行で拾った結果。</summary>
    private sealed class ScriptRun
    {
        public int ExitCode { get; set; }
        public string? StartError { get; set; }
        public RunSummary? Summary { get; set; }
        public string? ReportPath { get; set; }
        public string? RuleErrorReportPath { get; set; }
        public List<string> ErrorLines { get; } = new();
    }

    private static string NewWorkDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "LayerChange", DateTime.Now.ToString("yyyyMMdd_HHmmss_") + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>グループごとのフォルダ。レポートはリスト・ルールCSVの隣に秒単位の名前で書かれるため分ける。</summary>
    private static string GroupDir(string work, int index) =>
        Directory.CreateDirectory(Path.Combine(work, (index + 1).ToString())).FullName;

    private static string RulesError(string xlsx, Exception ex) =>
        $"ルールExcelを読み込めません: {Path.GetFileName(xlsx)} — {ex.Message}";

    private static string? WriteRulesCsv(string xlsx, string work, int index, out string? error)
    {
        error = null;
        try
        {
            var path = Path.Combine(work, $"rules_{index + 1}.csv");
            File.WriteAllText(path, RulesXlsxIo.BuildIntermediateCsv(RulesXlsxIo.Load(xlsx), xlsx), new UTF8Encoding(false));
            return path;
        }
        catch (Exception ex)
        {
            error = RulesError(xlsx, ex);
            return null;
        }
    }

    private static string WriteList(string work, int index, IEnumerable<string> dwgPaths)
    {
        var path = Path.Combine(work, $"list_{index + 1}.txt");
        File.WriteAllLines(path, dwgPaths, new UTF8Encoding(false));
        return path;
    }

    private async Task<ScriptRun> RunScriptAsync(
        string accorePath, string dllPath, string work, int index, string command, string[] answers,
        Action<string> onLine, CancellationToken ct)
    {
        var script = Path.Combine(work, $"run_{index + 1}.scr");
        var lines = new List<string> { "FILEDIA", "0", "NETLOAD", Quote(dllPath), command };
        lines.AddRange(answers.Select(Quote));
        lines.AddRange(["FILEDIA", FileDiaRestore.ToString(), "QUIT"]);
        File.WriteAllLines(script, lines, new UTF8Encoding(true));

        var run = new ScriptRun();
        var psi = new ProcessStartInfo(accorePath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
            WorkingDirectory = work,
        };
        psi.ArgumentList.Add("/s");
        psi.ArgumentList.Add(script);
        Process process;
        try
        {
            process = Process.Start(psi) ?? throw new InvalidOperationException(accorePath);
        }
        catch (Exception ex)
        {
            run.StartError = $"accoreconsole.exe を起動できませんでした: {ex.Message}（{accorePath}）";
            return run;
        }

        using (process)
        using (ct.Register(() => { try { process.Kill(true); } catch (InvalidOperationException) { } }))
        {
            await ReadLinesAsync(process.StandardOutput.BaseStream, line =>
            {
                onLine(line);
                Pick(run, line);
            });
            await process.WaitForExitAsync(CancellationToken.None);
            run.ExitCode = process.ExitCode;
        }
        return run;
    }

    /// <summary>標準出力をバイトで読み、先頭で判定した文字コードで1行ずつ渡す。</summary>
    private static async Task ReadLinesAsync(Stream stream, Action<string> onLine)
    {
        var buffer = new byte[4096];
        var head = new MemoryStream();
        Decoder? decoder = null;
        var text = new StringBuilder();
        while (true)
        {
            var n = await stream.ReadAsync(buffer);
            if (decoder == null)
            {
                head.Write(buffer, 0, n);
                if (n > 0 && head.Length < 64) continue;
                var bytes = head.ToArray();
                var encoding = DetectConsoleEncoding(bytes);
                decoder = encoding.GetDecoder();
                var skip = encoding.GetPreamble().Length > 0 && bytes.AsSpan().StartsWith(encoding.GetPreamble()) ? encoding.GetPreamble().Length : 0;
                Append(bytes.AsSpan(skip), n == 0);
            }
            else
            {
                Append(buffer.AsSpan(0, n), n == 0);
            }
            if (n == 0) break;
        }
        if (text.Length > 0) onLine(text.ToString().TrimEnd('\r'));

        void Append(ReadOnlySpan<byte> bytes, bool flush)
        {
            var chars = new char[decoder!.GetCharCount(bytes, flush)];
            decoder.GetChars(bytes, chars, flush);
            foreach (var c in chars)
            {
                if (c != '\n')
                {
                    text.Append(c);
                    continue;
                }
                onLine(text.ToString().TrimEnd('\r'));
                text.Clear();
            }
        }
    }

    private static readonly Regex ResultLine = new(@"#RESULT ok=(\d+) total=(\d+) layerfail=(\d+)");

    /// <summary>レポート行（ルールエラーレポートも）の、パスの前に付く印。</summary>
    private const string ReportMark = "HTMLログ出力: ";

    /// <summary>プラグインの機械可読行・レポート行・エラー行を拾う。</summary>
    private static void Pick(ScriptRun run, string line)
    {
        var m = ResultLine.Match(line);
        if (m.Success)
        {
            run.Summary = new RunSummary(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value));
        }
        else if (line.Contains(ReportMark))
        {
            var path = line.Substring(line.IndexOf(ReportMark, StringComparison.Ordinal) + ReportMark.Length).Trim();
            if (line.Contains("ルールエラー" + ReportMark)) run.RuleErrorReportPath = path;
            else run.ReportPath = path;
        }
        else if (line.Contains("致命的なエラー:") || line.Contains("入力エラー") || line.Contains("ルールCSVに不正が"))
        {
            run.ErrorLines.Add(line.Trim());
        }
    }

    private static string Quote(string path) => "\"" + path + "\"";

    /// <summary>全実行が #RESULT を返し、失敗が無いときだけ成功。error は実行前に起きた失敗。</summary>
    private static BatchRunResult Result(string work, List<(CsvRunGroup Group, ScriptRun Run)> runs, CancellationToken ct, string? error = null)
    {
        var errors = new List<string>();
        if (ct.IsCancellationRequested) errors.Add(Cancelled);
        if (error != null) errors.Add(error);
        foreach (var (group, run) in runs.Where(_ => !ct.IsCancellationRequested))
        {
            var label = group.CsvPath.Length > 0 ? $"［{Path.GetFileName(group.CsvPath)}］" : string.Empty;
            if (run.StartError != null)
                errors.Add(run.StartError);
            else if (run.RuleErrorReportPath != null)
                errors.Add($"{label}ルールに不正があるため中止しました。ルールエラーレポートを確認してください: {run.RuleErrorReportPath}");
            else if (run.Summary == null)
                errors.Add($"{label}accoreconsole から結果が返りませんでした（終了コード {run.ExitCode}）。" + string.Join(" ", run.ErrorLines));
            else if (run.Summary.Ok < run.Summary.Total)
                errors.Add($"{label}{run.Summary.Total - run.Summary.Ok} / {run.Summary.Total} ファイルが失敗しました。レポートを確認してください。");
            else if (run.Summary.LayerFailures > 0)
                errors.Add($"{label}レイヤー変更の失敗が {run.Summary.LayerFailures} 件あります。レポートを確認してください。");
        }
        var reports = runs.Select(r => (r.Group.CsvPath, Path: r.Run.ReportPath ?? r.Run.RuleErrorReportPath))
            .Where(r => r.Path != null).Select(r => new GroupReport(r.CsvPath, r.Path!)).ToList();
        return new BatchRunResult
        {
            Success = errors.Count == 0,
            ExitCode = runs.Count > 0 ? runs[^1].Run.ExitCode : 0,
            WorkDir = work,
            GroupReports = reports,
            ReportHtmlPath = reports.FirstOrDefault()?.ReportHtmlPath,
            Error = errors.Count == 0 ? null : string.Join(" ", errors),
        };
    }

    /// <summary>WILD_EXPORT_MAP の中間マップ（タブ区切り）をシートにする。</summary>
    private static List<LayerMapSheet> ReadMapFile(string path, string csvPath)
    {
        var sheets = new List<LayerMapSheet>();
        LayerMapSheet? current = null;
        foreach (var line in File.ReadAllLines(path))
        {
            var parts = line.Split('\t');
            switch (parts[0])
            {
                case "<FILE>":
                    sheets.Add(current = new LayerMapSheet { DwgPath = parts.Length > 1 ? parts[1] : string.Empty, CsvPath = csvPath });
                    break;
                case "<LAYOUTS>":
                    current?.Layouts.AddRange(parts.Skip(1).Where(x => x.Length > 0));
                    break;
                case "<VPSPLIT>":
                    current?.VpSplit.AddRange(parts.Skip(1).Where(x => x.Length > 0).Select(x => x == "1"));
                    break;
                default:
                    if (current == null || parts.Length < 3 || parts[0].Length == 0) break;
                    var frozen = Enumerable.Range(0, current.Layouts.Count).Select(i => 3 + i < parts.Length && parts[3 + i] == "x").ToList();
                    current.Rows.Add(new LayerMapRow
                    {
                        Source = parts[0],
                        Target = parts[1],
                        EntityCount = int.TryParse(parts[2], out var n) ? n : 0,
                        SourceFrozen = frozen,
                        TargetFrozen = frozen.ToList(),
                    });
                    break;
            }
        }
        return sheets;
    }
}
