using System.Media;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace DataRecoveryPro.App.Services;

/// <summary>
/// "Recovery complete" done the way the operator meant it: a sound and the taskbar button, and
/// nothing else.
/// </summary>
public static class Notifier
{
    public static void Finished(bool success)
    {
        var settings = AppSettings.Current;

        if (settings.SoundOnFinish)
            if (success) SystemSounds.Asterisk.Play();
            else SystemSounds.Exclamation.Play();

        // Skipped when the main window is active or absent, since a flash would then tell the
        // operator nothing.
        if (settings.FlashTaskbarOnFinish
            && Application.Current?.MainWindow is { IsActive: false } window) // not when already looking at us
        {
            var info = new FlashInfo
            {
                Hwnd = new WindowInteropHelper(window).Handle,
                Flags = FlashAll | FlashUntilForeground,
                Count = uint.MaxValue
            };
            // FlashWindowEx reads the struct size from its first field, so it must be filled in
            // before the call.
            info.Size = (uint)Marshal.SizeOf(info);
            FlashWindowEx(ref info);
        }
    }

    [DllImport("user32.dll")]
    static extern bool FlashWindowEx(ref FlashInfo info);

    const uint FlashAll = 3;               // caption bar and taskbar button
    const uint FlashUntilForeground = 12;  // ...until they come back, which is the whole point

    /// <summary>
    /// Field order and types must stay as they are, because Windows reads this struct by layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct FlashInfo
    {
        public uint Size;
        public IntPtr Hwnd;
        public uint Flags;
        public uint Count;
        public uint Timeout;
    }
}
