/*
 * View-model rows for the feedback screen. FeedbackSourceRow is a tickable entry for one disk or
 * one image file. FeedbackChoice pairs a value with the label a list shows. FeedbackHistoryRow
 * wraps a sent report and turns its raw status string into a localized label and a tone name.
 */
using System.Linq;
using DataRecoveryPro.Core.DeviceFeedback;

namespace DataRecoveryPro.App.ViewModels;

public sealed class FeedbackSourceRow : ObservableObject
{
    private bool _isChecked;

    public required string Title { get; init; }
    public required string Detail { get; init; }

    /// <summary>The disk this row reports on (-1 when it has none).</summary>
    public int DiskNumber { get; init; } = -1;

    /// <summary>The image file this row reports on (empty for a real disk).</summary>
    public string ImagePath { get; init; } = "";

    /// <summary>
    /// A row counts as an image only when ImagePath is non-empty; the default "" marks a real disk.
    /// </summary>
    public bool IsImage => ImagePath.Length > 0;

    public bool IsChecked { get => _isChecked; set => Set(ref _isChecked, value); }
}

public sealed record FeedbackChoice<T>(T Value, string Text)
{
    /// <summary>
    /// Returning Text makes a list that shows the record without a template display the label
    /// instead of the record's generated text.
    /// </summary>
    public override string ToString() => Text;
}

/// <summary>One report's row in the history list.</summary>
public sealed class FeedbackHistoryRow
{
    private readonly FeedbackHistoryItem _item;

    public FeedbackHistoryRow(FeedbackHistoryItem item) => _item = item;

    public string Ref => _item.Ref;

    /// <summary>
    /// Blank parts are dropped before joining, so a device with no file system shows just the
    /// device name, with no trailing separator.
    /// </summary>
    public string What => string.Join(" · ", new[] { _item.Device, _item.FileSystem }.Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>
    /// The stored time is converted to local time first, then shown as day, short month name and
    /// four-digit year.
    /// </summary>
    public string When => _item.SentAt.ToLocalTime().ToString("d MMM yyyy");

    /// <summary>
    /// Status keys are matched exactly, so any other value, including an empty one, shows as
    /// Pending. Tone uses the same fallback and gives Warning.
    /// </summary>
    public string Status => _item.Status switch
    {
        "investigating" => DataRecoveryPro.App.Localization.Loc.T("Under Investigation"),
        "supported" => DataRecoveryPro.App.Localization.Loc.T("Supported"),
        "rejected" => DataRecoveryPro.App.Localization.Loc.T("Rejected"),
        _ => DataRecoveryPro.App.Localization.Loc.T("Pending"),
    };

    public string Tone => _item.Status switch
    {
        "supported" => "Success",
        "rejected" => "Danger",
        "investigating" => "Info",
        _ => "Warning",
    };

    public string Note => _item.Note;
    public bool HasNote => _item.Note.Length > 0;
}
