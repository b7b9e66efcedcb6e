/*
 * The app's version string, read from its assembly (the project file sets the version).
 */
using System.Reflection;

namespace LayerChangeUi;

public static class AppInfo
{
    /// <summary>例: 1.2.0</summary>
    public static string Version { get; } = typeof(AppInfo).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
}
