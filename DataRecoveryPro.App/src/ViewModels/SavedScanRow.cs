using System;
using System.IO;
using System.Windows.Input;
using MahApps.Metro.IconPacks;
using DataRecoveryPro.App.Controls;
using DataRecoveryPro.App.Localization;
using DataRecoveryPro.Core.Safety;
using IOPath = System.IO.Path;
using CoreScanMode = DataRecoveryPro.Core.Scanning.ScanMode;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.App.ViewModels;

/// <summary>
/// One saved scan, as a row in the list of saved scans.
/// </summary>
public sealed class SavedScanRow : ObservableObject
{
    private ScanSummary? _summary;
    private SavedScanCondition _condition;
    private bool _isRenaming;
    private string _renameText = "";

    public SavedScanRow(SavedScanEntry entry, bool isActive)
    {
        Path = entry.Path;
        Entry = entry;
        Length = entry.Length;
        _summary = entry.Summary;
        IsActive = isActive;
    }

    /// <summary>The file on disk.</summary>
    public string Path { get; }
    public SavedScanEntry Entry { get; }
    public long Length { get; }

    /// <summary>True when the scan running now is saving to this file.</summary>
    public bool IsActive { get; }

    public ScanSummary? Summary
    {
        get => _summary;
        // Almost every display property reads Summary, so a new summary refreshes them all, not
        // just this one.
        set { if (Set(ref _summary, value)) RaiseAll(); }
    }

    public SavedScanCondition Condition
    {
        get => _condition;
        // Condition decides the badge text, hint, tone and whether Open or Resume is allowed, so
        // all of them are raised again.
        set { if (Set(ref _condition, value)) RaiseAll(); }
    }

    public bool IsRenaming
    {
        get => _isRenaming;
        set { if (Set(ref _isRenaming, value)) Raise(nameof(IsNotRenaming)); }
    }

    public bool IsNotRenaming => !IsRenaming;

    /// <summary>The name being typed.</summary>
    public string RenameText
    {
        get => _renameText;
        set => Set(ref _renameText, value);
    }

    // --- display ---

    /// <summary>
    /// The name the scan was saved under, otherwise the target it read,
    /// otherwise the file name.
    /// </summary>
    public string Title => Summary?.Name is { Length: > 0 } name
        ? name
        : Summary?.TargetTitle is { Length: > 0 } target
            ? DriveDescription.TargetTitle(target)
            : IOPath.GetFileNameWithoutExtension(Path);

    public string DetailText
    {
        get
        {
            if (Summary is null)
                // No description block; the file still says how big it is.
                return Loc.F("{0} · not read yet", DestinationGuard.FormatBytes(Length));

            string kind = Summary.Mode == CoreScanMode.Quick
                ? Loc.T("Quick Scan") : Loc.T("Deep Scan");

            // The scanned target, when the title is a saved name rather
            // than the target itself.
            string device = Summary.Name is { Length: > 0 } && Summary.TargetTitle.Length > 0
                ? DriveDescription.TargetTitle(Summary.TargetTitle) + " · " : "";
            // An "unknown" file system is left out rather than shown.
            string fs = Summary.FileSystem is { Length: > 0 } and not "unknown"
                ? " · " + DriveDescription.FileSystemText(Summary.FileSystem) : "";
            // The model leads when the name does not already say it
            // ("SanDisk Ultra (removable) · Deep Scan ..." is redundant,
            // "SanDisk Ultra · (removable)" is the same device named once).
            string model = Summary.DeviceModel is { Length: > 0 } m
                && !Title.Contains(m, System.StringComparison.OrdinalIgnoreCase)
                    ? m + " · " : "";
            string size = Summary.DeviceLength > 0
                ? " · " + DestinationGuard.FormatBytes(Summary.DeviceLength) : "";

            // The last size is the saved file's own length. The device size comes before it, so a
            // scan of a 64 GB drive can show two different sizes.
            return $"{model}{device}{kind}{fs}{size} · {Loc.F("{0:N0} files", Summary.FileCount)} · " +
                   DestinationGuard.FormatBytes(Length);
        }
    }

    /// <summary>
    /// How far the scan got.
    /// </summary>
    public string ProgressText
    {
        get
        {
            if (Summary is null)
                return "";
            if (Summary.IsFinished)
                return Loc.T("Finished");
            // A null Fraction means the scan stopped before any fraction could be worked out;
            // 0.374 shows as "Stopped at 37%".
            return Summary.Fraction is double fraction
                ? Loc.F("Stopped at {0:0}%", fraction * 100)
                : Loc.T("Stopped in the file-system pass");
        }
    }

