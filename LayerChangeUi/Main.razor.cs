/*
 * Collects rule workbooks and drawings, assigns one rule workbook per drawing, and drives batch
 * runs through the injected AccoreConsoleRunner. Every button handler edits the two lists
 * (_csvFiles and _dwgFiles) and calls MarkDirty, which sets the unsaved flag held in the shared
 * DirtyState service; the work file save and load routines copy those lists to and from DTOs. Run
 * has two modes. When _xlsxPath is set, it filters the sheets of the layer map and applies them;
 * otherwise it groups the checked drawings by rule and applies the rules directly. ExportLayerList
 * and UpdateExistingXlsx run the extraction over all drawings and write the workbook. During any
 * run, _isRunning locks the UI, output lines arrive through OnOutputLine, and Cancel fires the
 * token source made by BeginRun.
 */
using System.IO;
using System.Text;
using Microsoft.AspNetCore.Components;
using Microsoft.Win32;
using LayerChangeUi.Services;

namespace LayerChangeUi;

public partial class Main : ComponentBase
{
    /// <summary>
    /// Rule workbook paths, kept in insertion order; this order sets the dropdown order and the
    /// group order in BuildGroups, and every adder skips paths already present, ignoring case.
    /// </summary>
    private readonly List<string> _csvFiles = new();
    /// <summary>
    /// One entry per drawing path (duplicates compared ignoring case), each carrying its assigned
    /// rule, its target check and its keep-zero flag; this is what the work file saves.
    /// </summary>
    private readonly List<DwgEntry> _dwgFiles = new();
    // 一覧の行選択（Windowsエクスプローラ方式：クリック/Ctrl/Shift）。一括適用の対象になる
    private readonly HashSet<string> _selectedRows =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The row a Shift-click range starts from; plain and Ctrl clicks set it, and Shift clicks
    /// leave it alone, so repeated Shift-clicks re-span from the same row. It is cleared whenever
    /// its row leaves the list.
    /// </summary>
    private string? _anchorPath;
    /// <summary>
    /// Sentinel that matches the prompt option of the bulk dropdown; it must differ from "", which
    /// that dropdown uses to mean unassign.
    /// </summary>
    private string _bulkSelectValue = "__keep";
    // 対象DWG選択ダイアログで編集中のチェック状態（OKで確定）
    private HashSet<string> _pickerChecked = new(StringComparer.OrdinalIgnoreCase);
    private string _accorePath = "";
    private string _dllPath = "";
    // ⚙ を閉じたとき、値が変わっていれば保存する
    private string _loadedAccorePath = "";
    private string _loadedDllPath = "";
    // ⚙ FILEDIA の変更を閉じたときに設定ファイルへ保存する
    private string _fileDia = "1";
    /// <summary>
    /// Snapshot of the FILEDIA value last saved; CloseAdvanced compares against it so settings are
    /// written only on a real change.
    /// </summary>
    private string _loadedFileDia = "1";
    /// <summary>
    /// When non-null, Run uses the layer map workbook at this path instead of the rule groups, and
    /// the run button label switches to match.
    /// </summary>
    private string? _xlsxPath;
    /// <summary>
    /// One button per completion report; a null label renders as the single HTML report button.
    /// </summary>
    private readonly List<(string? Label, string ReportPath)> _reportButtons = new();

    private bool _isRunning;
    private bool _showAdvanced;
    private int _processedCount;
    private int _totalCount;
    private string? _statusMessage;
    private bool _statusIsError;
    private readonly StringBuilder _log = new();
    private CancellationTokenSource? _cts;
    private bool _showTargetPicker;
    // 画面下部に出す広告
    private string? _adUrl;
    private string? _adClickUrl;
    private string? _adCaption;
    // 更新通知（新しい版と入手先）
    private string? _updateVersion;
    private string? _updateUrl;

    /// <summary>作業ファイル（.lcwork）の未保存変更の状態</summary>
    [Inject] private DirtyState CloseGuard { get; set; } = default!;
    /// <summary>
    /// The flag is stored in the injected DirtyState rather than in this component, so every holder
    /// of that service instance sees the same unsaved state.
    /// </summary>
    private bool _isDirty { get => CloseGuard.IsDirty; set => CloseGuard.IsDirty = value; }
    [Inject] private StartupArgs Startup { get; set; } = default!;
    /// <summary>
    /// Null until a work file is saved or opened; it sets the window title, and while it is null
    /// OverwriteSave falls back to Save As.
    /// </summary>
    private string? _workPath;

    [Inject] private AccoreConsoleRunner Runner { get; set; } = default!;
    [Inject] private FileDialogService Dialogs { get; set; } = default!;

    protected override void OnInitialized()
    {
        // A saved accoreconsole path is used only if the file still exists; otherwise detection
        // runs.
        _accorePath = ExistingOr(SettingsStore.GetAccorePath(), AccoreConsoleRunner.DetectAccoreConsolePath) ?? "";
        // 隣接配置のDLLを最優先し、無ければ保存済み値→自動検出の順
        _dllPath = AccoreConsoleRunner.AdjacentPluginDllPath()
            ?? ExistingOr(SettingsStore.GetDllPath(), AccoreConsoleRunner.DetectPluginDllPath) ?? "";
        _loadedAccorePath = _accorePath;
        _loadedDllPath = _dllPath;
        // FILEDIA の保存値を復元
        _fileDia = SettingsStore.GetFileDiaRestore().ToString();
        _loadedFileDia = _fileDia;
        // The runner receives the restore value at startup, so a run without opening ⚙ still uses
        // the saved setting; any value other than "0" maps to 1.
        Runner.FileDiaRestore = _fileDia == "0" ? 0 : 1;
        // 広告（今日は表示しない指定がなければ表示）
        if (!Ads.HiddenToday())
        {
            var ad = Ads.TryGetCurrent();
            if (ad != null)
            {
                _adUrl = ad.VideoUrl;
                _adClickUrl = ad.ClickUrl;
                _adCaption = ad.Caption;
            }
        }
        // 最新版の通知
        var update = UpdateNotice.TryGet();
        if (update != null)
        {
            (_updateVersion, _updateUrl) = update.Value;
        }

        // 作業ファイルのクリック起動（Program.csがコマンドライン引数を保持）で起動したとき、その作業を展開する
        var startupWork = Startup.WorkFilePath;
        if (startupWork != null)
        {
            // Runs last, after tool paths are settled, so the loaded work replaces the empty lists
            // and its status message is the one shown at startup.
            ApplyWorkFile(startupWork);
        }
    }

