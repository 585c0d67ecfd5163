using System.IO;
using System.Text.Json;
using System.Threading;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Safety;

namespace DataRecoveryPro.App.Services;

/// <summary>What the user has chosen, remembered between runs.</summary>
public sealed class AppSettings
{
    /// <summary>
    /// Example location: %LOCALAPPDATA%\DataRecoveryPro\settings.json.
    /// </summary>
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DataRecoveryPro",
        "settings.json");

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>Set when a save was asked for while writes to the app-data folder were held.</summary>
    private static int _savePending;

    /// <summary>
    /// Loaded once per process; every caller shares this instance.
    /// </summary>
    public static AppSettings Current { get; } = Load();

    public static event Action? Changed;

    /// <summary>
    /// A save asked for while writes were held runs once, when the hold is released.
    /// </summary>
    static AppSettings()
    {
        AppDataWriteHold.Released += () =>
        {
            // Exchange clears the flag and reads it in one step, so several held saves lead to a
            // single write.
            if (Interlocked.Exchange(ref _savePending, 0) == 1)
                Current.Save();
        };
    }

    public string DefaultRecoveryFolder { get; set; } = "";
    public bool ConfirmOnExit { get; set; } = true;
    public ThemePreference Theme { get; set; } = ThemePreference.Dark;
    public bool ShowTourEveryLaunch { get; set; } = true;
    public bool WelcomeCompleted { get; set; }
    public bool TourCompleted { get; set; }

    public bool CoachTourSeen { get; set; }

    public bool ResultsHintSeen { get; set; }

    /// <summary>Whether the side bar is in its small form.</summary>
    public bool CompactSidebar { get; set; }

    public double ResultsTreeWidth { get; set; }

    public bool DefaultDeepScan { get; set; }

    public bool HidePoorChanceByDefault { get; set; }

    public int ImageSegmentMb { get; set; }

    public int ImageSegmentNaming { get; set; }

    public bool CheckForUpdatesAtStartup { get; set; } = true;

    /// <summary>When updates were last looked for.</summary>
    public DateTime? LastUpdateCheckUtc { get; set; }

    /// <summary>The update version the user chose to skip.</summary>
    public string? SkippedUpdateVersion { get; set; }

    /// <summary>No update reminder is shown before this time.</summary>
    public DateTime? UpdateRemindAfterUtc { get; set; }

    /// <summary>The language to show — empty to follow the system.</summary>
    public string Language { get; set; } = "";

    public string InstallerLanguageStamp { get; set; } = "";
    public bool ShowFolderTreeByDefault { get; set; } = true;

    /// <summary>How a scan's Result screen opens — <b>Tiles</b>, <b>Content</b> or <b>Details</b>.</summary>
    public string ResultsViewMode { get; set; } = "Tiles";

    public bool AutoPreview { get; set; } = true;

    public bool FileSystemCommonTypesOnly { get; set; } = true;

    public bool SkipBadSectors { get; set; } = true;

    public bool MapBadSectorsInReverse { get; set; } = true;

    public bool RepairMedia { get; set; } = true;

    /// <summary>Whether a preview panel is shown beside the results.</summary>
    public bool ShowPreviewPanel { get; set; } = true;

    /// <summary>Whether a sound plays when work finishes.</summary>
    public bool SoundOnFinish { get; set; } = true;

    /// <summary>Whether the taskbar button flashes when work finishes.</summary>
    public bool FlashTaskbarOnFinish { get; set; } = true;

    /// <summary>Whether the computer is kept from going to sleep while work is under way.</summary>
    public bool PreventSleepDuringWork { get; set; } = true;

    /// <summary>The format the cloned image is written in.</summary>
    public string ImageFormat { get; set; } = "Raw";

    /// <summary>What a raw image is called.</summary>
    public string ImageRawExtension { get; set; } = "img";

    /// <summary>The image's compression — <b>Fast</b> or <b>High</b>.</summary>
    public string ImageCompression { get; set; } = "Fast";

    /// <summary>The examiner name written into the image. Empty by default.</summary>
    public string ImageExaminer { get; set; } = "";

    /// <summary>Writes the settings to disk, or marks them to be written once writes to the app-data folder are released.</summary>
    public void Save()
    {
        if (AppDataWriteHold.IsHeld)
        {
            Interlocked.Exchange(ref _savePending, 1);
            // Changed still fires so screens follow the new values even before they reach disk.
            Changed?.Invoke();
            return;
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // The process id in the temporary name keeps two open copies from writing the same
            // temporary file.
            var temp = FilePath + $".{Environment.ProcessId}.tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(this, Json));

            // Up to five moves, 40 ms apart; a fifth IOException falls to the outer catch and the
            // temporary file is left behind.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    // Writing to a temporary file and then moving it over means a crash mid-write
                    // does not leave a half-written settings file.
                    File.Move(temp, FilePath, overwrite: true);
                    break;
                }
                catch (IOException) when (attempt < 4)
                {
                    Thread.Sleep(40);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AuditLog.Warning("settings", "Settings could not be saved: " + ex.Message);
        }

        Changed?.Invoke();
    }

    /// <summary>Puts every setting back to its default, keeping whether the welcome and the tour have been seen.</summary>
    public void ResetToDefaults()
    {
        // The fresh instance carries the two completion flags, so copying every property back
        // leaves them unchanged.
        var defaults = new AppSettings { WelcomeCompleted = WelcomeCompleted, TourCompleted = TourCompleted };
        foreach (var property in typeof(AppSettings).GetProperties().Where(p => p.CanWrite))
            property.SetValue(this, property.GetValue(defaults));
        Save();
    }

    private static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            AuditLog.Warning("settings", "Settings could not be read, defaults used: " + ex.Message);
        }

        return new AppSettings();
    }
}
