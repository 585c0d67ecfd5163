namespace DataRecoveryPro.App;

/// <summary>A volume offered as a recovery destination: another drive with room to hold the recovered files.</summary>
public sealed record DestinationSuggestion(
    string Root, string Title, string FreeText, long FreeBytes)
{
    /// <summary>"E:" for "E:\" — how the text box spells it.</summary>
    public string Letter => Root.TrimEnd('\\');
}
