using System.Windows.Input;
using MahApps.Metro.IconPacks;

namespace DataRecoveryPro.App.Services;

/// <summary>The words and colour of a warning and its buttons, as a view model the window shows with <c>Message</c>,
/// <c>PrimaryText</c>, <c>IsDanger</c> and the rest — what tells it how to be answered.</summary>
public sealed class ConfirmRequest : ObservableObject
{
    public required string Title { get; init; }
    public required string Message { get; init; }
    /// <summary>
    /// An empty text hides the button or section it names; this also holds for Cancel, Consequence
    /// and Document.
    /// </summary>
    public bool HasSecondary => SecondaryText.Length > 0;
    public bool HasTertiary => TertiaryText.Length > 0;
    public bool IsDanger { get; init; }
    public bool IsDocument => Document.Length > 0;
    public bool HasConsequence => Consequence.Length > 0;
    public bool HasCancel => CancelText.Length > 0;

    public string Consequence { get; init; } = "";
    public string PrimaryText { get; init; } = "Continue";
    public string CancelText { get; init; } = "Cancel";
    public string SecondaryText { get; init; } = "";
    public string TertiaryText { get; init; } = "";
    public PackIconMaterialKind Glyph { get; init; } = PackIconMaterialKind.AlertCircleOutline;
    public Controls.Tone Tone => IsDanger ? Controls.Tone.Danger : Controls.Tone.Primary;
    public string Document { get; init; } = "";

    /// <summary>Completes with the button the user pressed.</summary>
    internal TaskCompletionSource<DialogChoice> Completion { get; } = new();

    /// <summary>
    /// Each read of a command property builds a new command, all resolving the same Completion.
    /// </summary>
    public ICommand PrimaryCommand    => new RelayCommand(_ => Completion.TrySetResult(DialogChoice.Primary));
    public ICommand SecondaryCommand  => new RelayCommand(_ => Completion.TrySetResult(DialogChoice.Secondary));
    public ICommand TertiaryCommand   => new RelayCommand(_ => Completion.TrySetResult(DialogChoice.Tertiary));
    public ICommand CancelCommand     => new RelayCommand(_ => Completion.TrySetResult(DialogChoice.Cancel));
}
