using DataRecoveryPro.Core.Organizing;

namespace DataRecoveryPro.App.ViewModels;

/// <summary>
/// One row in the 'Also show' list. A file can satisfy several at once, so these rows overlap:
/// counting them does not count files twice, which is why 'working copies' and 'password-protected
/// work' can both show for the same Word document.
/// </summary>
public sealed class OrganizerFilter : ObservableObject
{
    /// <summary>
    /// Set from outside; the row only formats it.
    /// </summary>
    private int _count;

    public OrganizerFilter(string label, Func<DamageKind, bool> includes)
    {
        Label = label;
        Includes = includes;
    }

    public string Label { get; }

    public Func<DamageKind, bool> Includes { get; }

    public int Count
    {
        get => _count;
        set
        {
            // CountText is derived, so it must be raised whenever Count changes.
            if (Set(ref _count, value)) Raise(nameof(CountText));
        }
    }

    /// <summary>
    /// Thousands separators follow the current culture, e.g. 12345 may show as "12,345".
    /// </summary>
    public string CountText => Count.ToString("N0");
}
