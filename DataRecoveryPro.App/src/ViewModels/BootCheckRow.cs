/*
 * Holds one immutable boot-check row: its text, tone and icon glyph.
 */
using DataRecoveryPro.App.Controls;
using MahApps.Metro.IconPacks;

namespace DataRecoveryPro.App.ViewModels;

public sealed record BootCheckRow(string Text, Tone Tone, PackIconMaterialKind Glyph);
