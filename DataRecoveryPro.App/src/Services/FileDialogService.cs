using Microsoft.Win32;

namespace DataRecoveryPro.App.Services;

/// <summary>The Windows file dialogs, owned by the main window.</summary>
public static class FileDialogService
{
    /// <summary>
    /// Asks where to save a file, suggesting <paramref name="suggestedName"/>; the path chosen, or
    /// null when the operator cancelled. An existing file is only replaced after Windows asks.
    /// </summary>
    public static string? ChooseSave(string title, string suggestedName, string filter)
    {
        var dialog = new SaveFileDialog
        {
            Title = title,
            FileName = suggestedName,
            Filter = filter,
            OverwritePrompt = true,
            AddExtension = true,
        };
        return dialog.ShowDialog(System.Windows.Application.Current?.MainWindow) == true ? dialog.FileName : null;
    }
}
