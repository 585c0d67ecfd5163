namespace DataRecoveryPro.App.Controls;

/// <summary>The colour a status, badge or message is shown in, by what it means.</summary>
public enum Tone
{
    Neutral,
    Info,
    Primary,
    Success,
    /// <summary>Worth a look, milder than a warning.</summary>
    Caution,
    Warning,
    Danger,
}
