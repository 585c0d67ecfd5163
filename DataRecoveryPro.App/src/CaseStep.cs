namespace DataRecoveryPro.App;

/// <summary>One disc on the wizard's rail — which step it is, and where it stands. The rail is built
/// once and then told how far along it has got, rather than being rebuilt per render.</summary>
public sealed class CaseStep(int number, string title) : ObservableObject
{
    /// <summary>
    /// Step 1 starts as current so the rail has a lit disc before the first MoveTo call.
    /// </summary>
    private bool _isCurrent = number == 1;
    private bool _isDone;

    public int Number { get; } = number;
    public string Title { get; } = title;

    public bool IsCurrent { get => _isCurrent; private set { if (Set(ref _isCurrent, value)) RaiseColours(); } }

    public bool IsDone { get => _isDone; private set { if (Set(ref _isDone, value)) RaiseColours(); } }

    /// <summary>Steps before <paramref name="currentStep"/> are done, the one at it is current, and
    /// the rest are still to come.</summary>
    public void MoveTo(int currentStep)
    {
        // Done and current are worked out from the number alone, so moving backwards un-does later
        // steps as well.
        IsDone = Number < currentStep;
        IsCurrent = Number == currentStep;
    }

    /// <summary>
    /// Done and current steps share the primary disc colour; only the title colour tells them
    /// apart.
    /// </summary>
    public string DiscBrushKey => IsCurrent || IsDone ? SectorCell.Current : SectorCell.Pending;

    public string NumberBrushKey => IsCurrent || IsDone ? "OnPrimaryBrush" : "TextTertiaryBrush";

    public string TitleBrushKey => IsCurrent ? "TextBrush" : IsDone ? "TextSecondaryBrush" : "TextTertiaryBrush";

    /// <summary>Everything that recolours when the step moves goes together — a binding that misses
    /// one of these leaves a stale disc standing in the rail.</summary>
    private void RaiseColours()
    {
        Raise(nameof(DiscBrushKey));
        Raise(nameof(NumberBrushKey));
        Raise(nameof(TitleBrushKey));
    }
}
