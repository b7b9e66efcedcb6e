/*
 * An immutable record carrying a single work-file path, compared by value.
 */
namespace LayerChangeUi.Services;

public sealed record StartupArgs(string WorkFilePath);