    public string SavedText
    {
        get
        {
            DateTime? saved = Summary?.SavedUtc;
            // A summary without a save time (null or the default value) falls back to the file's
            // last write time, so every row shows a date.
            if (saved is null || saved == default(DateTime))
                return Loc.F("Saved {0}", Entry.LastWriteUtc.ToLocalTime().ToString("dd MMM yyyy, hh:mm tt"));
            return Loc.F("Saved {0}", saved.Value.ToLocalTime().ToString("dd MMM yyyy, hh:mm tt"));
        }
    }

    public string VersionText
    {
        get
        {
            string? v = Summary?.AppVersion;
            return string.IsNullOrEmpty(v) ? "" : Loc.F("Saved by DRE Pro {0}", v);
        }
    }

    /// <summary>
    /// IsActive comes before Condition: a file the running scan is still writing shows In Use
    /// whatever its check found.
    /// </summary>
    public string ConditionText => IsActive
        ? Loc.T("In Use")
        : Condition switch
          {
              SavedScanCondition.Unchecked => Loc.T("Checking…"),
              SavedScanCondition.Verified => Loc.T("Checked"),
              SavedScanCondition.NoChecksum => Loc.T("Not Checked"),
              SavedScanCondition.Damaged => Loc.T("Damaged"),
              SavedScanCondition.NewerVersion => Loc.T("Newer Version"),
              SavedScanCondition.Missing => Loc.T("Missing"),
              _ => Loc.T("Unreadable"),
          };

    /// <summary>The same answer, spelled out.</summary>
    public string ConditionHint => IsActive
        ? Loc.T("The scan running now is saving its progress to this file.")
        : Condition switch
          {
              SavedScanCondition.Unchecked =>
                  Loc.T("The file is being compared with its checksum."),
              SavedScanCondition.Verified =>
                  Loc.T("The file matches the checksum saved with it."),
              SavedScanCondition.NoChecksum =>
                  Loc.T("Saved by an earlier version, before checksums were kept, " +
                        "so it cannot be checked. It opens as usual."),
              SavedScanCondition.Damaged =>
                  Loc.T("The file no longer matches its checksum: it was damaged or " +
                        "changed after it was saved. It cannot be opened; delete it and " +
                        "scan the drive again."),
              SavedScanCondition.NewerVersion =>
                  Loc.T("Saved by a newer version of DRE Pro. Update DRE Pro to open it."),
              SavedScanCondition.Missing =>
                  Loc.T("The file is no longer in the folder."),
              _ => Loc.T("The file cannot be read as a saved scan."),
          };

    public Tone ConditionTone => IsActive
        ? Tone.Info
        : Condition switch
          {
              SavedScanCondition.Verified => Tone.Success,
              SavedScanCondition.Unchecked or SavedScanCondition.NoChecksum => Tone.Neutral,
              SavedScanCondition.NewerVersion => Tone.Warning,
              _ => Tone.Danger,
          };

    /// <summary>Open only when the file has been read and accounted for.</summary>
    public bool CanOpen => !IsActive && Condition is SavedScanCondition.Verified or SavedScanCondition.NoChecksum;

    /// <summary>
    /// <see cref="CanOpen"/> and the scan is not already done: only then is
    /// there rest to find and a Resume to offer.
    /// </summary>
    public bool CanResume => CanOpen && Summary is { IsFinished: false };

    /// <summary>
    /// Resume while the scan has more to find; otherwise Open.
    /// </summary>
    public string OpenText => Summary is null || Summary.IsFinished
        ? Loc.T("Open")
        : Loc.T("Resume");

    public PackIconMaterialKind OpenGlyph => Summary is null || Summary.IsFinished
        ? PackIconMaterialKind.OpenInApp
        : PackIconMaterialKind.ProgressUpload;

    /// <summary>
    /// Any display property added later that reads Summary or Condition must be added to this list,
    /// or the row will keep showing its old value.
    /// </summary>
    private void RaiseAll()
    {
        foreach (var name in new[]
        {
            nameof(Title), nameof(DetailText), nameof(ProgressText), nameof(SavedText),
            nameof(VersionText), nameof(ConditionText), nameof(ConditionHint),
            nameof(ConditionTone), nameof(CanOpen), nameof(CanResume),
            nameof(OpenText), nameof(OpenGlyph),
        })
            Raise(name);
        // Commands bound to CanOpen or CanResume ask again whether they can run; without this
        // their buttons keep their old enabled state.
        CommandManager.InvalidateRequerySuggested();
    }
}
