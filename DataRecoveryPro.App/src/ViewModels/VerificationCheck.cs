/*
 * Holds one named check in the verification result and maps its tone to an icon: a tick for
 * success, a cross for danger, and an empty circle otherwise.
 */
using System.Windows;
using DataRecoveryPro.App.Controls;
using DataRecoveryPro.App.Localization;
using DataRecoveryPro.App.Services;
using MahApps.Metro.IconPacks;

namespace DataRecoveryPro.App.ViewModels;

/// <summary>One line of the verification result.</summary>
public sealed class VerificationCheck : ObservableObject
{
    public VerificationCheck(string title) { Title = title; }

    public string Title { get; }

    private Tone _tone;
    public Tone Tone
    {
        get => _tone;
        // Glyph is derived from Tone, so a change of tone also raises Glyph.
        set { if (Set(ref _tone, value)) Raise(nameof(Glyph)); }
    }

    public PackIconMaterialKind Glyph => Tone switch
    {
        Tone.Success => PackIconMaterialKind.CheckCircle,
        Tone.Danger => PackIconMaterialKind.CloseCircle,
        _ => PackIconMaterialKind.CircleOutline
    };
}
