/*
 * Holds the validated rows from the two rule sheets; each row keeps the Excel row number that Load
 * assigns, so it can be named in messages.
 */
namespace LayerChangeUi.Services;

public sealed class RulesXlsxData
{
    public List<RuleExportRow> ExportRules { get; } = new();

    public List<RuleLayerRow> LayerRules { get; } = new();
}

public sealed record RuleExportRow(int ExcelRow, string Pattern, string Target);

public sealed record RuleLayerRow(
    int ExcelRow,
    string Name,
    string Color,
    string Linetype,
    string Lineweight)
{
    /// <summary>色・線種・線の太さのいずれかが入力されている。</summary>
    public bool HasAnyProperty => Color.Length > 0 || Linetype.Length > 0 || Lineweight.Length > 0;
}