    /// <summary>
    /// The detect delegate runs only when needed: with a saved path that no longer exists, or a
    /// null one, detect() supplies the value, which may itself be null.
    /// </summary>
    private static string? ExistingOr(string? saved, Func<string?> detect)
        => saved != null && File.Exists(saved) ? saved : detect();

    /// <summary>
    /// Counts target checks only; a checked drawing without a rule still counts here, and CanRun
    /// then rejects it.
    /// </summary>
    private int CheckedCount => _dwgFiles.Count(e => e.ConvertTarget);

    /// <summary>
    /// Checks only that the tool paths are non-blank, not that the files exist.
    /// </summary>
    private bool CanExport => _dwgFiles.Count > 0
        && _dwgFiles.All(e => e.CsvPath != null) // 変換対象に限らず全DWGにルールが必要（レイヤー一覧の抽出に全DWGを開く）
        && !string.IsNullOrWhiteSpace(_accorePath)
        && !string.IsNullOrWhiteSpace(_dllPath);

    /// <summary>
    /// In map mode the workbook decides what runs, so no checked drawings are required; in direct
    /// mode at least one drawing must be checked and every checked drawing needs a rule. Example: 3
    /// checked, one unassigned → false.
    /// </summary>
    private bool CanRun => !string.IsNullOrWhiteSpace(_accorePath)
        && !string.IsNullOrWhiteSpace(_dllPath)
        && (_xlsxPath != null
            || (CheckedCount > 0 && _dwgFiles.Where(e => e.ConvertTarget).All(e => e.CsvPath != null)));

    private string RunModeLabel => _xlsxPath != null
        ? "（Excel対比表を使用）"
        : $"（ルール直接適用・{CheckedCount} 件）";

    /// <summary>
    /// Integer truncation: 3 of 8 processed gives 37, not 37.5; the zero guard covers the idle
    /// state before any run.
    /// </summary>
    private int ProgressPercent => _totalCount == 0
        ? 0
        : (int)(100.0 * _processedCount / _totalCount);

    // ---------- ルールExcelファイル一覧 ----------

    private void AddCsvFiles()
    {
        // Collects per-file failure texts so that one bad workbook doesn't stop the rest of the
        // multi-selection from being added.
        var failed = new List<string>();
        foreach (var f in Dialogs.PickFiles("ルールExcelを選択（複数可）",
                                            "Excelブック (*.xlsx)|*.xlsx"))
        {
            // Already-listed paths are skipped silently, without validation and without an error.
            if (!_csvFiles.Contains(f, StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    RulesXlsxIo.Load(f); // 読めない版・形式不正は登録前に弾く
                    _csvFiles.Add(f);
                    MarkDirty();
                }
                catch (Exception ex)
                {
                    // Only the first line of the exception message is kept, so a multi-line parser
                    // error stays readable in the one-line status.
                    failed.Add(Path.GetFileName(f) + ": " + ex.Message.Split('\n')[0]);
                }
            }
        }
        // Runs after the loop, so adding the first and only workbook assigns it to every drawing
        // that is still unassigned.
        AutoAssignSingleCsv();
        if (failed.Count > 0)
        {
            _statusMessage = "追加できなかったルールExcelがあります — " + string.Join(" ／ ", failed);
            _statusIsError = true;
        }
    }

    private void ExportRuleTemplate()
    {
        var path = Dialogs.PickSaveFile("ルールExcelテンプレートの保存先", "Excelブック (*.xlsx)|*.xlsx",
                                        "レイヤー変換ルール.xlsx");
        if (path == null) return;
        try
        {
            // On success the template path joins the list like any picked workbook and is then
            // opened in its default application for editing.
            RulesXlsxIo.WriteTemplate(path);
            if (!_csvFiles.Contains(path, StringComparer.OrdinalIgnoreCase))
            {
                _csvFiles.Add(path);
                MarkDirty();
            }
            AutoAssignSingleCsv();
            OpenPath(path);
            _statusMessage = "テンプレートを出力して一覧に追加しました: "
                           + Path.GetFileName(path) + " — Excelで編集・保存してから実行してください";
            _statusIsError = false;
        }
        catch (Exception ex)
        {
            _statusMessage = "テンプレート出力に失敗: " + ex.Message + AccessHint.For(ex);
            _statusIsError = true;
        }
    }

    private void ClearCsvFiles()
    {
        _csvFiles.Clear();
        // No rule remains, so every assignment is cleared; target checks and keep-zero flags stay
        // as they are.
        foreach (var e in _dwgFiles) e.CsvPath = null;
        MarkDirty();
    }

    private void RemoveCsv(string path)
    {
        // Removes every case-insensitive match, then unassigns the drawings that pointed at it, so
        // no row keeps a rule that is no longer in the dropdown.
        _csvFiles.RemoveAll(c => string.Equals(c, path, StringComparison.OrdinalIgnoreCase));
        foreach (var e in _dwgFiles)
            if (string.Equals(e.CsvPath, path, StringComparison.OrdinalIgnoreCase)) e.CsvPath = null;
        MarkDirty();
    }

