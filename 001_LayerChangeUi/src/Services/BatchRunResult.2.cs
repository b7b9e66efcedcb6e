namespace LayerChangeUi.Services;

public sealed class BatchRunResult
{
    public bool Success { get; init; }
    public int ExitCode { get; init; }
    public string WorkDir { get; init; } = string.Empty;
    public string? ReportHtmlPath { get; init; }
    public string? OutputFilePath { get; init; }
    public IReadOnlyList<GroupReport> GroupReports { get; init; } = Array.Empty<GroupReport>();
    public string? Error { get; init; }
}
