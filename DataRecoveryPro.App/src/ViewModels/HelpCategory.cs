/*
 * Immutable help category: key, title, icon glyph and summary text.
 */
using MahApps.Metro.IconPacks;

namespace DataRecoveryPro.App.ViewModels;

public sealed record HelpCategory(string Key, string Title, PackIconMaterialKind Glyph, string Summary);