    /// <summary>ルールExcelが1つだけのときは、未割当のDWG全てに自動で割当てる（割当済みのDWGは変えない）</summary>
    private void AutoAssignSingleCsv()
    {
        // With zero or two or more workbooks nothing is auto-assigned, because the intended rule
        // can't be inferred.
        if (_csvFiles.Count != 1) return;
        foreach (var e in _dwgFiles)
            if (e.CsvPath == null) { e.CsvPath = _csvFiles[0]; MarkDirty(); }
    }

    /// <summary>割当プルダウンの表示名。ファイル名が被る場合だけ親フォルダ名を付す</summary>
    private string CsvLabel(string path)
    {
        var name = Path.GetFileName(path);
        // Example: C:\A\rules.xlsx and C:\B\rules.xlsx both exist, so the labels become
        // "rules.xlsx (A)" and "rules.xlsx (B)"; a file name that appears only once is shown bare.
        if (_csvFiles.Count(c =>
                string.Equals(Path.GetFileName(c), name, StringComparison.OrdinalIgnoreCase)) <= 1)
        {
            return name;
        }
        // For a file at a drive root the parent name is empty, so the bare name is returned.
        var parent = Path.GetFileName(Path.GetDirectoryName(path) ?? "") ?? "";
        return parent.Length == 0 ? name : name + " (" + parent + ")";
    }

    // ---------- DWGリスト ----------

    private void AddDwgFiles()
    {
        foreach (var f in Dialogs.PickFiles("対象DWGを選択（複数可）", "DWGファイル (*.dwg)|*.dwg"))
        {
            if (!_dwgFiles.Any(e => string.Equals(e.Path, f, StringComparison.OrdinalIgnoreCase)))
            {
                // A new row gets the sole workbook when exactly one exists; otherwise it starts
                // unassigned, and by DwgEntry defaults it is checked with keep-zero on.
                _dwgFiles.Add(new DwgEntry
                {
                    Path = f,
                    CsvPath = _csvFiles.Count == 1 ? _csvFiles[0] : null
                });
                MarkDirty();
            }
        }
    }

    private void ClearDwgFiles()
    {
        _dwgFiles.Clear();
        // Selection and anchor refer to rows by path, so both are reset together with the list.
        _selectedRows.Clear();
        _anchorPath = null;
        MarkDirty();
    }

    private void RemoveDwg(DwgEntry e)
    {
        _dwgFiles.Remove(e);
        _selectedRows.Remove(e.Path);
        // Clears the anchor if its row is removed, so a later Shift-click doesn't span from a path
        // that is gone.
        if (string.Equals(_anchorPath, e.Path, StringComparison.OrdinalIgnoreCase)) _anchorPath = null;
        MarkDirty();
    }

    // ---------- 単一行選択（クリック／Ctrl／Shift） ----------

    private void RowClick(DwgEntry entry, Microsoft.AspNetCore.Components.Web.MouseEventArgs me)
    {
        // Clicks are ignored during a run so the selection can't change under the bulk controls.
        if (_isRunning) return;
        if (me.ShiftKey && _anchorPath != null)
        {
            // 範囲選択：起点からクリック行までを置き換え選択
            int anchor = _dwgFiles.FindIndex(x =>
                string.Equals(x.Path, _anchorPath, StringComparison.OrdinalIgnoreCase));
            int idx = _dwgFiles.IndexOf(entry);
            // If the anchor path is not found, the range collapses to the clicked row alone.
            if (anchor < 0) anchor = idx;
            // Shift replaces the selection instead of extending it. Example: anchor at row 5,
            // click row 2 → rows 2 to 5 are selected.
            _selectedRows.Clear();
            for (int i = Math.Min(anchor, idx); i <= Math.Max(anchor, idx); i++)
                _selectedRows.Add(_dwgFiles[i].Path);
        }
        else if (me.CtrlKey)
        {
            // HashSet.Remove returns false when the path was absent, so one call toggles the row
            // in either direction.
            if (!_selectedRows.Remove(entry.Path)) _selectedRows.Add(entry.Path);
            _anchorPath = entry.Path;
        }
        else
        {
            _selectedRows.Clear();
            _selectedRows.Add(entry.Path);
            _anchorPath = entry.Path;
        }
    }

    private void SelectAllRows()
    {
        // Selection isn't saved in the work file, so none of the selection handlers calls
        // MarkDirty.
        foreach (var e in _dwgFiles) _selectedRows.Add(e.Path);
    }

    private void ClearRowSelection() => _selectedRows.Clear();

    // ---------- 行ごとの適用ルール ----------

    private void SetRowCsv(DwgEntry e, ChangeEventArgs a)
    {
        // The "（未割当）" option posts "", which maps to null, meaning unassigned.
        var v = a.Value?.ToString() ?? "";
        e.CsvPath = v.Length == 0 ? null : v;
        MarkDirty();
    }

    /// <summary>一括選択プルダウン：選択中の行へ適用ルールをまとめて割当て、プルダウンは未選択に戻す</summary>
    private void ApplyCsvToSelected(ChangeEventArgs a)
    {
        var v = a.Value?.ToString() ?? "__keep";
        // Picking the prompt option applies nothing.
        if (v == "__keep") return;
        string? csv = v.Length == 0 ? null : v;
        bool changed = false;
        foreach (var e in _dwgFiles)
        {
            // Compares ignoring case, so re-applying the same rule doesn't mark the work dirty.
            if (_selectedRows.Contains(e.Path) && !string.Equals(e.CsvPath, csv, StringComparison.OrdinalIgnoreCase))
            {
                e.CsvPath = csv;
                changed = true;
            }
        }
        if (changed) MarkDirty();
        // Resets the bound value so the dropdown shows the prompt again, ready for the next bulk
        // apply.
        _bulkSelectValue = "__keep";
    }

