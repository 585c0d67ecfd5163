namespace DataRecoveryPro.App.Controls;

/// <summary>The resource keys of the brushes each <see cref="Tone"/> is drawn in.</summary>
public static class ToneBrushes
{
    /// <summary>The key of the brush for text and glyphs in the tone.</summary>
    public static string Foreground(Tone tone) => tone switch
    {
        Tone.Info => "InfoBrush",
        Tone.Primary => "PrimaryBrush",
        Tone.Success => "SuccessBrush",
        Tone.Caution or Tone.Warning => "WarningBrush",
        Tone.Danger => "DangerBrush",
        _ => "TextSecondaryBrush",
    };
}
