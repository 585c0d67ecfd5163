using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using DataRecoveryPro.App.Services;
using DataRecoveryPro.App.Theming;
using DataRecoveryPro.App.ViewModels;
using DataRecoveryPro.App.Views;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Encryption;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Localization;
using DataRecoveryPro.Core.Reporting;
using DataRecoveryPro.Core.Safety;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.App;

/// <summary>
/// The WPF application. Owns startup wiring: theme, single-instance check,
/// and the elevation prompt — recovery needs raw disk access, so the app
/// offers to restart itself as administrator before showing the main window.
/// </summary>
public partial class App : Application
{
    /// <summary>A recovery file or disk image named on the command line, if any. It opens his session the moment it starts.</summary>
    public static string? StartupFile { get; private set; }

    /// <summary>Which ledger to open first — recover, search, map, licences, audit, settings, help. Only used while making pictures.</summary>
    public static string? StartupPage { get; private set; }

    /// <summary>Where to write a numbered picture of each ledger, when one is asked for. Only used while making pictures.</summary>
    public static string? ScreenshotFolder { get; private set; }

    /// <summary>
    /// The window size a screenshot run asked for, from <c>--size 1280x800</c>, or
    /// <c>null</c> to leave the window as it is.
    /// </summary>
    public static Size? StartupSize { get; private set; }

    /// <summary>
    /// Which language the interface opens in this time.
    ///
    /// The order is the one that matters:
    ///
    /// 1. What he decided. From the installer's first screen, from this app's own menu,
    ///    or by writing the setting himself. The language he can read always beats the
    ///    language a computer says he should be able to.
    /// 2. What the installer decided for him — but only once. After that the ledger
    ///    belongs to him; reinstalling does not take it back.
    /// 3. The language Windows is set to, for the languages we have.
    /// 4. English.
    /// </summary>
    static string ResolveLanguage()
    {
        var settings = AppSettings.Current;
        var (drpChosen, whenChosen) = ReadSetupLanguage();

        // Resolve chooses between the saved setting, the installer's pair and the Windows UI
        // culture, and only considers codes the app has translations for.
        var choice = LanguageChoice.Resolve(
            settings.Language,
            settings.InstallerLanguageStamp,
            drpChosen,
            whenChosen,
            CultureInfo.InstalledUICulture.Name,
            Localization.Loc.Languages.Select(l => l.Code).ToList());

        // The resolved choice is written back only when Resolve says so. An empty stamp is stored
        // in place of null.
        if (choice.Save)
        {
            settings.Language = choice.Code;
            settings.InstallerLanguageStamp = choice.InstallerStamp ?? "";
            settings.Save();
        }

        return choice.Code;
    }

