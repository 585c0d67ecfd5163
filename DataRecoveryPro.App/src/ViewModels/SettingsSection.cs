/*
 * Declares a settings section record holding a key, a title and a glyph.
 */
using MahApps.Metro.IconPacks;

namespace DataRecoveryPro.App.ViewModels;

public sealed record SettingsSection(string Key, string Title, PackIconMaterialKind Glyph);
