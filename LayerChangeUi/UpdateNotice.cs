/*
 * Keeps the latest version that the signed ad payload names for this product (update.json in the
 * user's local app data folder LayerChange) while it is newer than AppInfo.Version; TryGet gives
 * it unless the user dismissed that version (SettingsStore).
 */
using System.IO;
using System.Text.Json;
using LayerChangeUi.Services;

namespace LayerChangeUi;

public static class UpdateNotice
{
    private static string FilePath => Path.Combine(SettingsStore.Folder, "update.json");

    public static void Save(AdPayload payload)
    {
        if (payload.Latest != null && payload.Latest.TryGetValue(AdFetch.ProductId, out var latest) && IsNewer(latest.Version))
        {
            Directory.CreateDirectory(SettingsStore.Folder);
            File.WriteAllBytes(FilePath, JsonSerializer.SerializeToUtf8Bytes(latest, AdJson.Default.LatestEntry));
        }
        else if (File.Exists(FilePath))
        {
            File.Delete(FilePath);
        }
    }

    /// <summary>新しい版（確認済みの版を除く）。無ければ null。</summary>
    public static (string Version, string Url)? TryGet()
    {
        try
        {
            var latest = JsonSerializer.Deserialize(File.ReadAllBytes(FilePath), AdJson.Default.LatestEntry);
            if (latest == null || !IsNewer(latest.Version) || latest.Version == SettingsStore.GetUpdateDismissedVersion()) return null;
            return (latest.Version, latest.Url);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static bool IsNewer(string? version) =>
        Version.TryParse(version, out var v) && Version.TryParse(AppInfo.Version, out var current) && v > current;
}
