/*
 * Reads and writes .xlsx workbooks with System.IO.Compression and System.Xml.Linq: every sheet's
 * rows as cell texts (rows keep their Excel position), plain text sheets, and the layer-map
 * workbook, one sheet a drawing. Layer-map layout: A1 label, B1 the drawing's full path, C1 label
 * and from D1 the viewport-split flag (1/0) above each layout's source-state column; row 2 the
 * header; from row 3 one row a layer: source, target, entity count, the source state per layout
 * column, then the target state per layout column (x = frozen). A file that is no workbook throws
 * InvalidDataException (not a zip, or no workbook part) or XmlException.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace LayerChangeUi.Services;

public static class XlsxIo
{
    private static readonly XNamespace S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private static readonly XNamespace Pr = "http://schemas.openxmlformats.org/package/2006/relationships";

    private const string PathLabel = "対象ファイル";
    private const string VpSplitLabel = "ビューポート別";
    private const string SourcePrefix = "変換前:";
    private const string TargetPrefix = "変換後:";
    private static readonly string[] MapHeader = ["変換前レイヤー名", "変換後レイヤー名", "図形数"];

    /// <summary>書き出す1シート（すべて文字列セル）。</summary>
    public sealed class SimpleSheet
    {
        public string Name { get; set; } = string.Empty;

        public double[] ColumnWidths { get; set; } = Array.Empty<double>();

        public List<string[]> Rows { get; } = new();
    }

    /// <summary>既存対比表と最新の抽出結果のマージ結果。</summary>
    public sealed record MergeResult(List<LayerMapSheet> Merged, int MatchedSheets, int RemovedSheets, int AddedRows, int RemovedRows);

    /// <summary>シート名 → 行（セル文字列）。空行も含め、添字 = Excel の行番号 - 1。</summary>
    public static Dictionary<string, List<string[]>> ReadAllSheetRows(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        XDocument Part(string name)
        {
            var entry = zip.GetEntry(name) ?? throw new InvalidDataException(name + " がありません");
            using var s = entry.Open();
            return XDocument.Load(s);
        }

        var shared = zip.GetEntry("xl/sharedStrings.xml") == null
            ? new List<string>()
            : Part("xl/sharedStrings.xml").Root!.Elements(S + "si").Select(Text).ToList();
        var targets = Part("xl/_rels/workbook.xml.rels").Root!.Elements(Pr + "Relationship")
            .ToDictionary(r => (string)r.Attribute("Id")!, r => (string)r.Attribute("Target")!);
        var result = new Dictionary<string, List<string[]>>();
        foreach (var sheet in Part("xl/workbook.xml").Root!.Element(S + "sheets")!.Elements(S + "sheet"))
        {
            var target = targets[(string)sheet.Attribute(R + "id")!];
            var part = target.StartsWith('/') ? target.TrimStart('/') : "xl/" + target;
            var rows = new List<string[]>();
            foreach (var row in Part(part).Root!.Element(S + "sheetData")!.Elements(S + "row"))
            {
                var r = (int?)row.Attribute("r") ?? rows.Count + 1;
                while (rows.Count < r - 1) rows.Add(Array.Empty<string>());
                var cells = new List<string>();
                foreach (var c in row.Elements(S + "c"))
                {
                    var col = c.Attribute("r") is { } a ? ColumnIndex(a.Value) : cells.Count;
                    while (cells.Count < col) cells.Add(string.Empty);
                    var v = (string?)c.Element(S + "v") ?? string.Empty;
                    cells.Add((string?)c.Attribute("t") switch
                    {
                        "s" => shared[int.Parse(v)],
                        "inlineStr" => c.Element(S + "is") is { } inline ? Text(inline) : string.Empty,
                        _ => v,
                    });
                }
                rows.Add(cells.ToArray());
            }
            result[(string)sheet.Attribute("name")!] = rows;
        }
        return result;
    }

    /// <summary>文字列セルだけのシートを書き出す。</summary>
    public static void WriteSheets(string path, IEnumerable<SimpleSheet> sheets) =>
        WriteWorkbook(path, sheets.Select(s => (s.Name, s.ColumnWidths, s.Rows.Select(r => r.Select(c => (object?)c).ToArray()).ToList())).ToList());

    /// <summary>レイヤー対比表を書き出す（1図面1シート、B1 に図面のフルパス）。</summary>
    public static void WriteLayerMap(string path, IEnumerable<LayerMapSheet> sheets)
    {
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var parts = new List<(string, double[], List<object?[]>)>();
        foreach (var s in sheets)
        {
            var n = s.Layouts.Count;
            var rows = new List<object?[]>
            {
                new object?[] { PathLabel, s.DwgPath, VpSplitLabel }.Concat(s.Layouts.Select((_, i) => (object?)(s.IsVpSplit(i) ? "1" : "0"))).ToArray(),
                MapHeader.Concat(s.Layouts.Select(l => SourcePrefix + l)).Concat(s.Layouts.Select(l => TargetPrefix + l)).ToArray<object?>(),
            };
            foreach (var r in s.Rows)
            {
                rows.Add(new object?[] { r.Source, r.Target, r.EntityCount }
                    .Concat(Enumerable.Range(0, n).Select(i => (object?)Mark(r.SourceFrozen, i)))
                    .Concat(Enumerable.Range(0, n).Select(i => (object?)Mark(r.TargetFrozen, i))).ToArray());
            }
            var widths = new double[] { 30, 30, 8 }.Concat(Enumerable.Repeat(14.0, 2 * n)).ToArray();
            parts.Add((UniqueSheetName(Path.GetFileNameWithoutExtension(s.DwgPath), used), widths, rows));
        }
        WriteWorkbook(path, parts);
    }

    /// <summary>レイヤー対比表を読む。B1 に対象ファイルパスの無いシートは読み飛ばす。</summary>
    public static List<LayerMapSheet> ReadLayerMap(string path)
    {
        var result = new List<LayerMapSheet>();
        foreach (var rows in ReadAllSheetRows(path).Values)
        {
            var dwg = rows.Count > 0 ? Cell(rows[0], 1) : string.Empty;
            if (dwg.Length == 0) continue;
            var sheet = new LayerMapSheet { DwgPath = dwg };
            var header = rows.Count > 1 ? rows[1] : Array.Empty<string>();
            var sourceCols = new List<int>();
            var targetCols = new List<int>();
            for (var c = 0; c < header.Length; c++)
            {
                var h = Cell(header, c);
                if (!h.StartsWith(SourcePrefix, StringComparison.Ordinal)) continue;
                var layout = h.Substring(SourcePrefix.Length);
                sheet.Layouts.Add(layout);
                sheet.VpSplit.Add(Cell(rows[0], c) == "1");
                sourceCols.Add(c);
                targetCols.Add(Array.FindIndex(header, x => x.Trim() == TargetPrefix + layout));
            }
            foreach (var row in rows.Skip(2))
            {
                var source = Cell(row, 0);
                if (source.Length == 0) continue;
                sheet.Rows.Add(new LayerMapRow
                {
                    Source = source,
                    Target = Cell(row, 1),
                    EntityCount = int.TryParse(Cell(row, 2), out var n) ? n : 0,
                    SourceFrozen = sourceCols.Select(c => IsFrozen(Cell(row, c))).ToList(),
                    TargetFrozen = targetCols.Select(c => c >= 0 && IsFrozen(Cell(row, c))).ToList(),
                });
            }
            result.Add(sheet);
        }
        return result;
    }

    /// <summary>
    /// 既存の対比表へ最新の抽出結果を反映する。シートはフルパス（大文字小文字無視）で対応付け、
    /// 同じ変換前レイヤーの行は入力済みの変換後と変換後の状態（レイアウト列名で対応）を引き継ぐ。
    /// </summary>
    public static MergeResult MergeLayerMap(List<LayerMapSheet> existing, List<LayerMapSheet> fresh)
    {
        int matched = 0, added = 0, removed = 0;
        var used = new HashSet<LayerMapSheet>();
        foreach (var f in fresh)
        {
            var e = existing.FirstOrDefault(x => !used.Contains(x) && string.Equals(
                Path.GetFullPath(x.DwgPath), Path.GetFullPath(f.DwgPath), StringComparison.OrdinalIgnoreCase));
            if (e == null) continue;
            used.Add(e);
            matched++;
            foreach (var row in f.Rows)
            {
                var old = e.Rows.FirstOrDefault(x => string.Equals(x.Source, row.Source, StringComparison.OrdinalIgnoreCase));
                if (old == null)
                {
                    added++;
                    continue;
                }
                row.Target = old.Target;
                for (var i = 0; i < f.Layouts.Count && i < row.TargetFrozen.Count; i++)
                {
                    var j = e.Layouts.FindIndex(l => string.Equals(l, f.Layouts[i], StringComparison.OrdinalIgnoreCase));
                    if (j >= 0 && j < old.TargetFrozen.Count) row.TargetFrozen[i] = old.TargetFrozen[j];
                }
            }
            removed += e.Rows.Count(x => !f.Rows.Any(r => string.Equals(r.Source, x.Source, StringComparison.OrdinalIgnoreCase)));
        }
        return new MergeResult(fresh.ToList(), matched, existing.Count - used.Count, added, removed);
    }

    private static string Mark(List<bool> states, int i) => i < states.Count && states[i] ? "x" : string.Empty;

    private static bool IsFrozen(string cell) => cell.Equals("x", StringComparison.OrdinalIgnoreCase) || cell == "×";

    private static string Cell(string[] row, int col) => col < row.Length ? row[col].Trim() : string.Empty;

    private static string Text(XElement e) => string.Concat(e.Descendants(S + "t").Select(t => t.Value));

    /// <summary>"C12" → 2。</summary>
    private static int ColumnIndex(string reference)
    {
        var n = 0;
        foreach (var ch in reference.TakeWhile(char.IsLetter)) n = n * 26 + (char.ToUpperInvariant(ch) - 'A' + 1);
        return n - 1;
    }

    private static string ColumnName(int index)
    {
        var name = string.Empty;
        for (var n = index + 1; n > 0; n = (n - 1) / 26) name = (char)('A' + (n - 1) % 26) + name;
        return name;
    }

    /// <summary>Excel のシート名規則（31文字以内・[]:*?/\ 不可・重複不可）に合わせる。</summary>
    private static string UniqueSheetName(string baseName, HashSet<string> used)
    {
        var clean = new string(baseName.Select(c => "[]:*?/\\".Contains(c) ? '_' : c).ToArray()).Trim('\'');
        if (clean.Length == 0) clean = "Sheet";
        for (var i = 1; ; i++)
        {
            var suffix = i == 1 ? string.Empty : $"({i})";
            var name = clean.Substring(0, Math.Min(clean.Length, 31 - suffix.Length)) + suffix;
            if (used.Add(name)) return name;
        }
    }

    private static void WriteWorkbook(string path, List<(string Name, double[] Widths, List<object?[]> Rows)> sheets)
    {
        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write);
        using var zip = new ZipArchive(fs, ZipArchiveMode.Create);
        void Put(string name, XElement root)
        {
            using var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
            new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), root).Save(w);
        }

        XNamespace ct = "http://schemas.openxmlformats.org/package/2006/content-types";
        const string sheetType = "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml";
        Put("[Content_Types].xml", new XElement(ct + "Types",
            new XElement(ct + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
            new XElement(ct + "Default", new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")),
            new XElement(ct + "Override", new XAttribute("PartName", "/xl/workbook.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml")),
            sheets.Select((_, i) => new XElement(ct + "Override", new XAttribute("PartName", $"/xl/worksheets/sheet{i + 1}.xml"), new XAttribute("ContentType", sheetType)))));
        Put("_rels/.rels", new XElement(Pr + "Relationships",
            new XElement(Pr + "Relationship", new XAttribute("Id", "rId1"), new XAttribute("Target", "xl/workbook.xml"),
                new XAttribute("Type", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument"))));
        Put("xl/workbook.xml", new XElement(S + "workbook", new XAttribute(XNamespace.Xmlns + "r", R),
            new XElement(S + "sheets", sheets.Select((s, i) => new XElement(S + "sheet",
                new XAttribute("name", s.Name), new XAttribute("sheetId", i + 1), new XAttribute(R + "id", $"rId{i + 1}"))))));
        Put("xl/_rels/workbook.xml.rels", new XElement(Pr + "Relationships", sheets.Select((_, i) => new XElement(Pr + "Relationship",
            new XAttribute("Id", $"rId{i + 1}"), new XAttribute("Target", $"worksheets/sheet{i + 1}.xml"),
            new XAttribute("Type", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet")))));
        for (var i = 0; i < sheets.Count; i++)
        {
            var (_, widths, rows) = sheets[i];
            Put($"xl/worksheets/sheet{i + 1}.xml", new XElement(S + "worksheet",
                widths.Length == 0 ? null : new XElement(S + "cols", widths.Select((w, c) => new XElement(S + "col",
                    new XAttribute("min", c + 1), new XAttribute("max", c + 1), new XAttribute("width", w), new XAttribute("customWidth", 1)))),
                new XElement(S + "sheetData", rows.Select((row, r) => new XElement(S + "row", new XAttribute("r", r + 1),
                    row.Select((v, c) => v switch
                    {
                        null or "" => null,
                        int n => new XElement(S + "c", new XAttribute("r", ColumnName(c) + (r + 1)), new XElement(S + "v", n)),
                        _ => new XElement(S + "c", new XAttribute("r", ColumnName(c) + (r + 1)), new XAttribute("t", "inlineStr"),
                            new XElement(S + "is", new XElement(S + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), v))),
                    }))))));
        }
    }
}
