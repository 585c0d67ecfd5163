using System.Windows.Input;

namespace DataRecoveryPro.App;

/// <summary>One quick-access tile: a shortcut, what it does, its glyph, and its command.</summary>
public sealed record QuickAccessItem(
    string Title, string Detail, MahApps.Metro.IconPacks.PackIconMaterialKind Glyph,
    ICommand Command, string Action = "Scan")
{
    /// <summary>
    /// Returning the title gives the tile readable text wherever it is shown as a string.
    /// </summary>
    public override string ToString() => Title;
}
