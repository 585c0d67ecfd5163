namespace DataRecoveryPro.Core.Devices
{
    /// <summary>What the watched drive is doing.</summary>
    public enum DriveWatchState
    {
        /// <summary>It answered; reading continues as soon as it is back.</summary>
        Found,

        /// <summary>It has not answered yet; the operator may wait or give up.</summary>
        Waiting,

        /// <summary>It never came back within the wait limit.</summary>
        Lost,
    }

    /// <summary>One thing the watch has to say about a drive.</summary>
    public sealed record DriveWatchEvent(
        string DevicePath,
        DriveWatchState State,
        TimeSpan Remaining,
        string Message);

    /// <summary>Read failed because the drive is no longer there.</summary>
    /// <remarks>
    /// Distinct from an ordinary read error so the retry routines can stop
    /// at once instead of spending their whole budget against a drive that
    /// has already gone. Derives from <see cref="OperationCanceledException"/>
    /// so job code that knows how to stop on cancellation does so here too,
    /// which is the right behaviour: there is nothing left to read from.
    /// </remarks>
    public sealed class DriveDisconnectedException : OperationCanceledException
    {
        /// <summary>
        /// The path is kept apart from the message so a caller can tell which drive went without
        /// parsing text.
        /// </summary>
        public DriveDisconnectedException(string devicePath, string message)
            : base(message)
        {
            DevicePath = devicePath;
        }

        /// <summary>The drive the operation needed.</summary>
        public string DevicePath { get; }
    }

    /// <summary>
    /// Survives a drive disappearing part-way through a job.
    /// </summary>
    /// <remarks>
    /// A USB enclosure that hangs up leaves the open device handle saying
    /// nothing: every read fails, and the job would conclude every byte is
    /// bad. So when a read fails, the error code is asked whether the drive
    /// is still there before the failure is recorded anywhere.
    ///
    /// Nothing here opens the drive. The decision rests on the numeric
    /// Win32 codes alone, never on the text of a localized message.
    /// </remarks>
    public static class DriveWatch
    {
        /// <summary>Raised by the watching thread, never by the one reading.</summary>
        public static event Action<DriveWatchEvent>? Changed;

        /// <summary>
        /// Long enough for a replugged enclosure to be recognized again,
        /// short enough that a job left running overnight ends by choice.
        /// </summary>
        public static TimeSpan WaitLimit { get; set; } = TimeSpan.FromMinutes(5);

        /// <summary>How often an absent drive is asked whether it is back.</summary>
        public static TimeSpan ProbeInterval { get; set; } = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Every listener runs inside this call, so one that throws would otherwise unwind into the
        /// watching thread.
        /// </summary>
        internal static void Raise(DriveWatchEvent e)
        {
            try { Changed?.Invoke(e); }
            catch { /* a listener that cannot keep up must not stop the job */ }
        }

        /// <summary>
        /// Whether a Win32 error code means the device is gone rather than
        /// that one command failed while it is still attached.
        /// </summary>
        public static bool MeansDeviceGone(int win32Error) => win32Error switch
        {
            2 => true,        // ERROR_FILE_NOT_FOUND -- device path vanished
            3 => true,        // ERROR_PATH_NOT_FOUND
            6 => true,        // ERROR_INVALID_HANDLE -- our handle is dead
            21 => true,       // ERROR_NOT_READY
            55 => true,       // ERROR_DEV_NOT_EXIST
            433 => true,      // ERROR_NO_SUCH_DEVICE
            1110 => true,     // ERROR_MEDIA_CHANGED
            1112 => true,     // ERROR_NO_MEDIA_IN_DRIVE
            1167 => true,     // ERROR_DEVICE_NOT_CONNECTED
            1617 => true,     // ERROR_DEVICE_REMOVED
            _ => false
        };

        /// <summary>
        /// A code that could be either "the bad sector" or "the cable".
        /// Treated as gone only after the probe confirms it, so a genuinely
        /// unreadable sector is never mistaken for a lost drive.
        /// </summary>
        public static bool IsAmbiguous(int win32Error) => win32Error switch
        {
            31 => true,       // ERROR_GEN_FAILURE
            121 => true,      // ERROR_SEM_TIMEOUT
            1117 => true,     // ERROR_IO_DEVICE
            1460 => true,     // ERROR_TIMEOUT
            _ => false
        };

        /// <summary>
        /// The Win32 code inside an HRESULT, or 0 when the exception did not
        /// come from Win32 at all.
        /// </summary>
        public static int Win32ErrorOf(Exception ex)
        {
            // Only HRESULTs of the form 0x8007xxxx wrap a Win32 code; any other facility returns
            // 0, which neither MeansDeviceGone nor IsAmbiguous treats as gone.
            if ((ex.HResult & unchecked((int)0xFFFF0000)) != unchecked((int)0x80070000))
                return 0;

            // The low 16 bits are the Win32 code: 0x80070015 gives 0x15, which is 21.
            return ex.HResult & 0xFFFF;
        }
    }
}