    /// <summary>
    /// Whatever the installer wrote for us the last time it ran, if it wrote anything.
    ///
    /// Two values, because they mean two different things: what he chose, and when he
    /// chose it. A reinstall writes the first and not the second, which is how a
    /// reinstall stops overruling a choice he made afterwards.
    /// </summary>
    static (string? Language, string? ChosenAt) ReadSetupLanguage()
    {
        try
        {
            using var machine = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
            // The 64-bit view is read explicitly, so the key is found even if the registry would
            // otherwise be redirected.
            using var key = machine.OpenSubKey(@"SOFTWARE\CaldeLin");
            // A missing key, or a value that is not a string, comes back as null rather than
            // throwing.
            return (key?.GetValue("Language") as string, key?.GetValue("LanguageChosenAt") as string);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException or IOException)
        {
            // No key, or one we are not allowed to read — which is what a per-user install looks like
            return (null, null);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // On the way out, not per window: AppDataService holds one hold per window,
        // and a user closing five while one is still scanning must still land here.
        AppDataWriteHold.ReleaseAll();
        // This runs on every normal exit, whichever windows were open, so held keys do not outlive
        // the process.
        KeyRing.Clear();
        base.OnExit(e);
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Without administrator rights a second copy is started through the shell's "runas" verb
        // and this one always shuts down, whether the prompt was accepted or refused.
        // "--allow-unelevated" skips this and runs without raw disk access.
        if (!DeviceEnumerator.IsElevated() && !e.Args.Contains("--allow-unelevated"))
        {
            // Reading raw disks needs administrator rights, so the app offers
            // to relaunch itself elevated — asking once, at launch, up front. (A single-file build has no
            // sibling "launcher" to delegate to; Environment.ProcessPath is the
            // actual executable in both cases.) If the user refuses the prompt,
            // the app says why and closes.
            try
            {
                // Environment.ProcessPath can be null, and then nothing is relaunched; the
                // shutdown below still happens.
                var exe = Environment.ProcessPath;
                if (exe != null)
                    Process.Start(new ProcessStartInfo(exe)
                    {
                        UseShellExecute = true,
                        Verb = "runas",
                        Arguments = string.Join(" ", e.Args.Select(a => "\"" + a + "\""))
                    });
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // The shell raises Win32Exception when the elevation prompt is declined, so this
                // message only appears on refusal.
                MessageBox.Show(
                    "DRE Pro needs administrator rights to read drives, and the request was declined.",
                    "DRE Pro Data Recovery",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            Shutdown();
            return;
        }

        var pageIndex = Array.IndexOf(e.Args, "--page");
        if (pageIndex >= 0 && pageIndex + 1 < e.Args.Length)
            StartupPage = e.Args[pageIndex + 1];
        var shotIndex = Array.IndexOf(e.Args, "--screenshots");
        if (shotIndex >= 0 && shotIndex + 1 < e.Args.Length)
            ScreenshotFolder = e.Args[shotIndex + 1];
        var tourIndex = Array.IndexOf(e.Args, "--tour-image");
        if (tourIndex >= 0 && tourIndex + 1 < e.Args.Length)
            ScreenshotTour.TourImage = e.Args[tourIndex + 1];
        if (ScreenshotFolder != null && e.Args.Contains("--public"))
            ScreenshotPrivacy.Enabled = true;

        if (ScreenshotFolder is { } shotsDir)
        {
            // WPF writes a line for each binding that does not resolve and draws the
            // row with its default instead. A screenshot run is the one time this
            // output has a reader, so it has one now.
            Directory.CreateDirectory(shotsDir);
            // The listener is added and never removed, so binding errors go on being written to
            // this file for the whole run.
            var bindingErrors = new TextWriterTraceListener(Path.Combine(shotsDir, "binding-errors.txt"));
            PresentationTraceSources.Refresh();
            PresentationTraceSources.DataBindingSource.Listeners.Add(bindingErrors);
            PresentationTraceSources.DataBindingSource.Switch.Level = SourceLevels.Error;
            Trace.AutoFlush = true;
        }

        var sizeIndex = Array.IndexOf(e.Args, "--size");
        // "--size" must split on 'x' into exactly two numbers, so "1280x800" gives 1280 by 800.
        // Any other shape, or an unparsable part, leaves StartupSize null.
        if (sizeIndex >= 0 && sizeIndex + 1 < e.Args.Length && e.Args[sizeIndex + 1].Split('x') is [var w, var h]
            && double.TryParse(w, out var width) && double.TryParse(h, out var height))
            StartupSize = new Size(width, height);

        // How people are supposed to look while their work is in front of them is
        // decided here and nowhere else — the spacing, the corner radii, the two
        // fonts, and the size of the smallest type — because the alternative was a
        // card of the same height and shade repeated six hundred times, which is why
        // the window looked like something a programmer had written over a weekend.
        CrispText.Apply();

        // The language before the first window — a window built and then retranslated
        // is one that shows its old language for a moment, and the retranslate pass is
        // over every control again. Independent of the theme: changing one does not change the other.
        Localization.Loc.Instance.SetLanguage(ResolveLanguage());

        // A screenshot run may be asked for another language too, and collects the
        // strings that have no translation in it.
        var langIndex = Array.IndexOf(e.Args, "--lang");
        // "--lang" is honoured only together with "--screenshots". It overrides the resolved
        // language, and setting Untranslated first means the strings collected are the ones
        // missing from this language.
        if (ScreenshotFolder != null && langIndex >= 0 && langIndex + 1 < e.Args.Length)
        {
            Localization.Loc.Untranslated = new System.Collections.Concurrent.ConcurrentDictionary<string, byte>();
            Localization.Loc.Instance.SetLanguage(e.Args[langIndex + 1]);
        }

        ThemeManager.Initialize(AppTheme.Dark);

        // Staff without a settings file would otherwise open a light window in some offices
        // and a dark one in others.
        SettingsViewModel.ApplyTheme();

        var splash = new SplashWindow();
        splash.Show();
        var shown = Stopwatch.StartNew();

        // A file is picked only from arguments that do not follow a "--" option, so a value such
        // as a screenshot folder is never taken for a recovery file. The first existing scan,
        // vault or disk image wins, and the rest are ignored.
        StartupFile = e.Args
            .Where((a, i) => i == 0 || !e.Args[i - 1].StartsWith("--", StringComparison.Ordinal))
            .FirstOrDefault(a => File.Exists(a)
                && (a.EndsWith(".drpscan", StringComparison.OrdinalIgnoreCase)
                    || a.EndsWith(".dspvault", StringComparison.OrdinalIgnoreCase)
                    || RecoverViewModel.IsDiskImagePath(a)));
        InstallCrashHandlers();

        // The claim is what makes the per-window app data folder ours for the
        // whole run; it is claimed before the first window so that window's
        // settings read from <base>\Windows\1.
        AppInstance.Claim();
        ScanCheckpointStore.WriterVersion = AppInfo.VersionText;
        // This runs off the UI thread so that tidying the saved-scans folder never delays the
        // window. Its IO failures are only logged.
        _ = Task.Run(() =>
        {
            // Age, not presence: a save rename takes microseconds, so anything older than
            // this is a crash's leftovers, and startup is the only time they are visible.
            try { new ScanCheckpointStore(null).CleanUpInterruptedSaves(TimeSpan.FromMinutes(10)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                AuditLog.Debug("scan", "The saved-scans folder could not be tidied: " + ex.Message);
            }
        });
        // Window numbers come from AppInstance.Claim, so this line must stay after the claim.
        AuditLog.Info("app", $"{AppInfo.FullName} {AppInfo.VersionLabel} (build {AppInfo.Build}) started"
            + (AppInstance.IsFirst ? ". " : $" As Window {AppInstance.Number}. ")
            + Environment.OSVersion.VersionString + ", "
            + (DeviceEnumerator.IsElevated() ? "Running As Administrator." : "NOT Running As Administrator."));

        MainWindow window;
        try
        {
            window = new MainWindow();
        }
        catch (Exception ex)
        {
            AuditLog.Error("app", $"The main window could not be built: {ex}");
            splash.Close();
            MessageBox.Show(Localization.Loc.F(
                    "DRE Pro could not open its main window. Nothing has been written to any drive.\n\nThe details have been saved in the log folder:\n{0}\n\nPlease send the latest log to support@helpdesk.example.",
                    System.IO.Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DataRecoveryPro", "logs")),
                "DRE Pro Data Recovery", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
            return;
        }
        // Setting MainWindow before ShutdownMode means closing this window ends the app, even
        // while the splash is still up.
        MainWindow = window;
        ShutdownMode = ShutdownMode.OnMainWindowClose;

        // The splash stays up for about a tenth of a second on an SSD, which is
        // a flicker rather than a greeting, and not at all if the work ran long.
        var remaining = TimeSpan.FromMilliseconds(900) - shown.Elapsed;
        var timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = remaining > TimeSpan.Zero ? remaining : TimeSpan.FromMilliseconds(1)
        };
        // The window is shown before the splash closes, so there is always an open window in
        // between.
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            window.Show();
            window.Activate();
            splash.Close();
            AuditLog.Debug("app", $"Main window shown {shown.Elapsed.TotalSeconds:N1} s after the splash.");
            // The freeze watch starts only once the window is visible, so building the window
            // never counts as a hang.
            WatchWindowThread();
            AppIntegrity.VerifyAsync();

            // A screenshot run opens the app once and takes its pictures rather than leaving it open
            if (ScreenshotFolder is { } shots && window.DataContext is MainViewModel vm)
                ScreenshotTour.RunAsync(window, vm, shots);
        };
        timer.Start();
    }

    void InstallCrashHandlers()
    {
        DispatcherUnhandledException += OnDispatcherUnhandledException;

        // Code on a background thread — finding drives, working out a file's type,
        // the threads a project launches for its own reasons — that throws where
        // nothing is watching is code that stops and says nothing. He gets no
        // message and no log line, and "the app stopped" is a report we cannot
        // diagnose. Both hooks write the detail to the log; marking a task
        // exception observed stops the runtime bringing the process down over it.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception ex)
                AuditLog.Error("app", $"Unhandled exception on a background thread: {ex}");
        };
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            AuditLog.Error("app", $"A background task failed and nobody read its result: {args.Exception}");
            args.SetObserved();
        };
    }

    /// <summary>
    /// Notices when the window has stopped answering, which is the one failure that
    /// leaves nothing anywhere: no exception, no crash dialog, a title bar reading
    /// "Not Responding". It writes the moment the UI thread recovers and how long it
    /// took. Checked on its own thread, whatever the window is doing.
    /// </summary>
    void WatchWindowThread()
    {
        var thread = new Thread(() =>
        {
            var dispatcher = Dispatcher;
            while (!dispatcher.HasShutdownStarted)
            {
                var started = Stopwatch.GetTimestamp();
                // The empty callback is queued at Input priority, so it finishes only once the UI
                // thread has drained its work at that level. That makes it a heartbeat for freezes
                // the user would actually feel.
                var beat = dispatcher.InvokeAsync(static () => { }, System.Windows.Threading.DispatcherPriority.Input).Task;
                // After 1 s of silence it waits with no limit, so a single warning is written when
                // the thread recovers, carrying the whole stall length. A thread that never
                // recovers logs nothing.
                if (!beat.Wait(1000))
                {
                    beat.Wait();
                    AuditLog.Warning("app",
                        $"The window did not respond for {Stopwatch.GetElapsedTime(started).TotalSeconds:N1} s.");
                }
                Thread.Sleep(250);
            }
        }) { IsBackground = true, Name = "Window watch" };
        thread.Start();
    }

    /// <summary>
    /// This is touched only on the UI thread, and the continuation clears it. It stops a burst of
    /// errors from stacking one dialog on another.
    /// </summary>
    static bool _showingCrash;

    void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        AuditLog.Error("app", $"Unhandled exception on the UI thread: {e.Exception}");
        // Marking the exception handled keeps the process running; every exception is still logged
        // before the dialog check.
        e.Handled = true;   // keep the app open — possibly minutes into a scan
        if (_showingCrash) return;
        _showingCrash = true;

        var ask = DialogService.ConfirmAsync(new()
        {
            Title = "Something Went Wrong",
            Message = "Part of the interface failed unexpectedly. Nothing has been written to any drive, and your scan results are still here.",
            Consequence = "Finish what you are doing, then restart DRE Pro before starting another recovery. The details have been saved for support.",
            PrimaryText = "OK", CancelText = "",
            Glyph = MahApps.Metro.IconPacks.PackIconMaterialKind.AlertOctagon
        });
        // The flag is cleared whatever the dialog result was, so a later failure can show a dialog
        // again.
        ask.ContinueWith(_ => _showingCrash = false);
    }
}
