using System.IO;
using System.Windows;
using DataRecoveryPro.App.Localization;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Safety;
using Microsoft.Win32;

namespace DataRecoveryPro.App.Services;

/// <summary>
/// The UI half of recovery safety: checking where files are about to be written, and helping the
/// person choose a place that is safe. This class wires the checks into dialogs and
/// SaveFileDialogs so a refusal is said in words rather than left as a failed dialog.
/// </summary>
public static class SafeLocations
{
    /// <summary>What is currently set for recovery, so the picker can answer "is there anywhere safe?".</summary>
    public static RecoverySource ActiveSource { get; set; } = RecoverySource.None;

    /// <summary>
    /// Runs the destination check off the UI thread and gives the person the reason.
    /// </summary>
    public static Task<DestinationCheck> CheckAsync(string path, RecoverySource source, long? requiredBytes = null)
    {
        return Task.Run(() =>
        {
            // Any failure becomes an Unverifiable verdict instead of a faulted task, so callers
            // always get a result.
            try { return new DestinationGuard().Check(path, source, requiredBytes); }
            catch (Exception e) { return new DestinationCheck(DestinationVerdict.Caution,
                "The destination could not be checked.", UiError.Text(e, "app")); }
        });
    }

    /// <summary>Runs the destination check on the calling thread.</summary>
    public static DestinationCheck Check(string path, RecoverySource source, long? requiredBytes = null)
    {
        try { return new DestinationGuard().Check(path, source, requiredBytes); }
        catch (Exception e) { return new DestinationCheck(DestinationVerdict.Caution,
            "The destination could not be checked.", UiError.Text(e, "app")); }
    }

    /// <summary>Drive enumeration and detection both stat paths — on the Dispatcher a stalled drive wedges the panel.</summary>
    public static Task<IReadOnlyList<string>> SafeDrivesAsync(RecoverySource source)
    {
        return Task.Run(() =>
        {
            try { return new DestinationGuard().SafeDriveRoots(source); }
            // A drive yanked or a credential lost mid-listing — the safe list is a best-effort bundle.
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return Array.Empty<string>(); }
        });
    }

    /// <summary>
    /// Asks for a folder, refuses one on recovery media with the reason, and offers the safe drives.
    /// Returns null when the person cancels, or chooses nothing safe to do.
    /// </summary>
    public static async Task<string?> PickFolderAsync(string title, RecoverySource source, string? initialDirectory = null)
    {
        // A missing initial folder is dropped so the dialog opens at its default.
        string? start = Directory.Exists(initialDirectory) ? initialDirectory : null;
        while (true)
        {
            var dialog = new OpenFolderDialog
            {
                Title = title,
                InitialDirectory = Directory.Exists(start) ? start : null,
            };
            if (dialog.ShowDialog() != true) return null;

            string chosen = dialog.FolderName;
            // The loop repeats until an allowed folder is chosen or the person cancels.
            var check = await CheckAsync(chosen, source);
            if (!check.IsBlocked) return chosen;

            start = await ExplainRefusalAsync(chosen, check, source);
            if (start is null) return null;
        }
    }

    /// <summary>
    /// For a destination that is reached through a save dialog rather than a folder answer:
    /// the dialog cannot refuse on our behalf, so we check what was typed and let the person fix it.
    /// </summary>
    public static async Task<string?> PickSaveFileAsync(SaveFileDialog dialog, RecoverySource source)
    {
        while (true)
        {
            if (dialog.ShowDialog() != true) return null;

            string file = dialog.FileName;
            // The folder, not the file, is checked; a bare root with no directory falls back to
            // the path itself.
            string folder = Path.GetDirectoryName(file) ?? file;
            var check = await CheckAsync(folder, source);
            if (!check.IsBlocked) return file;

            // The safe drive to start in is returned by the refusal dialog.
            string? start = await ExplainRefusalAsync(folder, check, source);
            if (start is null) return null;
            if (Directory.Exists(start)) dialog.InitialDirectory = start;
            // Keeps the typed file name so only the folder needs changing.
            dialog.FileName = Path.GetFileName(file);
        }
    }

    /// <summary>Says why a folder was refused and offers other drives. Returns a folder to start in, or null to cancel.</summary>
    private static async Task<string?> ExplainRefusalAsync(string chosen, DestinationCheck check, RecoverySource source)
    {
        // Every refusal is logged with the guard's headline and detail.
        AuditLog.Warning("safety", $"'{chosen}' refused as a destination. {check.Headline} {check.Detail}");

        var safe = await SafeDrivesAsync(source);
        string consequence = safe.Count == 0
            ? "No other drive is connected that can be used. Connect an external disk or a USB drive, then choose a folder on it."
            : Loc.F("Drives you can use instead: {0}.", string.Join(", ", safe.Select(Describe)));

        bool pick = await DialogService.ConfirmAsync(new ConfirmRequest
        {
            Title = check.Headline,
            Message = check.Detail,
            Consequence = consequence,
            PrimaryText = "Choose Another Folder",
            CancelText = "Cancel",
            Glyph = MahApps.Metro.IconPacks.PackIconMaterialKind.HarddiskRemove,
        });

        // Choosing another folder yields the first safe drive that still exists, or an empty
        // string when none does; null means cancel. The callers' Directory.Exists checks ignore an
        // empty string.
        return pick ? (safe.FirstOrDefault(Directory.Exists) ?? "") : null;
    }

    /// <summary>"E:\ (PORTABLE_SSD)" — the drive root the person types, plus its label if it has one.</summary>
    public static string Describe(string root)
    {
        // "E:\" becomes "E:" so the label joins as "E: (LABEL)".
        string path = root.TrimEnd('\\');
        try
        {
            var drive = new DriveInfo(root);
            // A drive that is not ready or has no label is named by its root alone.
            if (drive.IsReady && !string.IsNullOrWhiteSpace(drive.VolumeLabel))
                return path + " (" + drive.VolumeLabel + ")";
        }
        // A drive yanked between enumeration and DriveInfo is a drive that can simply not be named.
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException) { }
        return path;
    }
}
