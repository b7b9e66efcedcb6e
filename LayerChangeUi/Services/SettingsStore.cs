/*
 * Keeps the tool paths, the FILEDIA restore value and the dismissed update version in one JSON
 * file, settings.json in the user's local app data folder LayerChange. Every getter reads the
 * file and every setter rewrites it; a missing or unreadable file reads as empty settings.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace LayerChangeUi.Services;

public static class SettingsStore
{
    /// <summary>ユーザーのローカルアプリデータ内の LayerChange フォルダ。</summary>
    public static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LayerChange");

    private static string FilePath => Path.Combine(Folder, "settings.json");

    private sealed class Settings
    {
        public string? AccorePath { get; set; }
        public string? DllPath { get; set; }
        public int? FileDiaRestore { get; set; }
        public string? UpdateDismissedVersion { get; set; }
    }

    public static string? GetAccorePath() => Load().AccorePath;

    public static string? GetDllPath() => Load().DllPath;

    public static void SaveToolPaths(string accorePath, string dllPath) =>
        Update(s => { s.AccorePath = accorePath; s.DllPath = dllPath; });

    /// <summary>未設定なら 1（ファイル選択ダイアログを表示）。</summary>
    public static int GetFileDiaRestore() => Load().FileDiaRestore ?? 1;

    public static void SetFileDiaRestore(int value) => Update(s => s.FileDiaRestore = value);

    public static string? GetUpdateDismissedVersion() => Load().UpdateDismissedVersion;

    public static void SetUpdateDismissedVersion(string version) => Update(s => s.UpdateDismissedVersion = version);

    private static Settings Load()
    {
        try
        {
            return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new Settings();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new Settings();
        }
    }

    private static void Update(Action<Settings> change)
    {
        var settings = Load();
        change(settings);
        Directory.CreateDirectory(Folder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
    }
}
