namespace DataRecoveryPro.App.ViewModels;

/// <summary>One choice in a RAID layout list: the value and the text shown for it.</summary>
public sealed record RaidOption<T>(T Value, string Text)
{
    public override string ToString() => Text;
}
