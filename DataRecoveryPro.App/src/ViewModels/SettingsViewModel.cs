/*
 * Binds the settings page to AppSettings.Current and keeps them in step. Each setting property
 * reads straight from the shared settings object. Each setter routes its change through Save,
 * which applies the change, writes it to storage, notifies the view and logs it. Some setters also
 * push the new value into the shell, the running theme or the Recover page so it takes effect at
 * once. The constructor subscribes to integrity and language events so derived text refreshes, and
 * builds commands for folder picking, resetting, the tour and shell navigation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Windows;
using System.Windows.Input;
using DataRecoveryPro.App.Controls;
using DataRecoveryPro.App.Localization;
using DataRecoveryPro.App.Services;
using DataRecoveryPro.App.Theming;
using DataRecoveryPro.Core.Diagnostics;
using Microsoft.Win32;
using MahApps.Metro.IconPacks;

namespace DataRecoveryPro.App.ViewModels;

public sealed class SettingsViewModel : ObservableObject
{
    private readonly MainViewModel _shell;

    public SettingsViewModel(MainViewModel shell)
    {
        _shell = shell;
        // Sections is set by its property initializer before the constructor body runs, so the
        // page opens on General.
        SelectedSection = Sections[0];

        // The "Verified"/"Modified" line on About waits for the background
        // integrity check, so the line can appear after the page is already up.
        AppIntegrity.Checked += () => Raise(nameof(SignatureText));

        // The "Ask Every Time" and "Never" lines are localised, so they go
        // stale on a language switch unless re-read.
        Loc.LanguageChanged += () =>
        {
            Raise(nameof(DefaultRecoveryFolderText));
            Raise(nameof(LastUpdateCheckText));
        };

        ChooseRecoveryFolderCommand = new RelayCommand(async _ =>
        {
            // The same rule as the Save folder: a folder on the disk you are
            // recovering could overwrite the deleted files, so the picker is
            // confined to other drives.
            var picked = await SafeLocations.PickFolderAsync(
                "Default Folder For Recovered Files — On A Different Drive From The One You Recover From",
                SafeLocations.ActiveSource,
                Directory.Exists(DefaultRecoveryFolder) ? DefaultRecoveryFolder : null);
            // A null pick keeps the existing folder unchanged.
            if (picked is not null)
                DefaultRecoveryFolder = picked;
        });
        // An empty folder is the "Ask Every Time" state shown by DefaultRecoveryFolderText.
        ClearRecoveryFolderCommand = new RelayCommand(_ => DefaultRecoveryFolder = "");
        ReplayTourCommand = new RelayCommand(_ =>
        {
            // The tour points at the top toolbar, which the Settings page covers
            // entirely — close it first or the walkthrough highlights things the
            // user cannot see.
            _shell.IsSettingsOpen = false;
            _shell.Onboarding.StartTour();
        });

        ResetCommand = new RelayCommand(async _ =>
        {
            if (!await DialogService.ConfirmAsync(new ConfirmRequest
            {
                Title = "Reset All Settings?",
                Message = "Every setting on this screen goes back to its default.",
                Consequence = "Your licence, saved scans and recovered files are not affected.",
                PrimaryText = "Reset Settings",
                IsDanger = true,
                Glyph = PackIconMaterialKind.RestoreAlert
            }))
                return;

            S.ResetToDefaults();
            // Resetting may change the theme preference, and a stored value alone does not repaint
            // the window, so the theme is applied before the toggles re-read.
            ApplyTheme();
            // ResetToDefaults changes every value at once, so every binding must re-read rather
            // than just one property.
            RaiseAll();
            ToastService.Show("Settings reset to their defaults.", Tone.Success);
        });

        CheckUpdatesCommand = new RelayCommand(_ => _shell.CurrentPage = "Update");
        OpenLicenceCommand = new RelayCommand(_ => _shell.CurrentPage = "Licence");
    }

    /// <summary>
    /// Read on every access, so this always goes through whatever AppSettings.Current returns at
    /// that moment.
    /// </summary>
    private static AppSettings S => AppSettings.Current;

    /// <summary>
    /// Key is what ShowSection matches against; Title is the displayed text.
    /// </summary>
    public IReadOnlyList<SettingsSection> Sections { get; } =
    [
        new("General", "General", PackIconMaterialKind.Cog),
        new("Appearance", "Appearance", PackIconMaterialKind.PaletteOutline),
        new("Scan", "Scan & Recovery", PackIconMaterialKind.Magnify),
        new("Preview", "Preview", PackIconMaterialKind.FileOutline),
        new("Notifications", "Notifications", PackIconMaterialKind.BellOutline),
        new("Performance", "Performance", PackIconMaterialKind.Speedometer),
        new("Updates", "Updates", PackIconMaterialKind.Update),
        new("Licence", "Licence", PackIconMaterialKind.ShieldKeyOutline),
        new("Advanced", "Advanced", PackIconMaterialKind.CogOutline),
        new("About", "About", PackIconMaterialKind.InformationOutline)
    ];

    public ICommand ChooseRecoveryFolderCommand { get; }
    public ICommand ClearRecoveryFolderCommand { get; }
    public ICommand ReplayTourCommand { get; }
    public ICommand ResetCommand { get; }
    public ICommand CheckUpdatesCommand { get; }
    public ICommand OpenLicenceCommand { get; }

    private SettingsSection _selectedSection;
    public SettingsSection SelectedSection
    {
        get => _selectedSection;
        // A null from the binding is ignored, so the previously selected section stays shown.
        set { if (value is not null) Set(ref _selectedSection, value); }
    }

    /// <summary>Selects the section with the given key, or the first one.</summary>
    public void ShowSection(string key) =>
        SelectedSection = Sections.FirstOrDefault(s => s.Key == key) ?? Sections[0];

    // ---- General --------------------------------------------------------

    public string DefaultRecoveryFolder
    {
        get => S.DefaultRecoveryFolder;
        set
        {
            // A null is stored as an empty string, which keeps the Length check in
            // DefaultRecoveryFolderText from failing.
            Save(() => S.DefaultRecoveryFolder = value ?? "");
            // Save raises only DefaultRecoveryFolder, so the display text needs its own
            // notification.
            Raise(nameof(DefaultRecoveryFolderText));
        }
    }

    public string DefaultRecoveryFolderText =>
        S.DefaultRecoveryFolder.Length > 0 ? S.DefaultRecoveryFolder : Loc.T("Ask Every Time");

    public bool ConfirmOnExit
    {
        get => S.ConfirmOnExit;
        set => Save(() => S.ConfirmOnExit = value);
    }

    // ---- Appearance -----------------------------------------------------

    public bool ThemeLight
    {
        // The three theme booleans act as one radio group over a single enum. Their setters ignore
        // false, because a radio button sends false when a sibling is chosen.
        get => S.Theme == ThemePreference.Light;
        set { if (value) SetTheme(ThemePreference.Light); }
    }
    public bool ThemeDark
    {
        get => S.Theme == ThemePreference.Dark;
        set { if (value) SetTheme(ThemePreference.Dark); }
    }
    public bool ThemeSystem
    {
        get => S.Theme == ThemePreference.System;
        set { if (value) SetTheme(ThemePreference.System); }
    }

    public bool CompactSidebar
    {
        get => S.CompactSidebar;
        // The sidebar mode is refreshed in the shell right after saving, so the layout changes
        // without waiting for a restart.
        set { Save(() => S.CompactSidebar = value); _shell.RefreshSidebarMode(); }
    }

    private void SetTheme(ThemePreference theme)
    {
        Save(() => S.Theme = theme);
        ApplyTheme();
        // Here Save's caller name is SetTheme, which is not a property, so each radio property is
        // raised explicitly.
        Raise(nameof(ThemeLight));
        Raise(nameof(ThemeDark));
        Raise(nameof(ThemeSystem));
    }

    /// <summary>Applies the saved theme preference to the running window.</summary>
    public static void ApplyTheme()
    {
        // Any value other than Dark or System falls through to Light.
        var theme = AppSettings.Current.Theme switch
        {
            ThemePreference.Dark => AppTheme.Dark,
            ThemePreference.System => WindowsUsesLightTheme() ? AppTheme.Light : AppTheme.Dark,
            _ => AppTheme.Light
        };
        ThemeManager.SetTheme(theme);
    }

    private static bool WindowsUsesLightTheme()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // Only an integer 0 means dark. A missing key, a non-integer value or any non-zero
            // integer counts as light; for example, AppsUseLightTheme = 0 gives false, and
            // ApplyTheme then picks Dark.
            return key?.GetValue("AppsUseLightTheme") is not int v || v != 0;
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException)
        {
            // An unreadable registry cannot tell which way the user set Windows;
            // light is the platform default, so fall back to it instead of failing.
            return true;
        }
    }

    // ---- Scan & Recovery ------------------------------------------------

    public bool DefaultQuickScan
    {
        // Only DefaultDeepScan is stored; quick scan is its negation. Both setters act only on
        // true, following the same radio pattern as the theme.
        get => !S.DefaultDeepScan;
        set { if (value) Save(() => S.DefaultDeepScan = false); }
    }
    public bool DefaultDeepScan
    {
        get => S.DefaultDeepScan;
        set { if (value) Save(() => S.DefaultDeepScan = true); }
    }

    public bool ShowFolderTreeByDefault
    {
        get => S.ShowFolderTreeByDefault;
        set => Save(() => S.ShowFolderTreeByDefault = value);
    }

    public bool HidePoorChanceByDefault
    {
        get => S.HidePoorChanceByDefault;
        set => Save(() => S.HidePoorChanceByDefault = value);
    }

    // ---- Preview --------------------------------------------------------

    public bool AutoPreview
    {
        get => S.AutoPreview;
        set => Save(() => S.AutoPreview = value);
    }

    public bool ShowPreviewPanel
    {
        get => S.ShowPreviewPanel;
        // Also opens or closes the preview panel on the live Recover page, not only for the next
        // session.
        set { Save(() => S.ShowPreviewPanel = value); _shell.Recover.IsPreviewOpen = value; }
    }

    // ---- Notifications --------------------------------------------------

    public bool SoundOnFinish
    {
        get => S.SoundOnFinish;
        set => Save(() => S.SoundOnFinish = value);
    }

    public bool FlashTaskbarOnFinish
    {
        get => S.FlashTaskbarOnFinish;
        set => Save(() => S.FlashTaskbarOnFinish = value);
    }

    // ---- Performance ----------------------------------------------------

    public bool PreventSleepDuringWork
    {
        get => S.PreventSleepDuringWork;
        set => Save(() => S.PreventSleepDuringWork = value);
    }

    // ---- Updates --------------------------------------------------------

    public bool CheckForUpdatesAtStartup
    {
        get => S.CheckForUpdatesAtStartup;
        set => Save(() => S.CheckForUpdatesAtStartup = value);
    }

    /// <summary>
    /// A null timestamp means no check has run. Otherwise the UTC time is converted to local time
    /// and shown on a 12-hour clock with an AM/PM marker.
    /// </summary>
    public string LastUpdateCheckText => S.LastUpdateCheckUtc is { } at
        ? at.ToLocalTime().ToString("dd MMM yyyy, hh:mm tt")
        : Loc.T("Never");

    // ---- Licence & About ------------------------------------------------

    public string VersionText => AppInfo.VersionLabel;
    public string SignatureText => AppIntegrity.StatusText;
    /// <summary>
    /// When no build date is present, only the build string is shown. Otherwise the date is
    /// appended in parentheses after it.
    /// </summary>
    public string BuildText => AppInfo.BuildDate.Length == 0
        ? AppInfo.Build
        : AppInfo.Build + " (" + AppInfo.BuildDate + ")";
    public string CopyrightText => AppInfo.Copyright;
    public string WebsiteText => AppInfo.WebsiteUrl;
    public string LicenceServerText => AppInfo.LicenseServerUrl;

    public string LogsFolder => _shell.LogsFolder;
    public string SavedScansFolder => _shell.SavedScansFolder;

    // ---- Helpers --------------------------------------------------------

    private void Save(Action change, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        change();
        S.Save();
        // Any state this setting feeds must re-read it, or the change takes effect
        // only on the next launch while the toggle on screen already shows it on.
        Raise(name);
        AuditLog.Debug("settings", "Setting changed: " + name);
    }

    private void RaiseAll()
    {
        // Reflection covers every public property, commands and Sections included, so new settings
        // need no listing here.
        foreach (var p in GetType().GetProperties())
            Raise(p.Name);
        // The sidebar mode is pushed to the shell rather than bound, so raising properties alone
        // would not update it.
        _shell.RefreshSidebarMode();
    }
}