    private void SetRowKeepZero(DwgEntry e, ChangeEventArgs a)
    {
        // The checkbox posts a boolean; any other value reads as false.
        bool v = a.Value is true;
        if (e.KeepBlockZero == v) return;
        e.KeepBlockZero = v;
        MarkDirty();
    }

    /// <summary>
    /// Checked only when every selected row has keep-zero; a mixed selection shows unchecked, and
    /// clicking it then sets all of them to true.
    /// </summary>
    private bool SelectedAllKeepZero =>
        _selectedRows.Count > 0
        && _dwgFiles.Where(e => _selectedRows.Contains(e.Path)).All(e => e.KeepBlockZero);

    private void ApplyKeepZeroToSelected(ChangeEventArgs a)
    {
        bool v = a.Value is true;
        bool changed = false;
        foreach (var e in _dwgFiles)
        {
            if (_selectedRows.Contains(e.Path) && e.KeepBlockZero != v)
            {
                e.KeepBlockZero = v;
                changed = true;
            }
        }
        if (changed) MarkDirty();
    }

    // ---------- 「変換するDWGを選択」ダイアログ ----------

    private void OpenTargetPicker()
    {
        // Works on a copy of the current targets, so Cancel or the backdrop discards edits and
        // only ConfirmTargetPicker writes them back.
        _pickerChecked = new HashSet<string>(
            _dwgFiles.Where(e => e.ConvertTarget).Select(e => e.Path),
            StringComparer.OrdinalIgnoreCase);
        _showTargetPicker = true;
    }

    private void PickerToggle(string path, ChangeEventArgs a)
    {
        if (a.Value is true) _pickerChecked.Add(path);
        else _pickerChecked.Remove(path);
    }

    private void PickerCheckAll()
    {
        foreach (var e in _dwgFiles) _pickerChecked.Add(e.Path);
    }

    private void PickerUncheckAll() => _pickerChecked.Clear();

    private void ConfirmTargetPicker()
    {
        bool changed = false;
        foreach (var e in _dwgFiles)
        {
            bool t = _pickerChecked.Contains(e.Path);
            // Only rows whose check actually changed mark the work dirty.
            if (e.ConvertTarget != t) { e.ConvertTarget = t; changed = true; }
        }
        _showTargetPicker = false;
        if (changed) MarkDirty();
    }

    private void CloseTargetPicker() => _showTargetPicker = false;

    // ---------- 作業ファイル（新規／開く／保存／名前を付けて保存） ----------

    /// <summary>未保存の変更を破棄してよいか（trueなら続行。保存済みなら常にtrue）</summary>
    private bool ConfirmDiscardChanges()
    {
        // With nothing unsaved the dialog is skipped.
        if (!_isDirty) return true;
        var r = System.Windows.MessageBox.Show(
            "保存していない変更があります。破棄して続行しますか？",
            "複数DWGレイヤー一発整理",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question);
        return r == System.Windows.MessageBoxResult.Yes;
    }

    private void UpdateWindowTitle()
    {
        // With no application or main window yet, the title is left unchanged and no exception is
        // raised.
        var w = System.Windows.Application.Current?.MainWindow;
        if (w == null) return;
        w.Title = _workPath == null
            ? "複数DWGレイヤー一発整理"
            : Path.GetFileName(_workPath) + " - 複数DWGレイヤー一発整理";
    }

    private void MarkDirty() => _isDirty = true;

    /// <summary>
    /// Clears the report buttons, log and progress counters so results from earlier work don't show
    /// against newly loaded lists.
    /// </summary>
    private void ClearRunArtifacts()
    {
        _reportButtons.Clear();
        _log.Clear();
        _processedCount = 0;
        _totalCount = 0;
    }

    private void NewWork()
    {
        // Tool paths, FILEDIA and the ad and update banners are settings, not work, so they
        // survive a reset.
        if (!ConfirmDiscardChanges()) return;
        _csvFiles.Clear();
        _dwgFiles.Clear();
        _selectedRows.Clear();
        _anchorPath = null;
        _xlsxPath = null;
        _workPath = null;
        _isDirty = false;
        _statusMessage = null;
        _statusIsError = false;
        ClearRunArtifacts();
        UpdateWindowTitle();
    }

    private void SaveWorkAs()
    {
        // 既定：現在開いている作業ファイル／なければ対象DWGと同じフォルダ
        var dir = _workPath != null ? Path.GetDirectoryName(_workPath)
                 : _dwgFiles.Count > 0 ? Path.GetDirectoryName(_dwgFiles[0].Path) : null;
        var name = _workPath != null ? Path.GetFileName(_workPath) : "layer_change_作業.lcwork";
        var path = Dialogs.PickSaveFile("作業ファイルの保存先", "作業ファイル (*.lcwork)|*.lcwork", name, dir);
        if (path == null) return;
        SaveWorkTo(path);
    }

    private void OverwriteSave()
    {
        if (_workPath == null) { SaveWorkAs(); return; }
        SaveWorkTo(_workPath);
    }

    private void SaveWorkTo(string path)
    {
        try
        {
            // Saves the rule list and, per drawing, its path, rule, target check and keep-zero
            // flag; row selection and the map workbook path are not written.
            WorkFileIo.Save(path, new WorkFileDto(
                WorkFileIo.CurrentFormatVersion,
                _csvFiles.ToList(),
                _dwgFiles.Select(e => new WorkDwgDto(e.Path, e.CsvPath, e.ConvertTarget, e.KeepBlockZero)).ToList()));
            // Only after a successful write does the file become the current work and the dirty
            // flag clear; on failure both stay as they were.
            _workPath = path;
            _isDirty = false;
            _statusMessage = "作業を保存しました: " + Path.GetFileName(path);
            _statusIsError = false;
            UpdateWindowTitle();
        }
        catch (Exception ex)
        {
            _statusMessage = "作業の保存に失敗: " + ex.Message + AccessHint.For(ex);
            _statusIsError = true;
        }
    }

