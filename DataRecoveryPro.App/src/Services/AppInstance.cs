using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using DataRecoveryPro.Core.Diagnostics;

namespace DataRecoveryPro.App.Services;

/// <summary>
/// Which number this copy of the program has, among all the copies open at once.
/// </summary>
public static class AppInstance
{
    /// <summary>How many copies can be given a number of their own. Past it a copy gets the number one above this.</summary>
    private const int MaxWindows = 32;

    /// <summary>This copy's number among the copies of the program open at once.</summary>
    public static int Number { get; private set; } = 1;

    /// <summary>Whether this copy is the first one open.</summary>
    public static bool IsFirst => Number == 1;

    /// <summary>Claims the lowest number no other open copy holds.</summary>
    public static void Claim()
    {
        // Numbers are tried from 1 up, so a closed copy's number is reused by the next copy to
        // start.
        for (int number = 1; number <= MaxWindows; number++)
        {
            // The "Local\" prefix scopes the name to the current session, so copies in other
            // sessions number themselves separately.
            var slot = new Mutex(initiallyOwned: true, $@"Local\DREPro.Window.{number}", out bool own);

            if (own)
            {
                // The mutex must stay referenced and undisposed; disposing it would free the
                // number while this copy still runs.
                _slot = slot; // held until this copy closes; the end of a process also lets go
                Number = number;
                return;
            }

            slot.Dispose(); // someone holds this number; this handle is not ours to keep
        }

        // Every copy past the limit shares number 33.
        Number = MaxWindows + 1; // MaxWindows copies are open; this one is marked as repeated rather than counted
    }

    /// <summary>Held for the life of the process, so a number stays someone's until they close.</summary>
    private static Mutex? _slot;

    /// <summary>
    /// Starts a <i>new, empty</i> copy of the program.
    /// </summary>
    public static bool OpenNewWindow()
    {
        try
        {
            var path = Environment.ProcessPath;
            if (path is null)
                return false;

            // No arguments are passed, so the new copy starts empty.
            Process.Start(new ProcessStartInfo(path)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(path) ?? string.Empty,
            });

            AuditLog.Info("app", $"A new DRE Pro window was opened from window {Number}.");
            return true;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException)
        {
            AuditLog.Warning("app", $"A new window could not be opened: {ex.Message}");
            return false;
        }
    }
}
