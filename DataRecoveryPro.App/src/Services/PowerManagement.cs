using System.Runtime.InteropServices;

namespace DataRecoveryPro.App.Services;

/// <summary>
/// Keeps the machine from going to sleep during a long scan. It only means something for as long as
/// we hold it, and we release it the moment we are done.
/// </summary>
public static class PowerManagement
{
    [Flags]
    enum ExecutionState : uint
    {
        SystemRequired = 0x00000001,
        Continuous = 0x80000000
    }

    [DllImport("kernel32.dll")]
    static extern ExecutionState SetThreadExecutionState(ExecutionState flags);

    static int _holds;

    /// <summary>
    /// Counted, because a scan that is resumed and re-analysed can ask for this more than once, and
    /// Windows only needs to be told to stop sleeping once.
    /// </summary>
    public static void Acquire()
    {
        // When the setting is off no hold is counted, so a later Release finds zero and returns
        // early.
        if (!AppSettings.Current.PreventSleepDuringWork) return;
        // Only the first holder tells Windows; later holders just add to the count.
        if (Interlocked.Increment(ref _holds) == 1)
            SetThreadExecutionState(ExecutionState.SystemRequired | ExecutionState.Continuous);
    }

    public static void Release()
    {
        // Guards against a Release with no matching Acquire driving the count below zero.
        if (_holds <= 0) return;
        // Only the last release restores normal sleep, by setting Continuous alone and clearing
        // SystemRequired.
        if (Interlocked.Decrement(ref _holds) == 0)
            SetThreadExecutionState(ExecutionState.Continuous);
    }
}
