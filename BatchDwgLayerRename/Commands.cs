/*
 * Batch-rewrites the layers of AutoCAD drawings through four commands, without opening the
 * drawings in the editor. WILD_RENAME_BATCH turns wildcard rules from a CSV into a per-drawing
 * source-to-target layer map. WILD_APPLY_MAP reads such maps, together with viewport freeze
 * states, from a tab-separated file that WILD_EXPORT_MAP can produce. Both send each drawing
 * through ProcessDwgFile, which reads it into a side database, remaps, restyles, deletes and
 * purges layers in one transaction, and saves a copy under a layer_changed subfolder. Each
 * processed drawing adds a FileProcessReport that feeds the HTML log and the #RESULT line.
 * EXPORT_CSV_TEMPLATE writes a sample rule CSV.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using AcadException = Autodesk.AutoCAD.Runtime.Exception;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;

namespace BatchDwgLayerRename
{
    public partial class Commands
    {
        /// <summary>
        /// Fallback target returned by GetTargetLayerName when no rule pattern matches a layer, so
        /// every ordinary layer that matches nothing is moved here. PurgeEmptyLayers also always
        /// spares this name, even when it ends up empty.
        /// </summary>
        private const string DefaultTargetLayer = "D-STR";
        /// <summary>
        /// Output goes to this subfolder beside each source drawing under the same file name, so
        /// the source DWG itself is never the save target.
        /// </summary>
        private const string OutputSubFolderName = "layer_changed";

        // 書き込み権限があり一時ファイルも通っている場合、ほぼ拒否は「制御されたフォルダー アクセス」（Defender の ransomware）
        private const string AccessDeniedHint =
            " ― 書き込みを拒否されました。フォルダの権限のほか、Windows セキュリティの「制御されたフォルダー アクセス」（ランサムウェアの防止）でブロックされている可能性があります。" +
            "その場合は「許可されたアプリ」に AutoCAD の accoreconsole.exe を追加してください。";
        /// <summary>
        /// Shared by the layer-name and linetype-name checks. These checks run before
        /// SymbolUtilityServices.ValidateSymbolName so the CSV error report can name a specific
        /// reason instead of the generic symbol-rule message.
        /// </summary>
        private static readonly char[] ForbiddenLayerNameChars = new[] { '<', '>', '/', '\\', '"', ':', ';', '?', '*', '|', ',', '=', '`' };
        /// <summary>
        /// Caps the entries per HTML cell; it is used both for failed-layer lists and for the
        /// property lists drawn by AppendListCell.
        /// </summary>
        private const int MaxFailedLayerNamesInHtml = 100;
        /// <summary>
        /// With 3 attempts and a sleep only between attempts, a drawing that stays locked costs two
        /// 500 ms waits, 1 s in total, before it is reported as unreadable.
        /// </summary>
        private const int ReadRetryCount = 3;
        private const int ReadRetryDelayMs = 500;
        /// <summary>
        /// Display text for the lineweight error message only. It must stay in step with the keys
        /// of LineWeightByHundredthMm divided by 100; for example, 0.53 here corresponds to key 53.
        /// </summary>
        private const string LineWeightAllowedList = "0/0.05/0.09/0.13/0.15/0.18/0.2/0.25/0.3/0.35/0.4/0.5/0.53/0.6/0.7/0.8/0.9/1/1.06/1.2/1.4/1.58/2/2.11";

        // 英語名は AutoCAD の色名と同じ解釈（番号は AutoCAD 既定パレット 1-7 が対象）
        private static readonly Dictionary<string, short> NamedColorIndexes = new Dictionary<string, short>(StringComparer.OrdinalIgnoreCase)
        {
            ["red"] = 1, ["yellow"] = 2, ["green"] = 3, ["cyan"] = 4,
            ["blue"] = 5, ["magenta"] = 6, ["white"] = 7
        };

        // 線の太さは LineWeight 値（1/100 mm）= mm の ×100 でのみ受け付ける（AutoCADの標準選択肢と一致）
        private static readonly Dictionary<int, LineWeight> LineWeightByHundredthMm = new Dictionary<int, LineWeight>
        {
            [0] = LineWeight.LineWeight000,
            [5] = LineWeight.LineWeight005,
            [9] = LineWeight.LineWeight009,
            [13] = LineWeight.LineWeight013,
            [15] = LineWeight.LineWeight015,
            [18] = LineWeight.LineWeight018,
            [20] = LineWeight.LineWeight020,
            [25] = LineWeight.LineWeight025,
            [30] = LineWeight.LineWeight030,
            [35] = LineWeight.LineWeight035,
            [40] = LineWeight.LineWeight040,
            [50] = LineWeight.LineWeight050,
            [53] = LineWeight.LineWeight053,
            [60] = LineWeight.LineWeight060,
            [70] = LineWeight.LineWeight070,
            [80] = LineWeight.LineWeight080,
            [90] = LineWeight.LineWeight090,
            [100] = LineWeight.LineWeight100,
            [106] = LineWeight.LineWeight106,
            [120] = LineWeight.LineWeight120,
            [140] = LineWeight.LineWeight140,
            [158] = LineWeight.LineWeight158,
            [200] = LineWeight.LineWeight200,
            [211] = LineWeight.LineWeight211
        };

        /// <summary>
        /// Rule-driven batch: prompts for the rule CSV and the DWG list, aborts before touching any
        /// drawing if the CSV has any error, then runs ProcessDwgFile once per list entry and
        /// finishes with the console summary, the #RESULT line and an HTML log beside the list
        /// file.
        /// </summary>
        [CommandMethod("WILD_RENAME_BATCH")]
        public void WildRenameBatch()
        {
            // Without an active document there is no editor to prompt through, so the command ends
            // silently.
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            if (ed == null) return;

            // Both paths are asked for before either is checked; cancelling or entering a blank
            // answer at either prompt ends the command without a message.
            if (!TryPromptPath(ed, "\nルールCSVの絶対パスを入力してください: ", out string csvRaw)) return;
            if (!TryPromptPath(ed, "\nDWGリストファイルの絶対パスを入力してください: ", out string listRaw)) return;

            // The rule file must end in .csv (any case), while the DWG list may have any
            // extension; both must already exist.
            if (!TryValidateInputPath(csvRaw, ".csv", out string csvPath, out string csvPathError))
            {
                SafeWriteMessage(ed, "\n入力エラー(CSV): " + csvPathError);
                return;
            }
            if (!TryValidateInputPath(listRaw, null, out string listPath, out string listPathError))
            {
                SafeWriteMessage(ed, "\n入力エラー(リスト): " + listPathError);
                return;
            }

            try
            {
                // LoadRulesFromCsv keeps reading after a bad row, so every invalid row is
                // collected and reported in one pass instead of one per run.
                RuleLoadResult loadResult = LoadRulesFromCsv(csvPath, ed);
                if (loadResult.Errors.Count > 0)
                {
                    // If the error report cannot be written, the abort message is still shown,
                    // with the write failure as the second line.
                    try
                    {
                        string errPath = WriteRuleErrorHtmlReport(csvPath, loadResult.Errors);
                        SafeWriteMessage(ed, $"\nルールCSVに不正が {loadResult.Errors.Count} 件あるため、バッチ処理を中止しました。");
                        SafeWriteMessage(ed, $"\nルールエラーHTMLログ出力: {errPath}");
                    }
                    catch (Exception ex)
                    {
                        SafeWriteMessage(ed, $"\nルールCSVに不正が {loadResult.Errors.Count} 件あるため、バッチ処理を中止しました。");
                        SafeWriteMessage(ed, $"\nルールエラーHTMLログ出力失敗: {ex.Message}");
                    }
                    return;
                }
                var rules = loadResult.Rules;
                // List entries are only trimmed here; each one is validated inside ProcessDwgFile,
                // so one bad path becomes a failed row in the report instead of stopping the
                // batch.
                var dwgFiles = LoadDwgList(listPath);

                // Counts drawings whose copy was saved, incremented by ProcessDwgFile through the
                // ref parameter.
                int successCount = 0;
                var reports = new List<FileProcessReport>();

                SafeWriteMessage(ed, $"\n--- 一括変換処理を開始（対象: {dwgFiles.Count}ファイル） ---");

                // Entries are processed in list order, duplicates included; a repeated path is
                // processed again and its saved copy replaces the earlier one at the same output
                // path.
                foreach (var dwg in dwgFiles)
                {
                    // The lambda captures the loaded rules so ProcessDwgFile can build a map per
                    // drawing from that drawing's own layer table. Properties are passed by target
                    // name; the other optional steps keep their defaults here.
                    ProcessDwgFile(ed, dwg,
                        (db, tr) => CreateLayerMapping(db, tr, rules),
                        reports, ref successCount,
                        layerPropsByTarget: loadResult.PropsByTarget);
                }

                SafeWriteMessage(ed, $"\n\n>>> 完了: {successCount} / {dwgFiles.Count} ファイル成功！ <<<");
                // Written after the human-readable summary so the machine-readable line comes last
                // in the console output.
                WriteMachineResultLine(ed, successCount, dwgFiles.Count, reports);

                // The HTML log is written next to the DWG list file; a failure here is reported
                // but does not change the result already printed.
                try
                {
                    string reportPath = WriteHtmlReport(listPath, reports);
                    SafeWriteMessage(ed, $"\nHTMLログ出力: {reportPath}");
                }
                catch (Exception ex)
                {
                    SafeWriteMessage(ed, $"\nHTMLログ出力失敗: {ex.Message}");
                }
            }
            catch (Exception ex)
            {
                // Anything thrown outside the per-file handling, such as an unreadable list file,
                // ends the command here, and no HTML log is written for that run.
                SafeWriteMessage(ed, $"\n致命的なエラー: {ex.Message}");
            }
        }

        // 呼び出し側が成否を受け取るためのマシン可読行
        private void WriteMachineResultLine(Editor ed, int okFiles, int totalFiles, List<FileProcessReport> reports)
        {
            // The total includes every failure a report recorded, not only entity moves: a skipped
            // path, a cyclic mapping or a caught exception each add one. For example, one file
            // with 2 failed moves plus one file with an invalid path gives layerfail=3.
            int layerFail = reports.Sum(r => r.LayerChangeFailureCount);
            // Fixed key=value tokens after #RESULT; WILD_EXPORT_MAP prints the same shape with
            // layerfail fixed at 0.
            SafeWriteMessage(ed, $"\n#RESULT ok={okFiles} total={totalFiles} layerfail={layerFail}");
        }

        /// <summary>
        /// Runs the whole per-drawing pipeline: read, unlock, build and normalize the map, create
        /// targets, apply properties, move entities, delete mapped sources, purge, optional
        /// postProcess, commit, then save through a temporary file. Exactly one report is appended
        /// to reports on every path out, and successCount rises only when the copy was saved.
        /// postProcess runs inside the same transaction just before commit.
        /// </summary>
        private void ProcessDwgFile(
            Editor ed,
            string dwg,
            Func<Database, Transaction, Dictionary<string, string>> buildRawMap,
            List<FileProcessReport> reports,
            ref int successCount,
            Action<Database, Transaction> postProcess = null,
            Dictionary<string, LayerProperties> layerPropsByTarget = null,
            bool keepBlockLayer0 = false,
            IEnumerable<string> extraPurgeKeep = null)
        {
            // The report is created before validation so a rejected path still shows up as a row
            // in the HTML log.
            var report = new FileProcessReport
            {
                FileName = Path.GetFileName(dwg)
            };

            // Each list entry must be an existing absolute .dwg path; otherwise the file counts as
            // a single failure, and its failure key carries the validation message.
            if (!TryValidateInputPath(dwg, ".dwg", out string normalizedDwgPath, out string dwgPathError))
            {
                report.LayerChangeFailureCount = 1;
                report.FailedLayers["[DWG入力不正] " + dwgPathError] = 1;
                reports.Add(report);
                SafeWriteMessage(ed, $"\n処理中: {Path.GetFileName(dwg)} ... [スキップ: {dwgPathError}]");
                return;
            }

            // From here on the resolved full path is used, so the output folder is derived from an
            // absolute directory.
            dwg = normalizedDwgPath;
            SafeWriteMessage(ed, $"\n処理中: {Path.GetFileName(dwg)} ...");

            // The null fallback makes the output folder relative to the process's current
            // directory instead of throwing.
            string dir = Path.GetDirectoryName(dwg) ?? string.Empty;
            string outDir = Path.Combine(dir, OutputSubFolderName);
            string outPath = Path.Combine(outDir, Path.GetFileName(dwg));
            // Set only after the final rename succeeds; it decides whether OutputPath is filled
            // and the file counts as a success.
            bool saved = false;

            // メモリ上で完結させるためのデータベース
            using (Database db = new Database(false, true))
            {
                // Every step up to the save shares this try, so any exception ends the file with
                // nothing saved and the uncommitted transaction discarded when it is disposed.
                try
                {
                    // A read failure is rethrown as an ordinary exception so the general catch
                    // below logs the retry message as an internal error.
                    if (!TryReadDwgWithRetry(db, dwg, out string readError))
                    {
                        throw new InvalidOperationException(readError);
                    }

                    // One transaction holds all edits; nothing reaches the saved copy unless
                    // Commit runs.
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        // CADはロックされているレイヤーを変更できないため先に解除
                        db.Clayer = db.LayerZero;
                        // Layer 0 was made current just above so that no mapped source layer is
                        // current when it is erased later. Only layers that are not xref-dependent
                        // are unlocked.
                        UnlockAllEditableLayers(db, tr);

                        // buildRawMap sees the unlocked database; the batch command matches rules
                        // here, while the apply command filters its explicit map to layers the
                        // drawing has.
                        var rawMap = buildRawMap(db, tr);
                        // Chains are collapsed to their final target, and sources caught in a
                        // cycle are left out of layerMap and returned separately.
                        var layerMap = NormalizeLayerMapping(rawMap, out var cyclicSources);
                        // Each cyclic source counts as one failure. The same names are blocked
                        // from deletion below, so their entities stay where they are.
                        foreach (string src in cyclicSources)
                        {
                            report.LayerChangeFailureCount++;
                            report.FailedLayers["[循環マップ] " + src] = 1;
                        }
                        // Every final target must exist before entities move onto it;
                        // EnsureLayerExists skips names already present, so repeated targets are
                        // harmless.
                        foreach (var targetName in layerMap.Values)
                        {
                            EnsureLayerExists(db, tr, targetName);
                        }

                        // Starts empty so the purge keep list below can use it even when no
                        // properties were given.
                        var appliedPropTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        if (layerPropsByTarget != null && layerPropsByTarget.Count > 0)
                        {
                            // Property targets are all final map targets, plus property-only names
                            // that are not themselves mapped away. For example, a property row for
                            // OLD is skipped when OLD→NEW is in the map, since OLD is about to be
                            // deleted.
                            var propTargets = layerMap.Values
                                .Concat(layerPropsByTarget.Keys.Where(t => !layerMap.ContainsKey(t)));
                            appliedPropTargets = ApplyLayerProperties(db, tr, propTargets, layerPropsByTarget, report);
                        }

                        // keepBlockLayer0 is forwarded unchanged; only the apply command can set
                        // it, through its <OPT> line.
                        var moveResult = MoveAllEntities(db, tr, layerMap, keepBlockLayer0);
                        report.LayerChangeSuccessCount = moveResult.SuccessCount;
                        // Added rather than assigned, so the cyclic-source failures counted above
                        // are kept.
                        report.LayerChangeFailureCount += moveResult.FailureCount;
                        foreach (var pair in moveResult.FailedLayers)
                        {
                            report.FailedLayers[pair.Key] = pair.Value;
                        }

                        // A source layer whose entities did not all move is kept, because the
                        // delete step erases whatever is still on a layer before erasing the layer
                        // itself.
                        var blockedSourceLayers = new HashSet<string>(
                            moveResult.FailedLayers.Keys,
                            StringComparer.OrdinalIgnoreCase);
                        foreach (var cyclicSource in cyclicSources)
                        {
                            blockedSourceLayers.Add(cyclicSource);
                        }

                        // Runs after the moves, so in the normal case only entities that could not
                        // be moved would still sit on a source layer.
                        var deleteResult = ForceDeleteMappedSourceLayers(db, tr, layerMap, blockedSourceLayers);

                        // Names kept from the purge: final targets, targets that received
                        // properties, every property-row target, and the caller's extra names. The
                        // concatenation is lazy and is only enumerated inside PurgeEmptyLayers.
                        var purgeKeep = layerMap.Values.Concat(appliedPropTargets);
                        if (layerPropsByTarget != null)
                        {
                            purgeKeep = purgeKeep.Concat(layerPropsByTarget.Keys);
                        }
                        if (extraPurgeKeep != null)
                        {
                            purgeKeep = purgeKeep.Concat(extraPurgeKeep);
                        }
                        // Runs after the deletes, so layers that became unreferenced through the
                        // moves are removed in the same pass.
                        int purged = PurgeEmptyLayers(db, tr, purgeKeep);

                        // Runs after purge and before commit, so it sees the final layer table;
                        // the apply command sets viewport freeze states here.
                        if (postProcess != null)
                        {
                            postProcess(db, tr);
                        }
                        tr.Commit();
                        // The property part of the console line appears only when something was
                        // applied or warned about.
                        string propSummary = report.AppliedLayerProperties.Count > 0 || report.PropertyIssues.Count > 0
                            ? $" / プロパティ設定 {report.AppliedLayerProperties.Count}件, 警告 {report.PropertyIssues.Count}件"
                            : string.Empty;
                        SafeWriteMessage(ed, $" 成功 (移動 成功{moveResult.SuccessCount},失敗{moveResult.FailureCount} / LAYDEL相当: {deleteResult.DeletedLayers}個削除, 失敗{deleteResult.FailedLayers}件, 除外{deleteResult.SkippedLayers}件 / 空画層等 {purged}個削除{propSummary})");
                    }

                    // 出力先（layer_changedフォルダ）がない場合でも確実に保存するため、直前に作成する
                    Directory.CreateDirectory(outDir);

                    // SaveAs直書きだと保存途中で中断された場合に DWG が破損したまま残るため、
                    // テンポラリへ書いて完全に成功した時だけ差し替える（元ファイルにほぼ影響しない）
                    string tmpOut = outPath + ".saving.tmp";
                    // A leftover temporary file from an earlier interrupted run is removed first
                    // so SaveAs can write a fresh one.
                    if (File.Exists(tmpOut)) File.Delete(tmpOut);
                    // DwgVersion.Current saves in the running AutoCAD's native format, whatever
                    // format the source drawing had.
                    db.SaveAs(tmpOut, DwgVersion.Current);
                    // The overwrite flag lets this rename replace an output left by a previous run
                    // of the same drawing.
                    File.Move(tmpOut, outPath, true);

                    saved = true;
                }
                catch (AcadException ex)
                {
                    // AutoCAD errors are recorded under a key built from their ErrorStatus. The
                    // lines below add 1 to an existing count for that key or start it at 1.
                    SafeWriteMessage(ed, $" 内部エラー(AutoCAD): {ex.ErrorStatus} / {ex.Message}");
                    report.FailedLayers[$"[AutoCAD例外] {ex.ErrorStatus}"] =
                        report.FailedLayers.TryGetValue($"[AutoCAD例外] {ex.ErrorStatus}", out int oldCount)
                            ? oldCount + 1
                            : 1;
                    report.LayerChangeFailureCount++;
                }
                catch (Exception ex)
                {
                    // Access-denied errors get the folder-access hint appended, both on the
                    // console and in the report key.
                    string hintSuffix = ex is UnauthorizedAccessException ? AccessDeniedHint : string.Empty;
                    string exMsg = ex.Message + hintSuffix;
                    SafeWriteMessage(ed, " 内部エラー: " + exMsg);
                    // The same message is recorded once; the failure count still rises by one.
                    if (!report.FailedLayers.ContainsKey("[内部エラー] " + exMsg))
                    {
                        report.FailedLayers["[内部エラー] " + exMsg] = 1;
                    }
                    report.LayerChangeFailureCount++;
                }
            }

            // Added after the database is disposed; OutputPath is filled only for a saved copy,
            // and an empty OutputPath shows as 未保存 in the HTML.
            reports.Add(report);
            if (saved)
            {
                report.OutputPath = outPath;
                successCount++;
                SafeWriteMessage(ed, " -> 保存: " + outPath);
            }
        }

        /// <summary>
        /// Deletes every mapped source layer except 0, Defpoints and blocked names, counting each
        /// map entry exactly once as deleted, failed or skipped. For example, {A→X, 0→Y, B→X} with
        /// B blocked gives 1 deleted (if A succeeds), 0 failed and 2 skipped.
        /// </summary>
        private LaydelResult ForceDeleteMappedSourceLayers(
            Database db,
            Transaction tr,
            Dictionary<string, string> map,
            HashSet<string> blockedSourceLayers)
        {
            var result = new LaydelResult();
            if (map.Count == 0)
            {
                return result;
            }

            foreach (var pair in map)
            {
                string sourceLayer = pair.Key;
                string fallbackLayer = pair.Value;

                // Layer 0 and Defpoints can come in through an explicit apply map, so they are
                // skipped here as well as inside TryForceDeleteLayerByName.
                if (string.Equals(sourceLayer, "0", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(sourceLayer, "Defpoints", StringComparison.OrdinalIgnoreCase))
                {
                    result.SkippedLayers++;
                    continue;
                }

                if (blockedSourceLayers.Contains(sourceLayer))
                {
                    result.SkippedLayers++;
                    continue;
                }

                try
                {
                    // The target layer is passed as the fallback to make current if the source
                    // happens to be the current layer.
                    if (TryForceDeleteLayerByName(db, tr, sourceLayer, fallbackLayer))
                    {
                        result.DeletedLayers++;
                    }
                    else
                    {
                        result.FailedLayers++;
                    }
                }
                catch
                {
                    // An exception on one layer is counted as a failure, and the loop goes on with
                    // the next entry.
                    result.FailedLayers++;
                }
            }

            return result;
        }

        // a->b を1回引くのではなく b->c... まで追って最終適用先へ補正する
        // A→B→A のような循環は変換マップに含めず、失敗扱いで除外する
        private static Dictionary<string, string> NormalizeLayerMapping(
            Dictionary<string, string> rawMap,
            out HashSet<string> cyclicSources)
        {
            // Follows each source through the raw map until the destination is not itself a
            // source. For example, {A→B, B→C} becomes {A→C, B→C}. For {A→B, B→C, C→B}, A reaches B
            // a second time, so A, B and C are all reported as cyclic, even though A is not part
            // of the loop.
            var normalized = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            cyclicSources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var src in rawMap.Keys)
            {
                string dst = rawMap[src];
                // The path is seeded with the source, so a chain that leads back to its own
                // source, such as A→A or A→B→A, is caught as a repeat.
                var path = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { src };
                bool detectedCycle = false;

                // Each pass either adds a new name to the path or stops, and the map has finitely
                // many keys, so the walk always ends.
                while (rawMap.TryGetValue(dst, out string next))
                {
                    if (!path.Add(dst))
                    {
                        detectedCycle = true;
                        break;
                    }
                    dst = next;
                }

                // The equality test also treats a chain that finishes on its own source as a cycle
                // instead of emitting a no-op entry.
                if (detectedCycle || string.Equals(src, dst, StringComparison.OrdinalIgnoreCase))
                {
                    cyclicSources.Add(src);
                    continue;
                }

                // Only sources that resolved to a different, non-cyclic destination reach the
                // normalized map.
                normalized[src] = dst;
            }

            return normalized;
        }

        /// <summary>
        /// Returns true when the layer was erased or was not in the table at all. It returns false
        /// for 0, Defpoints, xref-dependent layers, and any layer whose record could not be erased.
        /// Entities still on the layer are erased first.
        /// </summary>
        private bool TryForceDeleteLayerByName(Database db, Transaction tr, string sourceLayerName, string fallbackLayerName)
        {
            // LAYDEL 相当: 指定レイヤーのオブジェクトを削除してからレイヤーを削除する
            if (string.Equals(sourceLayerName, "0", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (string.Equals(sourceLayerName, "Defpoints", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Lookups by name follow LayerTable.Has, which ignores case in AutoCAD symbol tables.
            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (!lt.Has(sourceLayerName))
            {
                // An absent layer counts as deleted, so a source that is already gone does not
                // show up as a failure.
                return true;
            }

            var sourceLayerId = lt[sourceLayerName];
            var layerRec = (LayerTableRecord)tr.GetObject(sourceLayerId, OpenMode.ForRead);
            // Xref-dependent layers belong to the attached drawing and are not erased here.
            if (layerRec.IsDependent)
            {
                return false;
            }

            try
            {
                // If the source is current, the current layer moves to the target when it exists,
                // otherwise to layer 0. Any failure while switching falls back to layer 0.
                if (db.Clayer == sourceLayerId)
                {
                    if (lt.Has(fallbackLayerName))
                    {
                        db.Clayer = lt[fallbackLayerName];
                    }
                    else
                    {
                        db.Clayer = db.LayerZero;
                    }
                }
            }
            catch
            {
                db.Clayer = db.LayerZero;
            }

            // Whatever is still on the layer is erased first, so the layer record is no longer
            // referenced when it is erased.
            EraseEntitiesOnLayer(db, tr, sourceLayerName);

            try
            {
                // The record is reopened for write inside the same transaction; any exception from
                // the erase is reported as false.
                var writable = (LayerTableRecord)tr.GetObject(sourceLayerId, OpenMode.ForWrite);
                writable.Erase(true);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads rule rows of the form pattern, target, color, linetype, lineweight. A row with an
        /// empty pattern carries properties only. Every problem is recorded with its line number,
        /// and the bad row is dropped while reading continues.
        /// </summary>
        private RuleLoadResult LoadRulesFromCsv(string path, Editor ed)
        {
            var result = new RuleLoadResult();
            // Remembers, per target, the line that first set each property so conflict messages
            // can point back to it.
            var propFirstLines = new Dictionary<string, (int Color, int Linetype, int LineWeight)>(StringComparer.OrdinalIgnoreCase);
            // ReadWrite sharing lets the CSV be read while another program still has it open for
            // writing.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var sr = new StreamReader(fs, new UTF8Encoding(false)))
            {
                string line;
                // Counts every physical line, including blank and comment lines, so reported
                // numbers match the file as shown in an editor.
                int lineNumber = 0;
                while ((line = sr.ReadLine()) != null)
                {
                    lineNumber++;
                    // A # after leading whitespace marks a comment row.
                    if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith("#")) continue;
                    // Fields are split on every comma with no quote handling, so a comma inside a
                    // field starts a new column.
                    string[] parts = line.Split(',');
                    // Rows made only of separators, such as ",,,", are treated as blank.
                    if (parts.All(p => string.IsNullOrWhiteSpace(p)))
                    {
                        continue;
                    }

                    // A single-column row cannot name a target, so it is an error rather than a
                    // skip.
                    if (parts.Length < 2)
                    {
                        SafeWriteMessage(ed, $"\nCSV無効: {lineNumber}行目 (列不足)");
                        result.Errors.Add(new RuleValidationError
                        {
                            LineNumber = lineNumber,
                            RawLine = line,
                            Reason = "列不足"
                        });
                        continue;
                    }

                    string pattern = parts[0].Trim();
                    // The untrimmed target is kept for the leading-space check in
                    // TryValidateLayerName.
                    string targetRaw = parts[1];
                    string target = targetRaw.Trim();

                    // A row with both the pattern and the target empty is ignored even if later
                    // columns hold values; for example, ",,red" is silently skipped.
                    if (string.IsNullOrWhiteSpace(pattern) && string.IsNullOrWhiteSpace(target))
                    {
                        continue;
                    }

                    // Only length is checked for patterns; any other text is valid because
                    // IsWildcardMatch escapes it.
                    if (pattern.Length > 255)
                    {
                        SafeWriteMessage(ed, $"\nCSV無効: {lineNumber}行目 (パターン不正)");
                        result.Errors.Add(new RuleValidationError
                        {
                            LineNumber = lineNumber,
                            RawLine = line,
                            Reason = "パターン不正"
                        });
                        continue;
                    }

                    // Targets are validated even for property-only rows, since the name is still
                    // used as a layer name.
                    if (!TryValidateLayerName(targetRaw, target, out string targetError))
                    {
                        SafeWriteMessage(ed, $"\nCSV無効: {lineNumber}行目 (レイヤー名不正: {target} / 理由: {targetError})");
                        result.Errors.Add(new RuleValidationError
                        {
                            LineNumber = lineNumber,
                            RawLine = line,
                            Reason = "レイヤー名不正: " + targetError
                        });
                        continue;
                    }

                    var reasons = new List<string>();
                    // Columns three to five are optional; a missing or blank column leaves that
                    // property unspecified.
                    LayerProperties props = ParseLayerPropsColumns(
                        parts.Length >= 3 ? parts[2].Trim() : string.Empty,
                        parts.Length >= 4 ? parts[3].Trim() : string.Empty,
                        parts.Length >= 5 ? parts[4].Trim() : string.Empty,
                        reasons);
                    foreach (string reason in reasons)
                    {
                        SafeWriteMessage(ed, $"\nCSV無効: {lineNumber}行目 ({reason})");
                        result.Errors.Add(new RuleValidationError
                        {
                            LineNumber = lineNumber,
                            RawLine = line,
                            Reason = reason
                        });
                    }
                    // Any property error drops the whole row, including its rename rule, so a
                    // half-valid row never takes effect.
                    if (reasons.Count > 0)
                    {
                        continue;
                    }

                    // Only rows with a pattern become rules; an empty pattern makes a
                    // property-only row.
                    if (pattern.Length > 0)
                    {
                        result.Rules.Add(new LayerRule { Pattern = pattern, Target = target });
                    }
                    // Properties are merged per target name, so several rules sharing a target can
                    // each carry parts of its style.
                    if (props.HasAny)
                    {
                        MergeLayerProps(result, target, props, lineNumber, line, propFirstLines, ed);
                    }
                }
            }
            return result;
        }

        // 同一変換先の色・線の太さ・線種は行ごと上書きせず、空欄でない列同士の矛盾検出のみ
        private static void MergeLayerProps(
            RuleLoadResult result,
            string target,
            LayerProperties add,
            int lineNumber,
            string rawLine,
            Dictionary<string, (int Color, int Linetype, int LineWeight)> propFirstLines,
            Editor ed)
        {
            // The first row for a target stores its LayerProperties object itself; later rows fill
            // that same object in place.
            if (!result.PropsByTarget.TryGetValue(target, out LayerProperties existing))
            {
                result.PropsByTarget[target] = add;
                // Zero marks a property that the first row left empty.
                propFirstLines[target] = (
                    add.ColorIndex.HasValue ? lineNumber : 0,
                    add.LinetypeName != null ? lineNumber : 0,
                    add.LineWeight.HasValue ? lineNumber : 0);
                return;
            }

            // The tuple is a value copy, so the updated line numbers are written back to the
            // dictionary at the end.
            var first = propFirstLines[target];
            void AddConflict(RuleLoadResult r, Editor e, int l, string raw, string reason)
            {
                SafeWriteMessage(e, $"\nCSV無効: {l}行目 ({reason})");
                r.Errors.Add(new RuleValidationError { LineNumber = l, RawLine = raw, Reason = reason });
            }

            if (add.ColorIndex.HasValue)
            {
                if (!existing.ColorIndex.HasValue)
                {
                    existing.ColorIndex = add.ColorIndex;
                    first.Color = lineNumber;
                }
                else if (existing.ColorIndex != add.ColorIndex)
                {
                    AddConflict(
                        result, ed, lineNumber, rawLine,
                        $"プロパティ矛盾: 変換先 '{target}' の色が {first.Color} 行目の指定と一致しません");
                }
            }
            // Linetype names are compared ignoring case, so HIDDEN and hidden do not conflict.
            if (add.LinetypeName != null)
            {
                if (existing.LinetypeName == null)
                {
                    existing.LinetypeName = add.LinetypeName;
                    first.Linetype = lineNumber;
                }
                else if (!string.Equals(existing.LinetypeName, add.LinetypeName, StringComparison.OrdinalIgnoreCase))
                {
                    AddConflict(
                        result, ed, lineNumber, rawLine,
                        $"プロパティ矛盾: 変換先 '{target}' の線種が {first.Linetype} 行目の指定と一致しません");
                }
            }
            // LineWeight values are compared as enum values; 0.25 and .25 parse to the same value
            // and do not conflict.
            if (add.LineWeight.HasValue)
            {
                if (!existing.LineWeight.HasValue)
                {
                    existing.LineWeight = add.LineWeight;
                    first.LineWeight = lineNumber;
                }
                else if (existing.LineWeight != add.LineWeight)
                {
                    AddConflict(
                        result, ed, lineNumber, rawLine,
                        $"プロパティ矛盾: 変換先 '{target}' の線の太さが {first.LineWeight} 行目の指定と一致しません");
                }
            }
            // Writes the updated copy back so later conflicts cite the right first line.
            propFirstLines[target] = first;
        }

        // 不正値は reasons に理由を追加し、その列のプロパティは設定しない
        private static LayerProperties ParseLayerPropsColumns(
            string colorText, string linetypeText, string lineweightText,
            List<string> reasons)
        {
            // Each column is checked on its own; an empty column is skipped, a valid one sets its
            // property, and an invalid one only adds a reason. Callers discard the whole result
            // when any reason was added.
            var props = new LayerProperties();
            if (colorText.Length > 0)
            {
                if (TryParseColorIndex(colorText, out short ci))
                {
                    props.ColorIndex = ci;
                }
                else
                {
                    reasons.Add($"色不正: '{colorText}' (1〜255 または red/yellow/green/cyan/blue/magenta/white)");
                }
            }
            if (linetypeText.Length > 0)
            {
                if (TryValidateLinetypeName(linetypeText, out string ltError))
                {
                    // The linetype name is kept as given; whether it exists is checked later per
                    // drawing by TryResolveLinetypeId.
                    props.LinetypeName = linetypeText;
                }
                else
                {
                    reasons.Add($"線種不正: '{linetypeText}' ({ltError})");
                }
            }
            if (lineweightText.Length > 0)
            {
                if (TryParseLineWeight(lineweightText, out LineWeight lw))
                {
                    props.LineWeight = lw;
                }
                else
                {
                    reasons.Add($"線の太さ不正: '{lineweightText}' (許容: {LineWeightAllowedList} mm)");
                }
            }
            return props;
        }

        private static bool TryParseColorIndex(string text, out short index)
        {
            // A numeric value is judged by range only; for example, 0 or 256 is rejected without
            // trying names. Text that does not parse as a short, such as red or 70000, is looked
            // up among the color names, ignoring case.
            if (short.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out index))
            {
                return index >= 1 && index <= 255;
            }
            return NamedColorIndexes.TryGetValue(text, out index);
        }

        private static bool TryParseLineWeight(string text, out LineWeight lw)
        {
            // Gives the out value a defined default for every early false return.
            lw = LineWeight.ByLineWeightDefault;
            // Invariant culture means the decimal separator must be a period.
            if (!decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal mm))
            {
                return false;
            }
            // Converts millimetres to the enum's hundredths. For example, 0.25 becomes 25 and maps
            // to LineWeight025, while 0.255 becomes 25.5 and fails the whole-number test.
            decimal hundredths = mm * 100;
            if (hundredths != decimal.Truncate(hundredths))
            {
                return false;
            }
            // The range check also keeps the int cast below from overflowing. A value such as 3
            // (300) passes it, but it is still rejected because the table has no key 300.
            if (hundredths < 0 || hundredths > 300)
            {
                return false;
            }
            return LineWeightByHundredthMm.TryGetValue((int)hundredths, out lw);
        }

        /// <summary>
        /// Checks a linetype name: length, forbidden characters, the ByLayer and ByBlock keywords,
        /// then AutoCAD's symbol name rules.
        /// </summary>
        private static bool TryValidateLinetypeName(string name, out string error)
        {
            error = string.Empty;
            if (name.Length > 255)
            {
                error = "256文字以上";
                return false;
            }
            if (name.IndexOfAny(ForbiddenLayerNameChars) >= 0)
            {
                error = "使用禁止文字を含む";
                return false;
            }
            // ByLayer and ByBlock are entity-level settings, not linetype names a layer can point
            // at.
            if (name.Equals("ByLayer", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("ByBlock", StringComparison.OrdinalIgnoreCase))
            {
                error = "ByLayer/ByBlock はレイヤーの線種に設定できません";
                return false;
            }
            try
            {
                // ValidateSymbolName throws on an invalid name; the false argument means vertical
                // bars are not allowed.
                SymbolUtilityServices.ValidateSymbolName(name, false);
                return true;
            }
            catch
            {
                error = "AutoCADシンボル名規則違反";
                return false;
            }
        }

        /// <summary>
        /// The trimmed name is checked against the rules, while the raw text is used only for the
        /// leading-space test. For example, " D-WALL" is rejected, but "D-WALL " is accepted as
        /// D-WALL because trailing spaces are trimmed silently.
        /// </summary>
        private static bool TryValidateLayerName(string rawLayerName, string normalizedLayerName, out string error)
        {
            error = string.Empty;

            if (string.IsNullOrWhiteSpace(normalizedLayerName))
            {
                error = "空または空白";
                return false;
            }

            if (!string.Equals(rawLayerName, rawLayerName.TrimStart(), StringComparison.Ordinal))
            {
                error = "先頭スペースを含む";
                return false;
            }

            if (normalizedLayerName.Length > 255)
            {
                error = "256文字以上";
                return false;
            }

            if (normalizedLayerName.IndexOfAny(ForbiddenLayerNameChars) >= 0)
            {
                error = "使用禁止文字を含む";
                return false;
            }

            try
            {
                // ValidateSymbolName throws on any violation; any exception is reported with one
                // generic reason.
                SymbolUtilityServices.ValidateSymbolName(normalizedLayerName, false);
                return string.IsNullOrEmpty(error);
            }
            catch
            {
                error = "AutoCADシンボル名規則違反";
                return false;
            }
        }

        private static void UnlockAllEditableLayers(Database db, Transaction tr)
        {
            // Locked layers are unlocked so entities can be moved off them and the layers erased;
            // xref-dependent layers are left unchanged.
            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            foreach (ObjectId layId in lt)
            {
                var layRec = (LayerTableRecord)tr.GetObject(layId, OpenMode.ForRead);
                if (!layRec.IsDependent && layRec.IsLocked)
                {
                    // Records are opened for read and upgraded only when they need a change.
                    layRec.UpgradeOpen();
                    layRec.IsLocked = false;
                }
            }
        }

        /// <summary>
        /// Maps every layer other than 0, Defpoints and xref-dependent ones to a target; a layer
        /// whose resolved target equals its own name, ignoring case, is left out of the map.
        /// </summary>
        private Dictionary<string, string> CreateLayerMapping(Database db, Transaction tr, List<LayerRule> rules)
        {
            // 長いパターンを優先するよう並び替える
            var sortedRules = rules.OrderByDescending(r => r.Pattern.Length).ToList();
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            foreach (ObjectId layId in lt)
            {
                var layRec = (LayerTableRecord)tr.GetObject(layId, OpenMode.ForRead);
                string currentName = layRec.Name;

                // 0とDefpointsと外部参照レイヤは操作しない
                if (currentName == "0" ||
                    currentName.Equals("Defpoints", StringComparison.OrdinalIgnoreCase) ||
                    layRec.IsDependent)
                {
                    continue;
                }

                // A layer matching no rule resolves to DefaultTargetLayer, so unmatched layers are
                // mapped too, not left alone.
                string targetName = GetTargetLayerName(currentName, sortedRules);
                if (!string.Equals(currentName, targetName, StringComparison.OrdinalIgnoreCase))
                {
                    map[currentName] = targetName;
                }
            }

            return map;
        }

        private string GetTargetLayerName(string currentName, List<LayerRule> sortedRules)
        {
            // The first match in the pre-sorted list wins.
            foreach (var rule in sortedRules)
            {
                if (IsWildcardMatch(currentName, rule.Pattern))
                {
                    return rule.Target;
                }
            }
            return DefaultTargetLayer;
        }

        /// <summary>
        /// A viewport at scale 1 whose view centre coincides with its paper-space centre within
        /// 0.01 is taken as the layout's overall viewport and dropped from the freeze columns. A
        /// user viewport that meets the same test is dropped as well.
        /// </summary>
        private static bool IsPaperOverallViewport(Viewport vp)
        {
            // 全体ビューポートの判定式は用紙空間の全レイアウトで判定を揃える
            return Math.Abs(vp.CustomScale - 1.0) < 1e-6 &&
                   Math.Abs(vp.ViewCenter.X - vp.CenterPoint.X) < 0.01 &&
                   Math.Abs(vp.ViewCenter.Y - vp.CenterPoint.Y) < 0.01;
        }

        // taborder 順の全レイアウト（モデルは除く）と、全体以外のビューポートID一覧を返す
        private static List<LayoutVpInfo> GetLayoutViewports(Database db, Transaction tr)
        {
            // The layout dictionary is enumerated by key, so the result is re-sorted by TabOrder
            // to match the tab order.
            var infos = new List<LayoutVpInfo>();
            var dict = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
            foreach (DBDictionaryEntry entry in dict)
            {
                var layout = (Layout)tr.GetObject(entry.Value, OpenMode.ForRead);
                // Model space has no paper viewports and gets no column.
                if (layout.ModelType)
                {
                    continue;
                }
                var info = new LayoutVpInfo { LayoutName = layout.LayoutName, TabOrder = layout.TabOrder };
                var ps = (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForRead);
                foreach (ObjectId oid in ps)
                {
                    // Entities other than viewports in the paper-space block are ignored.
                    if (tr.GetObject(oid, OpenMode.ForRead) is Viewport vp && !IsPaperOverallViewport(vp))
                    {
                        info.ViewportIds.Add(oid);
                    }
                }
                // A layout with no qualifying viewport is still listed; it becomes one column
                // whose freeze set is empty.
                infos.Add(info);
            }
            return infos.OrderBy(x => x.TabOrder).ToList();
        }

        private static HashSet<ObjectId> GetFrozenLayerIds(Transaction tr, LayoutVpInfo layout)
        {
            // Unites the freeze lists of all the layout's viewports, so a layer frozen in any one
            // of them counts as frozen for the whole layout column.
            var frozen = new HashSet<ObjectId>();
            foreach (ObjectId vpId in layout.ViewportIds)
            {
                foreach (var id in GetFrozenLayerIds(tr, vpId))
                {
                    frozen.Add(id);
                }
            }
            return frozen;
        }

        private static HashSet<ObjectId> GetFrozenLayerIds(Transaction tr, ObjectId vpId)
        {
            // The set removes duplicates, and erased layer ids are left out.
            var frozen = new HashSet<ObjectId>();
            var vp = (Viewport)tr.GetObject(vpId, OpenMode.ForRead);
            foreach (ObjectId frzId in vp.GetFrozenLayers())
            {
                // 既削除コピー等の既存画層以外のIDは判定しない（「オブジェクトは消去されています。」防止）
                if (!frzId.IsErased)
                {
                    frozen.Add(frzId);
                }
            }
            return frozen;
        }

        // 通常レイアウトは1列。複数ビューポートのレイアウトは「レイアウト(n)」列に分割
        private static (List<string> columns, List<HashSet<ObjectId>> states, List<bool> perVp) BuildStateColumns(
            Transaction tr, List<LayoutVpInfo> layouts, Action<string> warn = null)
        {
            // Holds only paper layouts, since model space was excluded earlier; it is used to
            // detect column names that would clash.
            var layoutNames = new HashSet<string>(layouts.Select(l => l.LayoutName), StringComparer.OrdinalIgnoreCase);
            var columns = new List<string>();
            var states = new List<HashSet<ObjectId>>();
            var perVp = new List<bool>();
            foreach (var layout in layouts)
            {
                // 「レイアウト(n)」列名が本物のレイアウト (n) と衝突する場合は1列にまとめる
                bool collided = layout.ViewportIds.Count >= 2 &&
                    Enumerable.Range(1, layout.ViewportIds.Count)
                        .Any(i => layoutNames.Contains($"{layout.LayoutName}({i})"));
                if (layout.ViewportIds.Count <= 1 || collided)
                {
                    if (collided)
                    {
                        warn?.Invoke($"レイアウト「{layout.LayoutName}」の列名がレイアウト「{layout.LayoutName}(n)」と衝突するため、ビューポート別の列に分割せず1列（全ビューポート共通）で出力します。");
                    }
                    // One column per layout, with the union of its viewports' freeze states.
                    columns.Add(layout.LayoutName);
                    states.Add(GetFrozenLayerIds(tr, layout));
                    perVp.Add(false);
                }
                else
                {
                    // Split columns are numbered from 1 in the layout's viewport order, and the
                    // same numbering is read back by ResolveColumnViewports.
                    for (int i = 0; i < layout.ViewportIds.Count; i++)
                    {
                        columns.Add($"{layout.LayoutName}({i + 1})");
                        states.Add(GetFrozenLayerIds(tr, layout.ViewportIds[i]));
                        perVp.Add(true);
                    }
                }
            }
            // The three lists run in parallel: column name, frozen layer ids, and whether the
            // column stands for a single viewport.
            return (columns, states, perVp);
        }

        // トークンを現在値へ解決する: 完全一致（純粋なレイアウト名・VP単体名）を優先し、
        // なければ末尾の「(n)」ビューポート指定を解釈する
        private static List<ObjectId> ResolveColumnViewports(List<LayoutVpInfo> layoutInfos, string token)
        {
            // An exact layout name returns a copy of all that layout's viewports, so one column
            // can drive several viewports at once.
            var whole = layoutInfos.FirstOrDefault(x =>
                string.Equals(x.LayoutName, token, StringComparison.OrdinalIgnoreCase));
            if (whole != null)
            {
                return whole.ViewportIds.ToList();
            }

            // Otherwise a trailing (n) picks one viewport. For example, Plan(2) gives Plan's
            // second viewport; Plan(0), Plan(x) or a number above the viewport count gives null.
            // The p > 0 test needs a non-empty base name.
            int p = token.LastIndexOf('(');
            if (p > 0 && token.EndsWith(")", StringComparison.Ordinal) &&
                int.TryParse(token.Substring(p + 1, token.Length - p - 2), out int n) && n >= 1)
            {
                string baseName = token.Substring(0, p);
                var layout = layoutInfos.FirstOrDefault(x =>
                    string.Equals(x.LayoutName, baseName, StringComparison.OrdinalIgnoreCase));
                if (layout != null && n <= layout.ViewportIds.Count)
                {
                    return new List<ObjectId> { layout.ViewportIds[n - 1] };
                }
            }
            return null;
        }

        // Excel対比表の状態列をVPFREEZE/VPTHAWへ変換する。
        // 表に現れた画層は列の x 指定の結果で上書きし、
        // 表に無い画層の状態は一切触らない
        private static void ApplyViewportStates(
            Database db, Transaction tr,
            List<string> columnTokens,
            Dictionary<string, bool[]> desiredByLayer)
        {
            // Nothing to apply without columns or layer rows.
            if (columnTokens.Count == 0 || desiredByLayer.Count == 0)
            {
                return;
            }
            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            // Viewports are looked up again in this drawing after renaming and purging, so column
            // names are matched against the drawing's current layouts.
            var layoutInfos = GetLayoutViewports(db, tr);

            for (int col = 0; col < columnTokens.Count; col++)
            {
                // A column that no longer resolves to any layout or viewport is skipped rather
                // than treated as an error.
                var targets = ResolveColumnViewports(layoutInfos, columnTokens[col]);
                if (targets == null)
                {
                    continue;
                }

                // 表に指定のある画層IDと、その中で「×(隠す)」指定の画層ID
                var knownIds = new HashSet<ObjectId>();
                var hideIds = new HashSet<ObjectId>();
                foreach (var kv in desiredByLayer)
                {
                    if (lt.Has(kv.Key))
                    {
                        var id = lt[kv.Key];
                        knownIds.Add(id);
                        if (col < kv.Value.Length && kv.Value[col])
                        {
                            hideIds.Add(id);
                        }
                    }
                }

                // For each viewport the new frozen set is the table's hidden layers plus whatever
                // is frozen now on layers the table does not list. For example, with {A, Z} frozen
                // now and a table that lists A unmarked and B marked, the result is {B, Z}: A is
                // thawed, B is frozen, and Z is left untouched.
                foreach (var vpId in targets)
                {
                    var vp = (Viewport)tr.GetObject(vpId, OpenMode.ForWrite);
                    var frozenNow = new HashSet<ObjectId>();
                    foreach (ObjectId frzId in vp.GetFrozenLayers())
                    {
                        // Erased ids in the current freeze list are ignored, so they are never
                        // passed to thaw.
                        if (!frzId.IsErased)
                        {
                            frozenNow.Add(frzId);
                        }
                    }
                    // 表が指定していない画層の状態は一切触らない
                    var finalFrozen = new HashSet<ObjectId>(hideIds);
                    foreach (var id in frozenNow)
                    {
                        if (!knownIds.Contains(id))
                        {
                            finalFrozen.Add(id);
                        }
                    }
                    var toThaw = frozenNow.Where(f => !finalFrozen.Contains(f)).ToList();
                    var toFreeze = finalFrozen.Where(f => !frozenNow.Contains(f)).ToList();
                    // Only the differences are applied, so an unchanged viewport gets no thaw or
                    // freeze call.
                    if (toThaw.Count > 0)
                    {
                        vp.ThawLayersInViewport(toThaw.GetEnumerator());
                    }
                    if (toFreeze.Count > 0)
                    {
                        vp.FreezeLayersInViewport(toFreeze.GetEnumerator());
                    }
                }
            }
        }

        /// <summary>
        /// Regex.Escape turns * and ? into \* and \?, which are then replaced by .* and a
        /// single-character dot. Every other character is matched literally, and the match must
        /// cover the whole name. For example, *柱* becomes ^.*柱.*$ and matches A-柱-1 in any letter
        /// case.
        /// </summary>
        private bool IsWildcardMatch(string text, string wildcard)
        {
            // . などの特殊文字をエスケープし、* と ? を正規表現に変換
            string regexPattern = "^" + Regex.Escape(wildcard).Replace("\\*", ".*").Replace("\\?", ".") + "$";
            return Regex.IsMatch(text, regexPattern, RegexOptions.IgnoreCase);
        }

        private void EnsureLayerExists(Database db, Transaction tr, string layerName)
        {
            // A missing layer is added with default properties; properties, if any, are set later
            // by ApplyLayerProperties.
            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (!lt.Has(layerName))
            {
                lt.UpgradeOpen();
                var newLayer = new LayerTableRecord { Name = layerName };
                lt.Add(newLayer);
                tr.AddNewlyCreatedDBObject(newLayer, true);
            }
        }

        // 変換先レイヤーへ色・線種・線の太さを設定する
        // 0/Defpoints・見つからない線種は非致命で「スキップした」旨だけ記録し、既存ファイルへのバッチ処理を止めない
        private HashSet<string> ApplyLayerProperties(
            Database db,
            Transaction tr,
            IEnumerable<string> targetLayers,
            Dictionary<string, LayerProperties> propsByTarget,
            FileProcessReport report)
        {
            // Only names that ended up with at least one property set are returned, and those are
            // spared by the purge.
            var appliedTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            // Caches linetype lookups, including misses, for this drawing, so a linetype shared by
            // several targets is resolved or loaded once.
            var linetypeCache = new Dictionary<string, ObjectId?>(StringComparer.OrdinalIgnoreCase);

            // Repeated target names are collapsed, ignoring case, so each layer is configured
            // once.
            foreach (var target in new HashSet<string>(targetLayers, StringComparer.OrdinalIgnoreCase))
            {
                if (!propsByTarget.TryGetValue(target, out LayerProperties props) || !props.HasAny)
                {
                    continue;
                }
                if (string.Equals(target, "0", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(target, "Defpoints", StringComparison.OrdinalIgnoreCase))
                {
                    report.PropertyIssues.Add($"{target}: 0/Defpoints にはプロパティを適用しません");
                    continue;
                }
                // A target missing from this drawing is skipped without a warning.
                if (!lt.Has(target))
                {
                    continue;
                }

                var applied = new List<string>();
                try
                {
                    // Each property is set in its own try, so a bad linetype does not undo a color
                    // that was already set. Failing to open the record skips the whole target.
                    var rec = (LayerTableRecord)tr.GetObject(lt[target], OpenMode.ForWrite);
                    if (props.ColorIndex.HasValue)
                    {
                        short ci = props.ColorIndex.Value;
                        try
                        {
                            rec.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, ci);
                            applied.Add($"色={ci}");
                        }
                        catch (Exception ex)
                        {
                            report.PropertyIssues.Add($"{target}: 色 {ci} を設定できませんでした ({ex.Message})");
                        }
                    }
                    if (props.LinetypeName != null)
                    {
                        string linetypeName = props.LinetypeName;
                        if (TryResolveLinetypeId(db, tr, linetypeName, linetypeCache, out ObjectId ltId))
                        {
                            try
                            {
                                rec.LinetypeObjectId = ltId;
                                applied.Add($"線種={linetypeName}");
                            }
                            catch (Exception ex)
                            {
                                report.PropertyIssues.Add($"{target}: 線種 {linetypeName} を設定できませんでした ({ex.Message})");
                            }
                        }
                        else
                        {
                            report.PropertyIssues.Add($"{target}: 線種 '{linetypeName}' がDWG/acadiso.lin/acad.lin のいずれにも見つからないため線種のみスキップ");
                        }
                    }
                    if (props.LineWeight.HasValue)
                    {
                        LineWeight lw = props.LineWeight.Value;
                        try
                        {
                            rec.LineWeight = lw;
                            // The enum value is in hundredths of a millimetre. For example,
                            // LineWeight013 is stored as 13 and shown as 0.13mm.
                            applied.Add($"太さ={(int)lw / 100.0:0.##}mm");
                        }
                        catch (Exception ex)
                        {
                            report.PropertyIssues.Add($"{target}: 線の太さを設定できませんでした ({ex.Message})");
                        }
                    }
                }
                catch (Exception ex)
                {
                    report.PropertyIssues.Add($"{target}: プロパティ設定に失敗 ({ex.Message})");
                    continue;
                }

                // A target only counts as applied when at least one property actually took effect.
                if (applied.Count > 0)
                {
                    report.AppliedLayerProperties.Add($"{target}: {string.Join(", ", applied)}");
                    appliedTargets.Add(target);
                }
            }

            return appliedTargets;
        }

        private static bool TryResolveLinetypeId(
            Database db,
            Transaction tr,
            string name,
            Dictionary<string, ObjectId?> cache,
            out ObjectId id)
        {
            id = ObjectId.Null;
            // A cached null means an earlier search failed, so file loading is not tried again.
            if (cache.TryGetValue(name, out ObjectId? cached))
            {
                if (cached.HasValue)
                {
                    id = cached.Value;
                    return true;
                }
                return false;
            }
            // Continuous is resolved from the database's built-in linetype.
            if (name.Equals("Continuous", StringComparison.OrdinalIgnoreCase))
            {
                id = db.ContinuousLinetype;
                cache[name] = id;
                return true;
            }

            var lt = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
            if (lt.Has(name))
            {
                id = lt[name];
                cache[name] = id;
                return true;
            }

            // DWGにロードされていない線種は acadiso.lin → acad.lin の順に自動読込する
            foreach (string linFile in new[] { "acadiso.lin", "acad.lin" })
            {
                try
                {
                    db.LoadLineTypeFile(name, linFile);
                }
                catch
                {
                    continue;
                }
                lt = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
                if (lt.Has(name))
                {
                    id = lt[name];
                    cache[name] = id;
                    return true;
                }
            }

            // The miss is cached so other targets naming the same linetype skip the file search.
            cache[name] = null;
            return false;
        }

        private static string WriteHtmlReport(string listPath, List<FileProcessReport> reports)
        {
            // The report goes beside the given file; for a path with no parent folder, the current
            // directory is used.
            string dir = Path.GetDirectoryName(listPath);
            // 親ディレクトリが解決できない場合はカレントディレクトリへフォールバックする
            if (dir == null)
            {
                dir = Environment.CurrentDirectory;
            }

            // The timestamp has one-second resolution, so two reports written in the same second
            // share a name and the later replaces the earlier.
            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string fileName = $"layer_change_report_{stamp}.html";
            string path = Path.Combine(dir, fileName);

            string html = BuildHtmlReport(reports);
            // UTF-8 with a byte-order mark, matching the charset declared in the page.
            File.WriteAllText(path, html, new UTF8Encoding(true));
            return path;
        }

        private static string BuildHtmlReport(List<FileProcessReport> reports)
        {
            var sb = new StringBuilder();
            sb.AppendLine("<!doctype html>");
            sb.AppendLine("<html lang=\"ja\">");
            sb.AppendLine("<head>");
            sb.AppendLine("<meta charset=\"utf-8\">");
            sb.AppendLine("<title>Layer Change Report</title>");
            sb.AppendLine("<style>");
            sb.AppendLine("body{font-family:Segoe UI,Meiryo,sans-serif;margin:24px;}");
            sb.AppendLine("table{border-collapse:collapse;width:100%;}");
            sb.AppendLine("th,td{border:1px solid #ccc;padding:8px;vertical-align:top;}");
            sb.AppendLine("th{background:#f3f3f3;}");
            sb.AppendLine(".ok{color:#0a7a0a;font-weight:600;}");
            sb.AppendLine(".ng{color:#b00020;font-weight:600;}");
            sb.AppendLine("</style>");
            sb.AppendLine("</head>");
            sb.AppendLine("<body>");
            sb.AppendLine($"<h2>レイヤー変更レポート</h2><p>作成日時: {EscapeHtml(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"))}</p>");
            sb.AppendLine("<table>");
            sb.AppendLine("<thead><tr><th>ファイル名</th><th>保存先</th><th>レイヤー変更成功数</th><th>レイヤー変更失敗数</th><th>失敗レイヤー名</th><th>プロパティ設定</th><th>プロパティ警告</th></tr></thead>");
            sb.AppendLine("<tbody>");

            foreach (var report in reports)
            {
                sb.Append("<tr>");
                sb.Append($"<td>{EscapeHtml(report.FileName)}</td>");
                sb.Append($"<td>{(string.IsNullOrEmpty(report.OutputPath) ? "<span class=\"ng\">未保存</span>" : EscapeHtml(report.OutputPath))}</td>");
                sb.Append($"<td class=\"ok\">{report.LayerChangeSuccessCount}</td>");
                sb.Append($"<td class=\"{(report.LayerChangeFailureCount > 0 ? "ng" : "ok")}\">{report.LayerChangeFailureCount}</td>");
                sb.Append("<td>");
                if (report.FailedLayers.Count == 0)
                {
                    sb.Append("-");
                }
                else
                {
                    // Failure entries are listed by count, highest first, up to
                    // MaxFailedLayerNamesInHtml. For example, 130 entries show 100 lines plus ...他
                    // 30 レイヤー.
                    foreach (var f in report.FailedLayers.OrderByDescending(x => x.Value).Take(MaxFailedLayerNamesInHtml))
                    {
                        sb.Append($"{EscapeHtml(f.Key)} ({f.Value})<br>");
                    }
                    int rest = report.FailedLayers.Count - MaxFailedLayerNamesInHtml;
                    if (rest > 0) sb.Append($"...他 {rest} レイヤー");
                }
                sb.Append("</td>");
                AppendListCell(sb, report.AppliedLayerProperties, null);
                AppendListCell(sb, report.PropertyIssues, "ng");
                sb.AppendLine("</tr>");
            }

            sb.AppendLine("</tbody>");
            sb.AppendLine("</table>");
            sb.AppendLine("</body>");
            sb.AppendLine("</html>");
            return sb.ToString();
        }

        private static void AppendListCell(StringBuilder sb, List<string> items, string cssClass)
        {
            // The class is added only when there are items, so an empty cell shows a plain dash.
            sb.Append(cssClass != null && items.Count > 0 ? $"<td class=\"{cssClass}\">" : "<td>");
            if (items.Count == 0)
            {
                sb.Append("-");
            }
            else
            {
                foreach (var item in items.Take(MaxFailedLayerNamesInHtml))
                {
                    sb.Append($"{EscapeHtml(item)}<br>");
                }
                int rest = items.Count - MaxFailedLayerNamesInHtml;
                if (rest > 0) sb.Append($"...他 {rest} 件");
            }
            sb.Append("</td>");
        }

        private static string WriteRuleErrorHtmlReport(string csvPath, List<RuleValidationError> errors)
        {
            // The rule error report goes beside the CSV, with the same directory fallback and
            // timestamp naming as the run report.
            string dir = Path.GetDirectoryName(csvPath);
            if (dir == null)
            {
                dir = Environment.CurrentDirectory;
            }
            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string fileName = $"layer_rule_error_{stamp}.html";
            string path = Path.Combine(dir, fileName);

            string html = BuildRuleErrorHtmlReport(csvPath, errors);
            File.WriteAllText(path, html, new UTF8Encoding(true));
            return path;
        }

        private static string BuildRuleErrorHtmlReport(string csvPath, List<RuleValidationError> errors)
        {
            var sb = new StringBuilder();
            sb.AppendLine("<!doctype html>");
            sb.AppendLine("<html lang=\"ja\">");
            sb.AppendLine("<head>");
            sb.AppendLine("<meta charset=\"utf-8\">");
            sb.AppendLine("<title>Layer Rule Error Report</title>");
            sb.AppendLine("<style>");
            sb.AppendLine("body{font-family:Segoe UI,Meiryo,sans-serif;margin:24px;}");
            sb.AppendLine("table{border-collapse:collapse;width:100%;}");
            sb.AppendLine("th,td{border:1px solid #ccc;padding:8px;vertical-align:top;}");
            sb.AppendLine("th{background:#f3f3f3;}");
            sb.AppendLine(".ng{color:#b00020;font-weight:600;}");
            sb.AppendLine("</style>");
            sb.AppendLine("</head>");
            sb.AppendLine("<body>");
            sb.AppendLine("<h2>ルールエラーレポート</h2>");
            sb.AppendLine($"<p>作成日時: {EscapeHtml(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"))}</p>");
            sb.AppendLine($"<p>CSV: {EscapeHtml(csvPath)}</p>");
            sb.AppendLine($"<p class=\"ng\">不正ルール件数: {errors.Count}</p>");
            sb.AppendLine("<table>");
            sb.AppendLine("<thead><tr><th>行番号</th><th>理由</th><th>行内容</th></tr></thead>");
            sb.AppendLine("<tbody>");

            // Rows are sorted by line number, and the sort is stable, so several reasons for one
            // line stay together in the order they were found.
            foreach (var err in errors.OrderBy(e => e.LineNumber))
            {
                sb.Append("<tr>");
                sb.Append($"<td>{err.LineNumber}</td>");
                sb.Append($"<td class=\"ng\">{EscapeHtml(err.Reason)}</td>");
                sb.Append($"<td>{EscapeHtml(err.RawLine)}</td>");
                sb.AppendLine("</tr>");
            }

            sb.AppendLine("</tbody>");
            sb.AppendLine("</table>");
            sb.AppendLine("</body>");
            sb.AppendLine("</html>");
            return sb.ToString();
        }

        private static string EscapeHtml(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            // The ampersand is replaced first; otherwise the entities produced by the later
            // replacements would be escaped a second time.
            return text
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;")
                .Replace("\"", "&quot;")
                .Replace("'", "&#39;");
        }

        private static bool TryPromptPath(Editor ed, string prompt, out string path)
        {
            // Returns false on cancel, on a blank answer or on any prompt exception; the caller
            // then ends quietly.
            path = string.Empty;
            try
            {
                // フルパスのみ受け付けような前提のためスペース・かっこ付きパスも取得する。
                var pso = new PromptStringOptions(prompt)
                {
                    AllowSpaces = true
                };
                var pr = ed.GetString(pso);
                if (pr.Status != PromptStatus.OK || string.IsNullOrWhiteSpace(pr.StringResult))
                {
                    return false;
                }
                // Leading and trailing quotes and spaces are stripped, so a pasted "C:\a b\x.csv"
                // keeps its inner spaces.
                path = pr.StringResult.Trim('"', ' '); // 入力時に付いた可能性のある余計な二重引用符を除去
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Checks in a fixed order: blank, then resolvable, then fully qualified, then the
        /// extension when one is required, then existence. The first failure sets a Japanese
        /// message and returns false.
        /// </summary>
        private static bool TryValidateInputPath(string rawPath, string expectedExtension, out string normalizedPath, out string error)
        {
            normalizedPath = string.Empty;
            error = string.Empty;

            if (string.IsNullOrWhiteSpace(rawPath))
            {
                error = "空のパスです";
                return false;
            }

            try
            {
                // Relative input is resolved against the process's current directory before the
                // other checks.
                normalizedPath = Path.GetFullPath(rawPath.Trim('"', ' '));
            }
            catch (Exception ex)
            {
                error = "パス解決失敗: " + ex.Message;
                return false;
            }

            if (!Path.IsPathFullyQualified(normalizedPath))
            {
                error = "絶対パスではありません";
                return false;
            }

            // The extension test is a case-insensitive suffix match, so X.DWG passes for .dwg.
            if (!string.IsNullOrWhiteSpace(expectedExtension) &&
                !normalizedPath.EndsWith(expectedExtension, StringComparison.OrdinalIgnoreCase))
            {
                error = expectedExtension + " ファイルではありません";
                return false;
            }

            if (!File.Exists(normalizedPath))
            {
                error = "ファイルが存在しません";
                return false;
            }

            return true;
        }

        private static List<string> LoadDwgList(string listPath)
        {
            // Keeps list order and duplicates; blank lines and lines starting with # are dropped,
            // and surrounding quotes are removed.
            return File.ReadAllLines(listPath)
                       .Select(line => line.Trim())
                       .Where(line => !string.IsNullOrWhiteSpace(line) && !line.StartsWith("#"))
                       .Select(line => line.Trim('"', ' '))
                       .ToList();
        }

        /// <summary>
        /// Reads the whole drawing into the side database and releases the file. I/O errors and the
        /// retryable AutoCAD statuses are tried up to ReadRetryCount times; any other AutoCAD error
        /// stops at once. Other exception types are not caught and reach the caller.
        /// </summary>
        private static bool TryReadDwgWithRetry(Database db, string dwgPath, out string error)
        {
            error = string.Empty;
            for (int attempt = 1; attempt <= ReadRetryCount; attempt++)
            {
                try
                {
                    // Opening with all sharing lets the drawing be read while someone else has it
                    // open; the empty string is the password argument.
                    db.ReadDwgFile(dwgPath, FileOpenMode.OpenForReadAndAllShare, true, string.Empty);
                    // CloseInput(true) finishes loading the whole file into memory, so the
                    // database no longer needs the source file.
                    db.CloseInput(true);
                    return true;
                }
                catch (IOException ex)
                {
                    error = ex.Message;
                }
                catch (AcadException ex)
                {
                    error = $"{ex.ErrorStatus} / {ex.Message}";
                    if (!IsRetryable(ex.ErrorStatus))
                    {
                        break;
                    }
                }

                // No wait follows the last attempt; the last error message is what the caller
                // reports.
                if (attempt < ReadRetryCount)
                {
                    Thread.Sleep(ReadRetryDelayMs);
                }
            }

            return false;
        }

        private static bool IsRetryable(ErrorStatus status)
        {
            // Sharing violations, access errors and failed reads are treated as possibly
            // temporary, for example a file still being copied.
            return status == ErrorStatus.FileSharingViolation ||
                   status == ErrorStatus.FileAccessErr ||
                   status == ErrorStatus.PermanentlyFailedReadError;
        }

        private static void SafeWriteMessage(Editor ed, string message)
        {
            try
            {
                // Works with a null editor, and any exception from writing is swallowed, so
                // console output can never stop a batch.
                ed?.WriteMessage(message);
            }
            catch
            {
            }
        }

        // FileProcessReport の奥行きを抑えるため内部専用の結果型として局所化
        private sealed class LayerMoveResult
        {
            public int SuccessCount { get; set; }
            public int FailureCount { get; set; }
            /// <summary>
            /// Failure counts keyed by layer name, ignoring case.
            /// </summary>
            public Dictionary<string, int> FailedLayers { get; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Candidates are all layers that are neither xref-dependent nor on the keep list, which
        /// always includes 0, Defpoints and DefaultTargetLayer. Database.Purge then removes every
        /// referenced id from the collection, and whatever remains is erased. For example, with
        /// candidates OLD (empty) and USED (has entities), only OLD is erased and 1 is returned.
        /// </summary>
        private int PurgeEmptyLayers(Database db, Transaction tr, IEnumerable<string> targetLayers)
        {
            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            var ids = new ObjectIdCollection();
            var safeLayers = new HashSet<string>(targetLayers, StringComparer.OrdinalIgnoreCase)
            {
                "0", "Defpoints", DefaultTargetLayer
            };

            foreach (ObjectId id in lt)
            {
                var rec = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
                if (!safeLayers.Contains(rec.Name) && !rec.IsDependent)
                {
                    ids.Add(id);
                }
            }

            // Purge filters the collection in place; after it, the collection holds only
            // unreferenced layers.
            db.Purge(ids);

            // パージで未使用と判定された画層を削除する
            int deletedCount = 0;
            foreach (ObjectId id in ids)
            {
                var rec = (LayerTableRecord)tr.GetObject(id, OpenMode.ForWrite);
                rec.Erase(true);
                deletedCount++;
            }
            return deletedCount;
        }

        /// <summary>
        /// Writes a tab-separated map for later editing and use by WILD_APPLY_MAP. Each readable
        /// drawing gets &lt;FILE&gt;, &lt;LAYOUTS&gt; and &lt;VPSPLIT&gt; lines, then one row per
        /// layer: source, proposed target, entity count, and an x per column where the layer is
        /// frozen. Nothing is saved to the drawings.
        /// </summary>
        [CommandMethod("WILD_EXPORT_MAP")]
        public void WildExportMap()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            if (ed == null) return;

            if (!TryPromptPath(ed, "\nルールCSVの絶対パスを入力してください: ", out string csvRaw)) return;
            if (!TryPromptPath(ed, "\nDWGリストファイルの絶対パスを入力してください: ", out string listRaw)) return;
            // The output path is used as typed; it is not validated and is overwritten when
            // written.
            if (!TryPromptPath(ed, "\n中間マップ出力先の絶対パスを入力してください: ", out string outRaw)) return;

            if (!TryValidateInputPath(csvRaw, ".csv", out string csvPath, out string csvPathError))
            {
                SafeWriteMessage(ed, "\n入力エラー(CSV): " + csvPathError);
                return;
            }
            if (!TryValidateInputPath(listRaw, null, out string listPath, out string listPathError))
            {
                SafeWriteMessage(ed, "\n入力エラー(リスト): " + listPathError);
                return;
            }

            try
            {
                RuleLoadResult loadResult = LoadRulesFromCsv(csvPath, ed);
                // The export stops on any CSV error, but unlike the batch command it writes no
                // error report.
                if (loadResult.Errors.Count > 0)
                {
                    SafeWriteMessage(ed, $"\nルールCSVに不正が {loadResult.Errors.Count} 件あるため、抽出を中止しました。");
                    return;
                }
                // Sorted once here, because this command calls GetTargetLayerName directly instead
                // of going through CreateLayerMapping.
                var rules = loadResult.Rules.OrderByDescending(r => r.Pattern.Length).ToList();
                var dwgFiles = LoadDwgList(listPath);

                var sb = new StringBuilder();
                int ok = 0;

                SafeWriteMessage(ed, $"\n--- レイヤー一覧抽出を開始（対象: {dwgFiles.Count}ファイル） ---");

                foreach (var dwgRaw in dwgFiles)
                {
                    // Invalid entries are skipped and leave nothing in the map file.
                    if (!TryValidateInputPath(dwgRaw, ".dwg", out string dwg, out string dwgPathError))
                    {
                        SafeWriteMessage(ed, $"\n処理中: {Path.GetFileName(dwgRaw)} ... [スキップ: {dwgPathError}]");
                        continue;
                    }
                    SafeWriteMessage(ed, "\n処理中: " + Path.GetFileName(dwg) + " ...");
                    using (Database db = new Database(false, true))
                    {
                        try
                        {
                            if (!TryReadDwgWithRetry(db, dwg, out string readError))
                            {
                                throw new InvalidOperationException(readError);
                            }

                            using (Transaction tr = db.TransactionManager.StartTransaction())
                            {
                                // Both lookups read from the same transaction, and nothing is
                                // modified.
                                var counts = CountEntitiesPerLayer(db, tr);
                                var layoutInfos = GetLayoutViewports(db, tr);
                                // A column-name clash is reported to the console as a warning, and
                                // the layout's columns are merged into one.
                                var (colTokens, colStates, columnPerVp) = BuildStateColumns(tr, layoutInfos,
                                    msg => SafeWriteMessage(ed, "\n[警告] " + msg));
                                var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);

                                var rows = new List<string>();
                                foreach (ObjectId id in lt)
                                {
                                    var rec = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
                                    string src = rec.Name;
                                    // Xref-dependent layers are left out of the map, matching what
                                    // the rename leaves untouched.
                                    if (rec.IsDependent)
                                    {
                                        continue;
                                    }

                                    // 0 and Defpoints map to themselves; every other layer gets
                                    // its rule target or DefaultTargetLayer. Unchanged layers are
                                    // listed too, so WILD_APPLY_MAP sees them as keep rows.
                                    string tgt = (src == "0" || src.Equals("Defpoints", StringComparison.OrdinalIgnoreCase))
                                        ? src : GetTargetLayerName(src, rules);

                                    // A layer with no counted entities gets 0.
                                    counts.TryGetValue(src, out int cnt);

                                    // 状態列（フリーズ中は x）を行末に付ける
                                    string states = string.Join("\t", colStates.Select(set => set.Contains(id) ? "x" : ""));
                                    // Without any state column the row ends after the count;
                                    // WILD_APPLY_MAP reads state cells from the fourth field on.
                                    rows.Add(states.Length > 0
                                        ? $"{src}\t{tgt}\t{cnt}\t{states}"
                                        : $"{src}\t{tgt}\t{cnt}");
                                }

                                // A drawing's header lines are only written after all its rows are
                                // built, so a drawing that fails partway adds nothing to the file.
                                sb.AppendLine($"<FILE>\t{dwg}");
                                sb.AppendLine("<LAYOUTS>\t" + string.Join("\t", colTokens));
                                sb.AppendLine("<VPSPLIT>\t" + string.Join("\t", columnPerVp.Select(x => x ? "1" : "0")));
                                // Sorting the whole row string effectively orders rows by source
                                // name, ignoring case.
                                foreach (var r in rows.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                                {
                                    sb.AppendLine(r);
                                }

                                // The count includes every drawing whose rows were built,
                                // regardless of how many layers it had.
                                ok++;
                                SafeWriteMessage(ed, $" 抽出 {rows.Count} レイヤー / {layoutInfos.Count} レイアウト / {colTokens.Count} 状態列");
                                // 保存する変更がないため Abort でも可
                                tr.Commit();
                            }
                        }
                        catch (Exception ex)
                        {
                            SafeWriteMessage(ed, " 読み取りエラー: " + ex.Message);
                        }
                    }
                }

                // The file is written once after all drawings, in UTF-8 with a byte-order mark; a
                // run that fails before this point writes nothing.
                File.WriteAllText(outRaw, sb.ToString(), new UTF8Encoding(true));
                SafeWriteMessage(ed, $"\n\n>>> 抽出完了: {ok} / {dwgFiles.Count} ファイル <<<");
                // layerfail is fixed at 0 because this command changes no layers.
                SafeWriteMessage(ed, $"\n#RESULT ok={ok} total={dwgFiles.Count} layerfail=0");
                SafeWriteMessage(ed, "\n中間マップ出力: " + outRaw);
            }
            catch (Exception ex)
            {
                SafeWriteMessage(ed, "\n致命的なエラー: " + ex.Message);
            }
        }

        /// <summary>
        /// Applies an edited map file. It parses &lt;FILE&gt; sections into ApplyMapEntry objects,
        /// then sends each through ProcessDwgFile with the section's explicit renames, properties,
        /// keep list and viewport freeze columns. Invalid rows are skipped with a message, and
        /// processing goes on.
        /// </summary>
        [CommandMethod("WILD_APPLY_MAP")]
        public void WildApplyMap()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            if (ed == null) return;

            if (!TryPromptPath(ed, "\n中間マップファイルの絶対パスを入力してください: ", out string mapRaw)) return;

            if (!TryValidateInputPath(mapRaw, null, out string mapPath, out string mapPathError))
            {
                SafeWriteMessage(ed, "\n入力エラー(マップ): " + mapPathError);
                return;
            }

            try
            {
                var entries = new List<ApplyMapEntry>();
                // Rows belong to the most recent <FILE> section; anything before the first <FILE>
                // line is ignored.
                ApplyMapEntry current = null;
                // Recreated at each <FILE> line, so property conflicts are checked within one
                // drawing's section only.
                RuleLoadResult propErrors = null;
                Dictionary<string, (int Color, int Linetype, int LineWeight)> firstLines = null;
                int invalidCount = 0;
                int lineNo = 0;
                // lineNo counts every physical line, so property messages cite the line as it
                // appears in the file.
                foreach (string rawLine in File.ReadAllLines(mapPath))
                {
                    lineNo++;
                    string raw = rawLine.TrimEnd('\r', '\n');
                    if (string.IsNullOrWhiteSpace(raw))
                    {
                        continue;
                    }
                    string[] parts = raw.Split('\t');
                    if (parts.Length >= 2 && parts[0] == "<FILE>")
                    {
                        // 重複も除去しない（警告のみ）
                        if (entries.Any(x => string.Equals(x.File, parts[1], StringComparison.OrdinalIgnoreCase)))
                        {
                            SafeWriteMessage(ed, "\n[警告] 同じDWGが複数回指定されています（最後の指定のみ有効）: " + parts[1]);
                        }
                        propErrors = new RuleLoadResult();
                        firstLines = new Dictionary<string, (int, int, int)>(StringComparer.OrdinalIgnoreCase);
                        // The entry shares propErrors.PropsByTarget, so properties merged into
                        // propErrors later end up on this entry.
                        current = new ApplyMapEntry(parts[1], propErrors.PropsByTarget);
                        entries.Add(current);
                        continue;
                    }
                    if (parts.Length >= 1 && parts[0] == "<LAYOUTS>")
                    {
                        // Blank tokens are dropped, and a second <LAYOUTS> line in the same
                        // section appends more columns. Rows read before the line get no state
                        // flags.
                        current?.Layouts.AddRange(parts.Skip(1).Where(x => !string.IsNullOrWhiteSpace(x)));
                        continue;
                    }
                    if (parts.Length >= 3 && parts[0] == "<OPT>")
                    {
                        // KEEPBLOCK0=1 の指定を記録する
                        if (current != null && parts[1] == "KEEPBLOCK0" && parts[2].Trim() == "1")
                        {
                            current.KeepBlockLayer0 = true;
                        }
                        continue;
                    }
                    // Format: <PROPS>, target, color, then optional linetype and lineweight. An
                    // invalid value only voids that row's properties, while the section's rename
                    // and state rows stay in effect.
                    if (parts.Length >= 3 && parts[0] == "<PROPS>")
                    {
                        // CSV読込と同じチェック。不正はその行のプロパティ指定を無効化し、移動行の変換先・状態は有効のまま残す（保存完了を止めない方針）
                        if (propErrors != null && firstLines != null)
                        {
                            string target = parts[1].Trim();
                            var reasons = new List<string>();
                            LayerProperties props = ParseLayerPropsColumns(
                                parts[2].Trim(),
                                parts.Length >= 4 ? parts[3].Trim() : string.Empty,
                                parts.Length >= 5 ? parts[4].Trim() : string.Empty,
                                reasons);
                            foreach (string reason in reasons)
                            {
                                SafeWriteMessage(ed, $"\n[無効] プロパティ指定をスキップ: {target} ({reason})");
                            }
                            if (reasons.Count > 0)
                            {
                                invalidCount++;
                            }
                            // 同一変換先の行ごとの上書きはせず、矛盾の検出のみ
                            else if (!string.IsNullOrWhiteSpace(target) && props.HasAny)
                            {
                                // A merge conflict is detected by the error count growing, since
                                // MergeLayerProps reports conflicts only through the error list.
                                int errorsBefore = propErrors.Errors.Count;
                                MergeLayerProps(propErrors, target, props, lineNo, raw, firstLines, ed);
                                if (propErrors.Errors.Count > errorsBefore)
                                {
                                    invalidCount++;
                                }
                            }
                        }
                        continue;
                    }
                    // Marker lines too short for the checks above, <VPSPLIT> lines, rows outside a
                    // section, and rows with fewer than two fields are all ignored.
                    if (parts[0] == "<FILE>" || parts[0] == "<LAYOUTS>" || parts[0] == "<VPSPLIT>" || parts[0] == "<OPT>" || parts[0] == "<PROPS>" ||
                        current == null || parts.Length < 2)
                    {
                        continue;
                    }

                    string src = parts[0].Trim();
                    string tgtRaw = parts[1];
                    string tgt = tgtRaw.Trim();
                    if (string.IsNullOrWhiteSpace(src))
                    {
                        continue;
                    }
                    // A blank target or one equal to the source, ignoring case, means no rename.
                    // For example, OLD with an empty target, or OLD to old, becomes a keep row.
                    bool isChange = !string.IsNullOrWhiteSpace(tgt) &&
                                    !string.Equals(src, tgt, StringComparison.OrdinalIgnoreCase);
                    // 不正なレイヤー名は変換マップへ渡さず除外する
                    if (isChange && !TryValidateLayerName(tgtRaw, tgt, out string nameErr))
                    {
                        SafeWriteMessage(ed, $"\n[無効] レイヤー名不正のためスキップ: {src} → {tgt} ({nameErr})");
                        invalidCount++;
                        isChange = false;
                    }
                    if (isChange)
                    {
                        // A repeated source takes the last row's target.
                        current.Map[src] = tgt;
                    }
                    else
                    {
                        // Keep rows are passed as extraPurgeKeep, so these layers survive the
                        // purge even when they are empty.
                        current.KeepLayers.Add(src);
                    }
                    if (current.Layouts.Count > 0)
                    {
                        // State flags are keyed by the layer's final name, because
                        // ApplyViewportStates runs after renaming. For example, a row OLD to NEW
                        // stores its flags under NEW.
                        string key = isChange ? tgt : src;
                        var cols = new bool[current.Layouts.Count];
                        for (int i = 0; i < current.Layouts.Count; i++)
                        {
                            // State cells start after the count field; only x, X or × means
                            // hidden, and a missing cell means visible.
                            string cell = (3 + i) < parts.Length ? parts[3 + i].Trim() : string.Empty;
                            cols[i] = cell.Equals("x", StringComparison.OrdinalIgnoreCase) || cell == "×";
                        }
                        // Several rows sharing a final name, such as two sources renamed to one
                        // target, are combined; a column is hidden if any of them marks it.
                        if (current.VpStates.TryGetValue(key, out var existing))
                        {
                            // 同名の行が重複したら「×(隠す)」を優先してマージ
                            for (int i = 0; i < cols.Length && i < existing.Length; i++)
                            {
                                existing[i] = existing[i] || cols[i];
                            }
                        }
                        else
                        {
                            current.VpStates[key] = cols;
                        }
                    }
                }

                // A map with no <FILE> section stops before any drawing is touched.
                if (entries.Count == 0)
                {
                    SafeWriteMessage(ed, "\nマップファイルに有効な<FILE>エントリがありません。");
                    return;
                }
                // The count includes rows skipped for invalid layer names, invalid property values
                // and property conflicts.
                if (invalidCount > 0)
                {
                    SafeWriteMessage(ed, $"\n※ レイヤー名不正 {invalidCount} 行をスキップして続行します。");
                }

                int ok = 0;
                var reports = new List<FileProcessReport>();

                SafeWriteMessage(ed, $"\n--- Excel対比表による一括変換を開始（対象: {entries.Count}ファイル） ---");

                foreach (var entry in entries)
                {
                    // These locals are captured per iteration, so each file's lambdas see their
                    // own section's data.
                    var explicitMap = entry.Map;
                    var entryLayouts = entry.Layouts;
                    var entryStates = entry.VpStates;
                    ProcessDwgFile(ed, entry.File,
                        (db, tr) =>
                        {
                            // DWGに存在する画層だけを変換対象にする
                            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                            // Only layers the drawing has are kept. ProcessDwgFile still collapses
                            // chains, so a map with A→B and B→C moves A to C.
                            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                            foreach (var kv in explicitMap)
                            {
                                if (lt.Has(kv.Key))
                                {
                                    result[kv.Key] = kv.Value;
                                }
                            }
                            return result;
                        },
                        reports, ref ok,
                        (db, tr) => ApplyViewportStates(db, tr, entryLayouts, entryStates),
                        layerPropsByTarget: entry.Props,
                        keepBlockLayer0: entry.KeepBlockLayer0,
                        extraPurgeKeep: entry.KeepLayers);
                }

                SafeWriteMessage(ed, $"\n\n>>> 完了: {ok} / {entries.Count} ファイル成功！ <<<");
                WriteMachineResultLine(ed, ok, entries.Count, reports);

                try
                {
                    // The HTML log goes beside the map file.
                    string reportPath = WriteHtmlReport(mapPath, reports);
                    SafeWriteMessage(ed, $"\nHTMLログ出力: {reportPath}");
                }
                catch (Exception ex)
                {
                    SafeWriteMessage(ed, $"\nHTMLログ出力失敗: {ex.Message}");
                }
            }
            catch (Exception ex)
            {
                SafeWriteMessage(ed, "\n致命的なエラー: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes the sample rule CSV to the path as typed, replacing any file already there; the
        /// path is not validated.
        /// </summary>
        [CommandMethod("EXPORT_CSV_TEMPLATE")]
        public void ExportCsvTemplate()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            if (ed == null) return;

            if (!TryPromptPath(ed, "\n保存パス: ", out string outPath)) return;
            try
            {
                WriteCsvTemplate(outPath);
                SafeWriteMessage(ed, $"\nテンプレート出力: {outPath}");
            }
            catch (Exception ex)
            {
                SafeWriteMessage(ed, $"\nテンプレート出力失敗: {ex.Message}");
            }
        }

        // CSVテンプレは (3) 色・(4) 線種・(5) 線の太さ の3列を標準装備
        private static void WriteCsvTemplate(string path)
        {
            // The header lines start with #, which LoadRulesFromCsv skips. The three sample rows
            // show a full row, a numeric color, and a row without properties, and the file is
            // written in UTF-8 with a byte-order mark.
            File.WriteAllLines(path, new[]
            {
                "# 書式: 変換前パターン, 変換後レイヤー名, 色, 線種, 線の太さ(mm)",
                "# 色: 1〜255 の色番号 または red/yellow/green/cyan/blue/magenta/white",
                "# 線種: 線種名（DWGに未ロードなら acadiso.lin → acad.lin から自動読込）",
                "# 線の太さ: 0.13 / 0.25 / 0.5 など AutoCAD 標準値(mm)",
                "# 3〜5列目は省略可（空欄 = そのプロパティは変更しない）",
                "# 1列目空欄＋2列目レイヤー名の行は、変換なしでプロパティのみ適用する「プロパティ専用行」",
                "# 注意: 変換先がさらに別ルールで変換される場合、プロパティは最終的な変換先の行の指定が使われます",
                "*柱*,D-STR-COLUMN,red,Continuous,0.25",
                "*壁*,D-WALL,3,HIDDEN,0.13",
                "*基礎*,D-FOUND"
            }, new UTF8Encoding(true));
        }

        /// <summary>
        /// One row of the HTML log per listed drawing.
        /// </summary>
        private sealed class FileProcessReport
        {
            public string FileName { get; set; } = string.Empty;
            /// <summary>
            /// Stays empty unless the copy was saved; an empty value is shown as 未保存.
            /// </summary>
            public string OutputPath { get; set; } = string.Empty;
            public int LayerChangeSuccessCount { get; set; }
            public int LayerChangeFailureCount { get; set; }
            /// <summary>
            /// Keys are layer names or bracketed labels for failures other than moves, such as
            /// path, cycle or exception failures; values are occurrence counts, and the keys ignore
            /// case.
            /// </summary>
            public Dictionary<string, int> FailedLayers { get; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            public List<string> AppliedLayerProperties { get; } = new List<string>();
            public List<string> PropertyIssues { get; } = new List<string>();
        }

        private sealed class RuleValidationError
        {
            public int LineNumber { get; set; }
            public string RawLine { get; set; } = string.Empty;
            public string Reason { get; set; } = string.Empty;
        }

        /// <summary>
        /// A null or missing value means the property is left unchanged. The instance stored first
        /// for a target is later filled in place by MergeLayerProps.
        /// </summary>
        private sealed class LayerProperties
        {
            public short? ColorIndex { get; set; }
            public string LinetypeName { get; set; }
            public LineWeight? LineWeight { get; set; }

            /// <summary>
            /// Property rows with none of the three set are not merged or applied.
            /// </summary>
            public bool HasAny => ColorIndex.HasValue || LinetypeName != null || LineWeight.HasValue;
        }

        private sealed class LayerRule
        {
            public string Pattern { get; set; } = string.Empty;
            public string Target { get; set; } = string.Empty;
        }

        private sealed class RuleLoadResult
        {
            public List<LayerRule> Rules { get; } = new List<LayerRule>();
            /// <summary>
            /// Keyed by target layer name ignoring case, so D-WALL and d-wall share one set of
            /// properties.
            /// </summary>
            public Dictionary<string, LayerProperties> PropsByTarget { get; } = new Dictionary<string, LayerProperties>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Any entry here makes the batch and export commands stop before touching drawings.
            /// </summary>
            public List<RuleValidationError> Errors { get; } = new List<RuleValidationError>();
        }

        /// <summary>
        /// Counters filled by ForceDeleteMappedSourceLayers; each map entry increments exactly one
        /// of them.
        /// </summary>
        private sealed class LaydelResult
        {
            public int DeletedLayers { get; set; }
            public int FailedLayers { get; set; }
            public int SkippedLayers { get; set; }
        }

        // レイアウトと、全体以外のビューポートID一覧
        private sealed class LayoutVpInfo
        {
            public string LayoutName { get; set; } = string.Empty;
            public int TabOrder { get; set; }
            /// <summary>
            /// In paper-space enumeration order, and indexed from 1 by the split columns that
            /// BuildStateColumns names.
            /// </summary>
            public List<ObjectId> ViewportIds { get; } = new List<ObjectId>();
        }

        private sealed class ApplyMapEntry
        {
            public ApplyMapEntry(string file, Dictionary<string, LayerProperties> props)
            {
                File = file;
                // The properties dictionary is shared with the parser's per-section
                // RuleLoadResult, not copied.
                Props = props;
            }

            public string File { get; }
            /// <summary>
            /// Source to target renames from the map rows, compared ignoring case; only renames
            /// with a valid target are stored.
            /// </summary>
            public Dictionary<string, string> Map { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, LayerProperties> Props { get; }
            /// <summary>
            /// Passed to ProcessDwgFile as keepBlockLayer0; it is set only by a &lt;OPT&gt;
            /// KEEPBLOCK0 1 line in the section.
            /// </summary>
            public bool KeepBlockLayer0 { get; set; }
            /// <summary>
            /// Column tokens in file order; the index of each token is the index into every
            /// VpStates array.
            /// </summary>
            public List<string> Layouts { get; } = new List<string>();
            /// <summary>
            /// Keyed by final layer name; true at an index means the layer should be frozen in that
            /// column's viewports.
            /// </summary>
            public Dictionary<string, bool[]> VpStates { get; } = new Dictionary<string, bool[]>(StringComparer.OrdinalIgnoreCase);
            // 変換しない行の画層はPURGEから除外する
            public HashSet<string> KeepLayers { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
    }
}
