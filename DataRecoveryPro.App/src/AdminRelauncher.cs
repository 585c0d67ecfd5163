using System.Diagnostics;
using System.Windows;
using DataRecoveryPro.Core.Diagnostics;

namespace DataRecoveryPro.App;

/// <summary>
/// Restarts the app elevated, so an operator who opened it without Administrator rights can ask
/// for them without re-finding the shortcut.
/// </summary>
/// <remarks>
/// <para>
/// The new process is started <em>before</em> this one shuts down, so a declined UAC prompt (or no
/// shell to answer it) leaves the current session perfectly alive.
/// </para>
/// </remarks>
public static class AdminRelauncher
{
    /// <summary>
    /// Re-launches this executable with the UAC <c>runas</c> verb and, only once that succeeds, ends
    /// the current process. <paramref name="workInProgress"/> turns into a "are you sure" because a
    /// restart stops an in-flight scan (though the session is saved first — it can be resumed after).
    /// </summary>
    public static void Restart(bool workInProgress)
    {
        // With work running, anything but an explicit Yes leaves the session as it is.
        if (workInProgress
            && MessageBox.Show(
                   "A scan or recovery is running. Restarting stops it — a scan's place is saved and can " +
                   "be resumed after the restart. Restart now?",
                   "Restart As Administrator", MessageBoxButton.YesNo, MessageBoxImage.Warning)
               != MessageBoxResult.Yes)
            return;

        try
        {
            string? exe = Environment.ProcessPath;
            // Without a known executable path there is nothing to relaunch, so the restart quietly
            // does nothing.
            if (exe is null) return;

            // The runas verb needs the shell, so UseShellExecute must be true; a declined prompt
            // throws Win32Exception here, before anything is logged or shut down.
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, Verb = "runas" });
            AuditLog.Info("app", "Restarting as administrator at the operator's request.");
            // Shutdown comes only after the elevated process has started, so a failure above
            // leaves this session running.
            Application.Current.Shutdown();
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // The operator declined UAC — stay put.
            AuditLog.Info("app", "Restart as administrator was declined at the UAC prompt.");
        }
    }
}
