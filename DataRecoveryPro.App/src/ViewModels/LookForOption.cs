using DataRecoveryPro.Core.Organizing;

namespace DataRecoveryPro.App.ViewModels;

/// <summary>
/// One 'Look for:' condition. The label stays English because the ticket template does: every
/// 'Found:' line under it is English, so a translated label would leave the two saying different
/// things about the same file.
/// </summary>
public sealed class LookForOption : ObservableObject
{
    private readonly Action _changed;
    private bool _isOn;
    private int _count;

    public LookForOption(DamageKind kind, string hint, bool isOn, Action changed)
    {
        // Called on every real toggle so the owner can recompute results; not called for the
        // initial state.
        _changed = changed;
        Kind = kind;
        Label = FileOrganizer.EnglishConditionName(kind);
        Hint = hint;
        // Assigned to the field directly so construction does not fire the change callback.
        _isOn = isOn;
    }

    public DamageKind Kind { get; }

    public string Label { get; }

    public string Hint { get; }

    public bool IsOn
    {
        get => _isOn;
        set
        {
            // Only an actual change calls back, so setting the same value twice triggers no
            // recompute.
            if (Set(ref _isOn, value)) _changed();
        }
    }

    public int Count
    {
        get => _count;
        set
        {
            // CountText is derived, so it must be raised whenever Count changes.
            if (Set(ref _count, value)) Raise(nameof(CountText));
        }
    }

    public string CountText => Count.ToString("N0");
}
