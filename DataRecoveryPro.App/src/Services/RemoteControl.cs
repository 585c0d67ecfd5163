using System.Windows;

namespace DataRecoveryPro.App.Services;

/// <summary>
/// The Remote: the recovery that is running, as its running-job indicator opens it — the Recover
/// page's recovery screen, with the bytes written against the plan and each file's state.
/// </summary>
public static class RemoteControl
{
    /// <summary>Brings the main window forward on the running recovery. Safe to call from any thread.</summary>
    public static void Open() => Application.Current?.Dispatcher.InvokeAsync(() =>
    {
        if (Application.Current.MainWindow is not { DataContext: MainViewModel shell } window) return;
        window.Activate();
        shell.OpenJobCommand.Execute(shell.RunningJobs.FirstOrDefault(j => j.Key == "recover"));
    });
}
