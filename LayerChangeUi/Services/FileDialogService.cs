/*
 * Wraps the WPF open and save dialogs, returning the chosen path or paths, or null (an empty array
 * for multi-select) when the user cancels.
 */
using Microsoft.Win32;

namespace LayerChangeUi.Services;

public sealed class FileDialogService
{
    public string? PickFile(string title, string filter)
    {
        var dlg = new OpenFileDialog { Title = title, Filter = filter, CheckFileExists = true };
        // ShowDialog returns bool?, so comparing with true treats both false and null as a cancel.
        return dlg.ShowDialog() == true ? dlg.FileName : null;
    }

    public string? PickSaveFile(string title, string filter, string defaultFileName, string? initialDirectory = null)
    {
        var dlg = new SaveFileDialog { Title = title, Filter = filter, FileName = defaultFileName, AddExtension = true, OverwritePrompt = true };
        // A null or empty directory is skipped, which leaves the dialog's own default folder in
        // place.
        if (!string.IsNullOrEmpty(initialDirectory))
            dlg.InitialDirectory = initialDirectory;
        return dlg.ShowDialog() == true ? dlg.FileName : null;
    }

    public string[] PickFiles(string title, string filter)
    {
        var dlg = new OpenFileDialog { Title = title, Filter = filter, CheckFileExists = true, Multiselect = true };
        return dlg.ShowDialog() == true ? dlg.FileNames : Array.Empty<string>();
    }
}
