/*
 * Presents one inspected file in the damaged-file organizer. The constructor ticks the row based
 * on the file's damage. Text and tone properties are derived on each read from the FileInspection
 * and the recovery chance worked out from its status. A RepairAttempt is attached later through
 * SetRepair, which then notifies every property that depends on it. OrganizerDrive pairs a drive
 * root with its display text.
 */
using System.Linq;
using DataRecoveryPro.App.Controls;
using DataRecoveryPro.App.Localization;
using DataRecoveryPro.Core.Organizing;
using DataRecoveryPro.Core.Safety;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.App.ViewModels;

/// <summary>One damaged file Ś its condition, finding, and content guess loaded.</summary>
public sealed class OrganizerRow : ObservableObject
{
    private bool _isTicked;
    /// <summary>
    /// Stays null until SetRepair is called, so every stage and repair property falls back to
    /// Detected or an empty string.
    /// </summary>
    private RepairAttempt? _repair;

    public OrganizerRow(FileInspection file)
    {
        File = file;
        // Files whose condition is anything but healthy start ticked, so a fresh scan selects every
        // damaged file and leaves sound ones out.
        _isTicked = file.Damage != DamageKind.None;
    }

    public FileInspection File { get; }

    public bool IsTicked { get => _isTicked; set => Set(ref _isTicked, value); }

    public string Name => File.Name;
    /// <summary>
    /// GetDirectoryName gives null for a root path, which is shown here as an empty folder.
    /// </summary>
    public string FolderText => System.IO.Path.GetDirectoryName(File.Path) ?? "";
    public string SizeText => DestinationGuard.FormatBytes(File.Size);
    public string SizeToolTip => Loc.F("{0:N0} bytes", File.Size);
    public string StatusText => DamageFileOrganizerViewModel.ConditionName(File.Damage);
    public string ReasonText => File.Reason;
    /// <summary>
    /// A file with no content guess shows a dash.
    /// </summary>
    public string ContentText => File.Content?.Description ?? "—";

    /// <summary>
    /// The dot is added here, so a suggested "jpg" shows as ".jpg". With no suggestion the text is
    /// empty, and HasSuggestion is false.
    /// </summary>
    public string SuggestedText =>
        File.SuggestedExtension is { } ext ? "." + ext : "";

    public bool HasSuggestion => File.SuggestedExtension is not null;

    /// <summary>
    /// Damage kinds not listed here fall through to Neutral.
    /// </summary>
    public Tone StatusTone => File.Damage switch
    {
        DamageKind.None => Tone.Success,
        DamageKind.StartDamaged or DamageKind.PartlyDamaged => Tone.Danger,
        DamageKind.EndMissing => Tone.Warning,
        DamageKind.WrongExtension => Tone.Caution,
        DamageKind.Unreadable => Tone.Info,
        _ => Tone.Neutral,
    };

    public RecoveryConfidence Chance => FileRepairStage.ChanceOf(File.Status);

    /// <summary>
    /// Partial is labelled "Poor". These labels are plain strings and do not go through Loc, unlike
    /// SizeToolTip.
    /// </summary>
    public string ChanceText => Chance switch
    {
        RecoveryConfidence.Excellent => "Excellent",
        RecoveryConfidence.Good => "Good",
        RecoveryConfidence.Partial => "Poor",
        RecoveryConfidence.None => "None",
        _ => "Unknown",
    };

    /// <summary>
    /// A sort key: values not listed get rank 3, so they sort after Partial (2) and before None
    /// (4). Files with no chance of recovery come last.
    /// </summary>
    public int ChanceRank => Chance switch
    {
        RecoveryConfidence.Excellent => 0,
        RecoveryConfidence.Good => 1,
        RecoveryConfidence.Partial => 2,
        RecoveryConfidence.None => 4,
        _ => 3,
    };

    public Tone ChanceTone => Chance switch
    {
        RecoveryConfidence.Excellent or RecoveryConfidence.Good => Tone.Success,
        RecoveryConfidence.Partial => Tone.Warning,
        RecoveryConfidence.None => Tone.Danger,
        _ => Tone.Neutral,
    };

    /// <summary>How far this file has been carried Ś in the output folder, not on the disk.</summary>
    public OrganizerStage Stage => _repair?.Stage ?? OrganizerStage.Detected;

    public string StageText => Stage switch
    {
        OrganizerStage.Renamed => "Renamed Copy",
        OrganizerStage.Repaired => "Repaired Copy",
        OrganizerStage.Validated => "Validated Copy",
        OrganizerStage.NotRepairable => "Not Repairable",
        _ => "Detected",
    };

    public Tone StageTone => Stage switch
    {
        OrganizerStage.Validated => Tone.Success,
        OrganizerStage.Renamed or OrganizerStage.Repaired => Tone.Warning,
        OrganizerStage.NotRepairable => Tone.Danger,
        _ => Tone.Neutral,
    };

    public string RepairNote => _repair?.Note ?? "";
    public bool HasRepairNote => RepairNote.Length > 0;

    /// <summary>The copy in the output folder the user can open with the program that
    /// normally handles this kind of file Ś empty before anything has been repaired.</summary>
    public string RepairedPath => _repair?.Copies.FirstOrDefault() ?? "";
    public bool HasRepairedCopy => RepairedPath.Length > 0;

    /// <summary>
    /// Replaces any earlier attempt. Only the properties read from _repair are raised; Chance and
    /// the status tones depend only on File. A new property derived from _repair must be added
    /// here, or bound views keep showing its old value.
    /// </summary>
    internal void SetRepair(RepairAttempt attempt)
    {
        _repair = attempt;
        Raise(nameof(Stage));
        Raise(nameof(StageText));
        Raise(nameof(StageTone));
        Raise(nameof(RepairNote));
        Raise(nameof(HasRepairNote));
        Raise(nameof(RepairedPath));
        Raise(nameof(HasRepairedCopy));
    }
}

/// <summary>
/// Root is the value and Text is the label shown for that drive.
/// </summary>
public sealed record OrganizerDrive(string Root, string Text);
