using System.Windows;
using System.Windows.Threading;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Licensing;

namespace DataRecoveryPro.App.Services;

/// <summary>
/// The app's face of the trial. The rules live in <see cref="FeatureGate"/>; this class only turns the gate into the
/// words and the screens that show it.
/// </summary>
public static class DemoMode
{
    /// <summary>The gate the running program is open with.</summary>
    public static FeatureGate Gate => FeatureGate.ForThisMachine;

    /// <summary>Whether the trial is what is running right now.</summary>
    public static bool IsDemo => Gate.IsDemo;

    /// <summary>Whether a facility is allowed by the licence or the trial.</summary>
    public static bool Allows(ProductFeature feature) => Gate.Allows(feature);

    /// <summary>True shows the informational surfaces of the trial on every screen, not just Home.</summary>
    public static bool ShowsEveryPage { get; set; }

    /// <summary>Raised after the licence changes, on the window's thread, so every screen can redraw the facilities it was
    /// built with.</summary>
    public static event Action? Changed;

    /// <summary>The way to open the activation window from outside it.</summary>
    public static Action? OpenActivation { get; set; }

    /// <summary>
    /// Asks whether a facility may be used, and explains the trial when it may not.
    /// </summary>
    public static async Task<bool> EnsureAsync(ProductFeature feature)
    {
        // Allowed features return at once with no dialog.
        if (Gate.Allows(feature))
            return true;

        AuditLog.Info("licence", $"{feature} is not part of this licence; nothing was done.");
        await ShowLockedAsync(feature);
        return false;
    }

    /// <summary>Explains why a facility is not there, and what turns it on.</summary>
    public static async Task ShowLockedAsync(ProductFeature feature)
    {
        LockedText text = Gate.Locked(feature);

        // The same two buttons mean different things during evaluation and after it, so each case
        // checks InEvaluation.
        switch (await DialogService.ChooseAsync(new ConfirmRequest
        {
            Title = text.Title,
            Message = text.Message,
            Consequence = text.Advice,
            PrimaryText = text.InEvaluation ? "Activate" : "Upgrade",
            SecondaryText = text.InEvaluation ? "Buy Now" : "Check Now",
            CancelText = "Not Now",
            Glyph = MahApps.Metro.IconPacks.PackIconMaterialKind.KeyOutline,
        }))
        {
            case DialogChoice.Primary when text.InEvaluation: OpenActivation?.Invoke(); break;
            case DialogChoice.Primary: Upgrade(); break;
            case DialogChoice.Secondary when text.InEvaluation: BuyNow(); break;
            case DialogChoice.Secondary: await CheckNowAsync(feature); break;
        }
    }

    /// <summary>Opens the purchase page.</summary>
    public static void BuyNow() => ViewModels.LicenceViewModel.Open(AppInfo.BuyUrl);

    /// <summary>Opens the licensee portal's licences page, or the purchase page when there is no portal.</summary>
    public static void Upgrade() => ViewModels.LicenceViewModel.Open(AppInfo.PortalUrl.Length > 0 ? AppInfo.PortalUrl.TrimEnd('/') + "/licenses" : AppInfo.BuyUrl);

    /// <summary>Validates the licence again and says whether it now includes the facility.</summary>
    public static async Task CheckNowAsync(ProductFeature feature)
    {
        await LicenseManager.Instance.ValidateAsync();

        if (Gate.Allows(feature))
            ToastService.Show(Localization.Loc.T("Your licence now includes it."), Controls.Tone.Success);
        else
            ToastService.Show(Localization.Loc.T("Your licence still does not include it. An upgrade shows here once it is paid."), Controls.Tone.Warning);
    }

    /// <summary>
    /// The licence event can arrive on any thread; screens are told on the window's thread.
    /// </summary>
    static DemoMode()
    {
        LicenseManager.Instance.LicenseChanged += _ =>
        {
            Dispatcher? dispatcher = Application.Current?.Dispatcher;
            // With no application dispatcher the event is raised on the calling thread.
            if (dispatcher is not null && !dispatcher.CheckAccess())
                dispatcher.BeginInvoke(RaiseChanged);
            else
                RaiseChanged();
        };
    }

    private static void RaiseChanged()
    {
        // One failing handler is logged rather than thrown back into the licence manager.
        try { Changed?.Invoke(); }
        catch (Exception ex) { AuditLog.Warning("licence", "A screen could not follow the licence change: " + ex.Message); }
    }
}
