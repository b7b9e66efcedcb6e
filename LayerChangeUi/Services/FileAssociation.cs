/*
 * Registers the .lcwork extension for the current user by writing four default registry values,
 * then notifies the shell only if at least one value changed, so repeated startups leave the
 * registry and the shell's association cache alone.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace LayerChangeUi.Services;

public static class FileAssociation
{
    private const string Extension = ".lcwork";
    private const string ProgId = "LayerChange.lcwork";

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, uint flags, nint item1, nint item2);

    private const int SHCNE_ASSOCCHANGED = 0x08000000;
    private const uint SHCNF_IDLIST = 0;

    public static void RegisterLcwork(string exePath)
    {
        var changed = false;
        // |= is used instead of || so every key is still written after an earlier one reports a
        // change.
        changed |= SetDefaultIfDifferent($@"Software\Classes\{Extension}", ProgId);
        changed |= SetDefaultIfDifferent($@"Software\Classes\{ProgId}", "複数DWGレイヤー一発整理 作業ファイル");
        changed |= SetDefaultIfDifferent($@"Software\Classes\{ProgId}\DefaultIcon", $"\"{exePath}\",0");
        changed |= SetDefaultIfDifferent($@"Software\Classes\{ProgId}\shell\open\command", $"\"{exePath}\" \"%1\"");
        if (changed)
            SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
    }

    private static bool SetDefaultIfDifferent(string subKey, string value)
    {
        using var key = Registry.CurrentUser.CreateSubKey(subKey);
        // GetValue(null) reads the key's default value, the same slot that SetValue(string.Empty,
        // ...) writes.
        if (key.GetValue(null) as string == value) return false;
        key.SetValue(string.Empty, value);
        return true;
    }
}
