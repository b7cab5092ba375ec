using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using AlveTia.App.ViewModels;

namespace AlveTia.App.Services;

/// <summary>
/// Production <see cref="IUsageExportDialog"/> backed by WPF's standard
/// <see cref="SaveFileDialog"/> and Explorer shortcuts.
/// </summary>
public sealed class UsageExportDialog : IUsageExportDialog
{
    public string? PromptForSavePath(string suggestedFileName, string filter, string defaultExtension)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Export Usage",
            FileName = suggestedFileName,
            Filter = filter,
            DefaultExt = defaultExtension,
            AddExtension = true,
        };
        // Returns null when the user cancels or closes the dialog, since ShowDialog yields false
        // or null rather than true.
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public void RevealInFolder(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                // The quotes keep a path with spaces as one argument, so Explorer opens the parent
                // folder with the file selected.
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
            }
            else if (Directory.Exists(path))
            {
                // A directory path is shell-executed directly, which opens that folder itself.
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
        }
        catch
        {
            // Reveal is a courtesy; a missing Explorer or blocked shell must never
            // surface as an unhandled export-path exception.
        }
    }
}
