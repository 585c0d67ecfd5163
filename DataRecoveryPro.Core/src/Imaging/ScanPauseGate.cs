namespace DataRecoveryPro.Core.Scanning;

/// <summary>
/// The operator's Pause and Resume for a long run (a scan, an image, a clone): the run calls
/// <see cref="WaitWhilePaused"/> between its reads and is held there while the gate is paused.
/// </summary>
public sealed class ScanPauseGate : IDisposable
{
    /// <summary>Starts set, so the run goes on until Pause is called.</summary>
    private readonly ManualResetEventSlim _running = new(initialState: true);

    /// <summary>True while the run is held.</summary>
    public bool IsPaused => !_running.IsSet;

    /// <summary>Holds the run at its next wait.</summary>
    public void Pause() => _running.Reset();

    /// <summary>Lets the run go on.</summary>
    public void Resume() => _running.Set();

    /// <summary>
    /// Blocks only while paused; cancellation ends the wait with OperationCanceledException.
    /// </summary>
    public void WaitWhilePaused(CancellationToken cancellation) => _running.Wait(cancellation);

    /// <summary>Releases the wait handle.</summary>
    public void Dispose() => _running.Dispose();
}
