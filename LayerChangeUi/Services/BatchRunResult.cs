/*
 * Records how a batch run ended and where its output and per-group HTML reports were written.
 */
namespace LayerChangeUi.Services;

public sealed record RunSummary(int Ok, int Total, int LayerFailures);

/// <summary>
/// Grouped-run summary: where the output and per-group report landed.
/// </summary>
public sealed class BatchRunResult
{
    public bool Success { get; init; }
    public int ExitCode { get; init; }
    public string WorkDir { get; init; } = string.Empty;
    /// <summary>
    /// Empty, not null, when left unset.
    /// </summary>
    public IReadOnlyList<GroupReport> GroupReports { get; init; } = Array.Empty<GroupReport>();
    public string? ReportHtmlPath { get; init; }
    public string? OutputFilePath { get; init; }
    public string? Error { get; init; }
}

/// <summary>
/// Links each group's CSV to its report.
/// </summary>
public sealed record GroupReport(string CsvPath, string ReportHtmlPath);
