using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DataRecoveryPro.Core.Diagnostics;

namespace DataRecoveryPro.App;

/// <summary>
/// The screenshot run (<c>--screenshots FOLDER</c>): opens every screen in turn, saves a picture of
/// the window for each, writes the strings that had no translation when a language was asked for
/// (<c>--lang</c>), and closes the application.
/// </summary>
internal static class ScreenshotTour
{
    /// <summary>A disk image to add to the drive list first (<c>--tour-image</c>), so the recovery
    /// screens show a source.</summary>
    public static string? TourImage { get; set; }

    /// <summary>The screens photographed, in sidebar order.</summary>
    private static readonly string[] Pages =
    [
        "Home", "Recover", "DeepRecovery", "ScanDrives", "LostPartitions", "Raid", "Cctv", "ImageRecovery",
        "IosBackup", "Organizer", "Sessions", "Advanced", "Tools", "Health", "Diagnose", "Partitions",
        "Image", "Clone", "Sectors", "FolderTree", "Hash", "WriteTest", "WriteBlock", "DeviceFeedback",
        "Export", "Licence", "Update", "Help", "Logs", "Settings",
    ];

    public static async void RunAsync(MainWindow window, MainViewModel shell, string folder)
    {
        try
        {
            Directory.CreateDirectory(folder);
            if (TourImage is { } image && File.Exists(image)) shell.Recover.AddImageFile(image);

            for (var i = 0; i < Pages.Length; i++)
            {
                shell.CurrentPage = Pages[i];
                await Settle(window);
                Save(window, Path.Combine(folder, $"{i + 1:00}-{Pages[i]}.png"));
            }
            shell.IsSettingsOpen = false;

            if (Localization.Loc.Untranslated is { } missing)
                await File.WriteAllLinesAsync(Path.Combine(folder, "untranslated.txt"),
                    missing.Keys.OrderBy(k => k, StringComparer.Ordinal));
            AuditLog.Info("app", $"Screenshots saved to {folder}.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            AuditLog.Error("app", "The screenshot run stopped: " + ex.Message);
        }
        window.CloseWithoutAsking();
    }

    /// <summary>Waits until the page has been laid out and drawn, and its loaders had a moment.</summary>
    private static async Task Settle(Window window)
    {
        await window.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        await Task.Delay(700);
        await window.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
    }

    private static void Save(Window window, string path)
    {
        if (window.Content is not FrameworkElement root || root.ActualWidth < 1 || root.ActualHeight < 1) return;
        var dpi = VisualTreeHelper.GetDpi(root);
        var bitmap = new RenderTargetBitmap(
            (int)Math.Ceiling(root.ActualWidth * dpi.DpiScaleX), (int)Math.Ceiling(root.ActualHeight * dpi.DpiScaleY),
            dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        bitmap.Render(root);
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(bitmap));
        using var file = File.Create(path);
        png.Save(file);
    }
}