    private void OpenWork()
    {
        if (!ConfirmDiscardChanges()) return;
        var p = Dialogs.PickFile("作業ファイルを選択", "作業ファイル (*.lcwork)|*.lcwork");
        if (p == null) return;
        ApplyWorkFile(p);
    }

    /// <summary>作業ファイルを読んで画面へ反映する（参照切れは黙って落とさず集計して案内）</summary>
    private void ApplyWorkFile(string p)
    {
        try
        {
            // Loading comes before any clearing, so a file that fails to parse leaves the current
            // lists intact and only sets an error status.
            var d = WorkFileIo.Load(p);
            _csvFiles.Clear();
            _dwgFiles.Clear();
            _selectedRows.Clear();
            _anchorPath = null;
            _xlsxPath = null;
            int missing = 0;
            // A null list in the file counts as empty.
            foreach (var c in d.CsvFiles ?? Array.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(c)) continue;
                // 拡張子で正しいルールファイルだけを読む（読めないファイルは一覧に載せず集計に出す）
                if (!c.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase)) { missing++; continue; }
                if (!_csvFiles.Contains(c, StringComparer.OrdinalIgnoreCase))
                {
                    _csvFiles.Add(c);
                    // A missing rule file is still listed, so rows that reference it keep their
                    // assignment; it only adds to the count.
                    if (!File.Exists(c)) missing++;
                }
            }
            foreach (var e in d.DwgFiles ?? Array.Empty<WorkDwgDto>())
            {
                if (string.IsNullOrWhiteSpace(e.Path)) continue;
                if (_dwgFiles.Any(x => string.Equals(x.Path, e.Path, StringComparison.OrdinalIgnoreCase))) continue;
                // A rule reference is kept only if it names a workbook that made it into the list.
                string? csv = e.CsvPath != null
                              && _csvFiles.Contains(e.CsvPath, StringComparer.OrdinalIgnoreCase)
                    ? e.CsvPath : null;
                // Example: the file lists one rule ending in .csv, and two drawings point at it;
                // the count grows by 1 for the rule and 1 for each drawing, 3 in all, and both
                // drawings load unassigned.
                if (e.CsvPath != null && csv == null) missing++;
                _dwgFiles.Add(new DwgEntry
                {
                    Path = e.Path,
                    CsvPath = csv,
                    ConvertTarget = e.ConvertTarget,
                    KeepBlockZero = e.KeepBlockLayer0
                });
                // Missing drawings still load with their settings; they only add to the count
                // shown in the status.
                if (!File.Exists(e.Path)) missing++;
            }
            _workPath = p;
            _isDirty = false;
            ClearRunArtifacts();
            UpdateWindowTitle();
            _statusMessage = missing == 0
                ? "作業を読み込みました: " + Path.GetFileName(p)
                : $"作業を読み込みました（見つからないファイル等が {missing} 件あります — 実行前に確認してください）";
            // Any missing reference turns the load message into an error-styled status, though the
            // work is still loaded.
            _statusIsError = missing > 0;
        }
        catch (Exception ex)
        {
            _statusMessage = "作業ファイルを読み込めませんでした: " + ex.Message;
            _statusIsError = true;
        }
    }

    // ---------- ファイル選択ダイアログ ----------

    private void PickAccore()
    {
        var p = Dialogs.PickFile("accoreconsole.exe を選択", "accoreconsole.exe|accoreconsole.exe");
        // Picking only updates the field; nothing is saved until the ⚙ dialog closes.
        if (p != null) _accorePath = p;
    }

    private void PickDll()
    {
        var p = Dialogs.PickFile("layer_change.dll を選択", "DLLファイル (*.dll)|*.dll");
        if (p != null) _dllPath = p;
    }

    private void ToggleAdvanced()
    {
        // Clicking the gear while the dialog is open goes through CloseAdvanced, so closing by
        // either route saves changes.
        if (_showAdvanced) CloseAdvanced(); else _showAdvanced = true;
    }

    /// <summary>⚙を閉じるとき、ツール設定が前回保存時から変わっていれば保存して反映する</summary>
    private void CloseAdvanced()
    {
        _showAdvanced = false;
        // Values are compared after trimming, so stray spaces alone don't trigger a save.
        string acc = _accorePath.Trim();
        string dll = _dllPath.Trim();
        if (acc != _loadedAccorePath || dll != _loadedDllPath)
        {
            SettingsStore.SaveToolPaths(acc, dll);
            _loadedAccorePath = acc;
            _loadedDllPath = dll;
        }
        if (_fileDia != _loadedFileDia)
        {
            // The runner's value is updated together with the saved one, so the next run uses the
            // new restore value at once.
            int v = _fileDia == "0" ? 0 : 1;
            SettingsStore.SetFileDiaRestore(v);
            Runner.FileDiaRestore = v;
            _loadedFileDia = _fileDia;
        }
    }

    // 広告（今日は表示しない／クリック先を開く）
    private void HideAdToday()
    {
        Ads.HideToday();
        // Clearing the URL removes the ad box on the next render.
        _adUrl = null;
    }

    private void OpenAdLink()
    {
        if (_adClickUrl == null) return;
        try
        {
            // Shell execution opens the link in the default handler, and any launch failure is
            // ignored without a status message.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_adClickUrl)
            {
                UseShellExecute = true
            })!.Dispose();
        }
        catch { }
    }

    private void ShowLicense()
    {
        // The license file is looked up in the application's base directory.
        string path = Path.Combine(AppContext.BaseDirectory, "LICENSE.txt");
        if (!File.Exists(path))
        {
            _statusMessage = "使用許諾のファイルが見つかりません: " + path;
            _statusIsError = true;
            return;
        }
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path)
            {
                UseShellExecute = true
            })?.Dispose();
        }
        catch (Exception ex)
        {
            _statusMessage = $"使用許諾を開けませんでした: {ex.Message}（場所: {path}）";
            _statusIsError = true;
        }
    }

    // ---------- 更新通知 ----------

    private void OpenUpdateLink()
    {
        if (_updateUrl == null) return;
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_updateUrl)
            {
                UseShellExecute = true
            })!.Dispose();
        }
        catch { }
    }

    private void DismissUpdate()
    {
        // Records the dismissed version in settings, then hides the banner for this session.
        if (_updateVersion != null) SettingsStore.SetUpdateDismissedVersion(_updateVersion);
        _updateVersion = null;
        _updateUrl = null;
    }

    // ---------- 実行 ----------

    private async Task Run()
    {
        if (_isRunning) return; // 二重起動防止（ボタンdisabledに加えて保険）
        try
        {
        int skippedUnchecked = 0; // 対象外トグルで除外したシート数
        int skippedUnknown = 0;   // DWG一覧に対応ファイルが無いシート数
        bool xlsxOpenInExcel = false; // xlsx使用中、読み取った時点でExcelが開いていたか
        BatchRunResult result;
        // Map mode takes precedence whenever a map workbook is chosen, even if rule groups are
        // also ready.
        if (_xlsxPath != null)
        {
            // Excel対比表モード。変換対象外のDWGのシートはスキップ
            List<LayerMapSheet> all;
            try
            {
                // A read failure aborts before any run state is set, and ClearRunArtifacts removes
                // results from the previous run.
                all = XlsxIo.ReadLayerMap(_xlsxPath);
            }
            catch (Exception ex)
            {
                _statusMessage = "対比表の読み取りに失敗: " + ex.Message
                                 + "（Excelで開いたままの場合は閉じてから再実行してください）";
                _statusIsError = true;
                ClearRunArtifacts();
                return;
            }
            if (all.Count == 0)
            {
                _statusMessage = "対比表に有効なシートがありません（B1セルの対象ファイルパスを確認してください）。";
                _statusIsError = true;
                ClearRunArtifacts();
                return;
            }
            // xlsx使用中の検出（読み取った瞬間にExcelが開いていたか。開いた後に保存した分は反映されない注意にも使う）
            try
            {
                string? dir = Path.GetDirectoryName(_xlsxPath);
                // Excel keeps a "~$"-prefixed owner file beside an open workbook; finding one only
                // adds a warning to the result, it does not stop the run.
                if (dir != null && File.Exists(Path.Combine(dir, "~$" + Path.GetFileName(_xlsxPath))))
                    xlsxOpenInExcel = true;
            }
            catch { }
            // シートB1の対象ファイルパスでDWG一覧と突き合わせる（大文字小文字・経路表記差を吸収）
            var mapDwgs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Each sheet's path is normalized to a full path so it matches the list despite
            // differences in path notation; paths that can't be normalized are skipped.
            foreach (var s in all)
            {
                try { mapDwgs.Add(Path.GetFullPath(s.DwgPath)); } catch (Exception) { }
            }
            // With an empty drawing list the sheets pass on as read, so no filtering or rule
            // lookup happens here.
            if (_dwgFiles.Count > 0)
            {
                // フルパスでDWG一覧を引けるようにする
                var byFull = new Dictionary<string, DwgEntry>(StringComparer.OrdinalIgnoreCase);
                foreach (var e in _dwgFiles)
                {
                    // If two list entries normalize to the same path, TryAdd keeps the first.
                    try { byFull.TryAdd(Path.GetFullPath(e.Path), e); } catch (Exception) { }
                }
                var kept = new List<LayerMapSheet>();
                foreach (var s in all)
                {
                    DwgEntry? entry = null;
                    // A sheet whose path fails to normalize counts as unknown and is skipped.
                    try { byFull.TryGetValue(Path.GetFullPath(s.DwgPath), out entry); } catch (Exception) { }
                    if (entry == null)
                    {
                        skippedUnknown++;
                        continue; // DWG一覧に無いファイルのシートは処理しない
                    }
                    if (!entry.ConvertTarget)
                    {
                        skippedUnchecked++;
                        continue; // 変換対象チェックで外されたDWGのシートはスキップ
                    }
                    // 解決したルール・ブロック内0レイヤー維持をシートへ反映
                    s.CsvPath = entry.CsvPath;
                    s.KeepBlockLayer0 = entry.KeepBlockZero;
                    kept.Add(s);
                }
                all = kept;
                // 変換対象チェック済みのDWGが対比表に無ければ、使う対比表を誤っている
                // （シートが削除・破損した場合など）。黙って何もしないのは紛らわしい
                int missing = 0;
                // Checked drawings with no sheet abort the whole run. Example: 5 checked, 4 sheets
                // matched → 1 missing → error, nothing converted.
                foreach (var e in _dwgFiles)
                {
                    if (!e.ConvertTarget) continue;
                    try { if (!mapDwgs.Contains(Path.GetFullPath(e.Path))) missing++; }
                    catch (Exception) { missing++; }
                }
                if (missing > 0)
                {
                    _statusMessage = $"変換対象チェック済みのDWG {missing}件が対比表にありません"
                        + "（シートが削除/破損しているか、別の対比表です）。対比表を出力し直すか、対象チェックを外してください。";
                    _statusIsError = true;
                    ClearRunArtifacts();
                    return;
                }
            }
            // Reached when every sheet was unknown or unchecked.
            if (all.Count == 0)
            {
                _statusMessage = "変換対象のシートがありません（「変換するDWGを選択」のチェックと、対比表の対象ファイルを確認してください）。";
                _statusIsError = true;
                ClearRunArtifacts();
                return;
            }
            // BeginRun comes only after validation, so the early returns never show a progress
            // bar; the total is the number of sheets to apply.
            BeginRun(all.Count);
            result = await Runner.RunApplyMapAsync(
                _accorePath.Trim(), _dllPath.Trim(), all,
                OnOutputLine,
                _cts!.Token);
        }
        else
        {
            // Direct mode: only checked drawings that have a rule form groups, and the total is
            // the number of drawings across all groups.
            var groups = BuildGroups(checkedOnly: true);
            BeginRun(groups.Sum(g => g.DwgPaths.Count));
            result = await Runner.RunGroupsAsync(
                _accorePath.Trim(), _dllPath.Trim(), groups,
                OnOutputLine,
                _cts!.Token);
        }

        // Report buttons are rebuilt even on failure, so partial reports stay reachable.
        SetReportButtons(result);
        if (result.Success)
        {
            var skipped = new List<string>();
            if (skippedUnchecked > 0) skipped.Add($"対象外チェック {skippedUnchecked} シート");
            if (skippedUnknown > 0) skipped.Add($"DWG一覧に無い {skippedUnknown} シート");
            _statusMessage = skipped.Count == 0
                ? "完了しました。"
                : "完了しました（対比表のうち " + string.Join("・", skipped) + " をスキップ）。";
            if (xlsxOpenInExcel)
            {
                _statusMessage += " ※対比表がExcelで開かれていました。未保存の編集は反映されていません。";
            }
            _statusIsError = false;
        }
        else
        {
            _statusMessage = result.Error ?? "失敗しました。";
            _statusIsError = true;
        }
        // Called explicitly because the status is set after awaits on the runner, outside any
        // event handler's automatic re-render.
        StateHasChanged();
        }
        finally
        {
            // 例外／キャンセルでも実行中ロックを必ず解除する
            _isRunning = false;
        }
    }

    /// <summary>適用ルールごとにDWGをグループ化する（checkedOnly時は変換対象のみ）</summary>
    private List<CsvRunGroup> BuildGroups(bool checkedOnly)
    {
        // Drawings without a rule are left out here. checkedOnly=false is used by the export and
        // update runs, so the map covers every drawing.
        var withRule = _dwgFiles.Where(e => e.CsvPath != null && (!checkedOnly || e.ConvertTarget)).ToList();
        var groups = new List<CsvRunGroup>();
        foreach (var csv in _csvFiles)
        {
            // Groups follow the order of _csvFiles. Example: rules [R1,R2] with a→R2, b→R1, c→R2
            // give R1:[b], R2:[a,c]; a rule with no drawings forms no group.
            var paths = withRule.Where(e => string.Equals(e.CsvPath, csv, StringComparison.OrdinalIgnoreCase))
                                .Select(e => e.Path).ToList();
            if (paths.Count > 0) groups.Add(new CsvRunGroup { CsvPath = csv, DwgPaths = paths });
        }
        return groups;
    }

    /// <summary>完了レポートボタンを作る。レポートが複数あればルールExcelごとに分ける</summary>
    private void SetReportButtons(BatchRunResult result)
    {
        _reportButtons.Clear();
        // Only group reports that produced an HTML file count.
        var groups = result.GroupReports.Where(g => g.ReportHtmlPath != null).ToList();
        // With two or more reports, each button is labeled by its rule workbook name; with one or
        // none, the overall report is used.
        if (groups.Count >= 2)
        {
            foreach (var g in groups)
                _reportButtons.Add((Path.GetFileName(g.CsvPath), g.ReportHtmlPath!));
        }
        else if (result.ReportHtmlPath != null)
        {
            _reportButtons.Add((null, result.ReportHtmlPath));
        }
    }

    private void BeginRun(int totalCount)
    {
        // Sets the running lock and resets progress, status, reports and log together so the UI
        // starts the run from a blank state.
        _isRunning = true;
        _processedCount = 0;
        _totalCount = totalCount;
        _statusMessage = null;
        _reportButtons.Clear();
        _log.Clear();
        // A new token source each run means Cancel only affects the run in progress.
        _cts = new CancellationTokenSource();
    }

    // ---------- xlsx ----------

    private async Task ExportLayerList()
    {
        if (_isRunning) return;
        var first = _dwgFiles.Count > 0 ? Path.GetDirectoryName(_dwgFiles[0].Path) : null;
        var savePath = Dialogs.PickSaveFile("レイヤー対比表の保存先", "Excelブック (*.xlsx)|*.xlsx",
                                            "レイヤー対比表.xlsx", first);
        if (savePath == null) return;

        try
        {
        var groups = BuildGroups(checkedOnly: false); // 対比表は変換対象チェックに関わらず全DWGで行う
        // Progress total is every drawing, matching the full list of paths passed to the runner.
        BeginRun(_dwgFiles.Count);

        // The runner receives the rule groups plus the full path list and returns the run result
        // together with the extracted sheets.
        var (result, sheets) = await Runner.RunExportMapGroupsAsync(
            _accorePath.Trim(), _dllPath.Trim(), groups,
            _dwgFiles.Select(e => e.Path).ToList(),
            OnOutputLine,
            _cts!.Token);

        // Writing happens only if the run succeeded and at least one sheet came back.
        if (result.Success && sheets.Count > 0)
        {
            try
            {
                XlsxIo.WriteLayerMap(savePath, sheets);
                // Setting the path switches the next Run into map mode.
                _xlsxPath = savePath;
                _statusMessage = $"対比表を出力しました（{sheets.Count}シート）。Excelで「変換後」列を編集・保存後、一括変換を実行してください。";
                _statusIsError = false;
                OpenPath(savePath);
            }
            catch (Exception ex)
            {
                _statusMessage = "xlsx出力に失敗: " + ex.Message + AccessHint.For(ex);
                _statusIsError = true;
            }
        }
        else if (result.Success)
        {
            _statusMessage = "レイヤーを抽出できたDWGがありません（ログを確認してください）。";
            _statusIsError = true;
        }
        else
        {
            _statusMessage = result.Error ?? "レイヤー一覧の抽出に失敗しました。";
            _statusIsError = true;
        }
        StateHasChanged();
        }
        finally
        {
            _isRunning = false;
        }
    }

    /// <summary>既存の対比表（現在のxlsxパス）へ、最新のDWGを読んで追記・削除する。
    /// 「変換後の設定」等の入力済み内容は保つ</summary>
    private async Task UpdateExistingXlsx()
    {
        if (_isRunning) return;
        if (_xlsxPath == null) return;
        try
        {
            string? dir = Path.GetDirectoryName(_xlsxPath);
            // The Excel owner-file check runs before any reading, because the workbook at this
            // same path is overwritten later.
            if (dir != null && File.Exists(Path.Combine(dir, "~$" + Path.GetFileName(_xlsxPath))))
            {
                _statusMessage = "対比表がExcelで開かれています。Excelを閉じてから「既存Excelを更新」を実行してください。";
                _statusIsError = true;
                ClearRunArtifacts();
                return;
            }
        }
        catch { }
        List<LayerMapSheet> existing;
        try
        {
            // The existing map is read before extraction, so a read error costs no run.
            existing = XlsxIo.ReadLayerMap(_xlsxPath);
        }
        catch (Exception ex)
        {
            _statusMessage = "既存の対比表を読み取れません: " + ex.Message
                + "（Excelで開いたままの場合は閉じてから再実行してください）";
            _statusIsError = true;
            ClearRunArtifacts();
            return;
        }
        try
        {
            var groups = BuildGroups(checkedOnly: false);
            BeginRun(_dwgFiles.Count);
            var (result, sheets) = await Runner.RunExportMapGroupsAsync(
                _accorePath.Trim(), _dllPath.Trim(), groups,
                _dwgFiles.Select(e => e.Path).ToList(),
                OnOutputLine,
                _cts!.Token);
            if (result.Success && sheets.Count > 0)
            {
                try
                {
                    // The merge keeps existing entries and adds or removes rows to match the fresh
                    // extraction; the counts it returns feed the status message.
                    var mr = XlsxIo.MergeLayerMap(existing, sheets);
                    // No sheet matched the current drawings, so nothing is written and the
                    // existing workbook stays unchanged.
                    if (mr.MatchedSheets == 0)
                    {
                        _statusMessage = "この対比表には現在のDWGに対応するシートが1つもありません（別のプロジェクトの対比表を選択していませんか？）。更新を中止しました — 既存の対比表は変更していません。";
                        _statusIsError = true;
                        return;
                    }
                    // Overwrites the workbook at the same path with the merged sheets.
                    XlsxIo.WriteLayerMap(_xlsxPath, mr.Merged);
                    string rm = mr.RemovedSheets > 0
                        ? $"対応するDWGが無い既存シート {mr.RemovedSheets} 件は削除しました。" : "";
                    _statusMessage = $"対比表を更新しました（{mr.Merged.Count}シート・レイヤー追加 {mr.AddedRows} 件・削除 {mr.RemovedRows} 件。"
                        + $"入力済みの変換後の設定は維持しています）。{rm}";
                    _statusIsError = false;
                    OpenPath(_xlsxPath);
                }
                catch (Exception ex)
                {
                    _statusMessage = "対比表の更新に失敗: " + ex.Message
                        + "（Excelで開いたままの場合は閉じてから再実行してください）" + AccessHint.For(ex);
                    _statusIsError = true;
                }
            }
            else if (result.Success)
            {
                _statusMessage = "レイヤーを抽出できたDWGがありません（ログを確認してください）。既存の対比表は変更していません。";
                _statusIsError = true;
            }
            else
            {
                _statusMessage = (result.Error ?? "レイヤー一覧の抽出に失敗しました。") + " 既存の対比表は変更していません。";
                _statusIsError = true;
            }
            StateHasChanged();
        }
        finally
        {
            _isRunning = false;
        }
    }

    private void PickXlsx()
    {
        var p = Dialogs.PickFile("レイヤー対比表を選択", "Excelブック (*.xlsx)|*.xlsx");
        // Choosing a workbook switches Run into map mode without any validation; reading happens
        // only when Run starts.
        if (p != null) _xlsxPath = p;
    }

    private void OpenXlsx()
    {
        if (_xlsxPath != null) OpenPath(_xlsxPath);
    }

    private void OnOutputLine(string line)
    {
        // Output lines may arrive off the render thread, so the update is marshalled through
        // InvokeAsync and not awaited, so the runner is never blocked.
        _ = InvokeAsync(() =>
        {
            _log.AppendLine(line);
            // Each line containing "処理中:" counts as one drawing started; the cap keeps progress at
            // or below 100%.
            if (line.Contains("処理中:"))
                _processedCount = Math.Min(_processedCount + 1, _totalCount);
            StateHasChanged();
        });
    }

    /// <summary>
    /// Only signals the token; the running lock is released by the finally block of the awaiting
    /// method.
    /// </summary>
    private void Cancel() => _cts?.Cancel();

    private void OpenPath(string path)
    {
        try
        {
            // Opens the file with its default application; unlike the ad and update links, a
            // failure here is reported in the status.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path)
            {
                UseShellExecute = true
            })?.Dispose();
        }
        catch (Exception ex)
        {
            _statusMessage = "ファイルを開けませんでした: " + ex.Message;
            _statusIsError = true;
        }
    }

    /// <summary>
    /// Fields are mutated in place by the row handlers; defaults make a new drawing a conversion
    /// target with keep-zero on.
    /// </summary>
    private sealed class DwgEntry
    {
        public string? CsvPath;
        public string Path = string.Empty;
        public bool ConvertTarget = true;
        public bool KeepBlockZero = true;
    }
}
