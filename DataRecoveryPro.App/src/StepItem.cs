namespace DataRecoveryPro.App;

/// <summary>One step's label in the recovery flow's stepper.</summary>
public sealed class StepItem(string title)
{
    public string Title { get; } = title;

    public override string ToString() => Title;

    /// <summary>The stepper's steps, in order, under the labels given.</summary>
    public static IReadOnlyList<StepItem> Create(params string[] titles) =>
        titles.Select(t => new StepItem(Localization.Loc.T(t))).ToArray();
}
