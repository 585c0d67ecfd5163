/*
 * Holds the live progress state of one running job as bindable properties. Update copies another
 * instance's title, detail, fraction and indeterminate flag into this one, so an existing row
 * refreshes in place rather than being replaced. The Fraction and IsIndeterminate setters also
 * notify for the derived PercentText.
 */
using DataRecoveryPro.App.Localization;

namespace DataRecoveryPro.App;

/// <summary>
/// A scan / recovery / imaging job that is running right now.
/// Click the row to jump back to it.
/// </summary>
public sealed class RunningJob(string key, string title, string detail, double fraction,
                               bool indeterminate, string glyph, string page) : ObservableObject
{
    private string _title = title;
    private string _detail = detail;
    private double _fraction = fraction;
    private bool _indeterminate = indeterminate;

    public string Key { get; } = key;
    public string Glyph { get; } = glyph;
    public string Page { get; } = page;

    public string Title
    {
        get => _title;
        private set => Set(ref _title, value);
    }

    public string Detail
    {
        get => _detail;
        private set => Set(ref _detail, value);
    }

    public double Fraction
    {
        get => _fraction;
        private set
        {
            if (Set(ref _fraction, value))
                Raise(nameof(PercentText));
        }
    }

    public bool IsIndeterminate
    {
        get => _indeterminate;
        private set
        {
            if (Set(ref _indeterminate, value))
                Raise(nameof(PercentText));
        }
    }

    /// <summary>
    /// Fraction is clamped to 0..1 before scaling and then rounded, so 0.456 shows "46%" and 1.3
    /// shows "100%".
    /// </summary>
    public string PercentText => IsIndeterminate ? "…" : $"{Math.Clamp(Fraction, 0, 1) * 100:0}%";

    public string ToolTipText => Loc.F("{0} — {1}. Click to open.", Loc.T(Title), Detail);

    public void Update(RunningJob from)
    {
        Title = from.Title;
        Detail = from.Detail;
        Fraction = from.Fraction;
        IsIndeterminate = from.IsIndeterminate;
        // ToolTipText depends on Title and Detail, but their setters do not raise it, so Update
        // raises it once after copying.
        Raise(nameof(ToolTipText));
    }
}
