namespace DataRecoveryPro.App.Controls;

/// <summary>How an element answers the mouse (see <see cref="Motion"/>).</summary>
public enum HoverMotion
{
    /// <summary>No motion.</summary>
    None,
    /// <summary>Glows, rises and shrinks when pressed.</summary>
    Lift,
    /// <summary>Glows and shrinks when pressed.</summary>
    Press,
    /// <summary>A card: a wider glow, rises and shrinks when pressed.</summary>
    Card,
    /// <summary>A list row: its background lights up.</summary>
    Row,
}
