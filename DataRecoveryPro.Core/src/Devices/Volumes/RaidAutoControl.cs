/*
 * Pause resets a shared event and Resume sets it, and the build loop blocks in WaitWhilePaused
 * while it is reset.
 */
namespace DataRecoveryPro.Core.Devices.Volumes;

/// <summary>
/// Umschalter <b>Starten / Anhalten</b> für den RAID-Autoaufbau.
/// </summary>
public sealed class RaidAutoControl
{
    /// <summary>
    /// The event starts set, so work runs until Pause is called.
    /// </summary>
    private readonly ManualResetEventSlim _running = new(initialState: true);

    public bool IsPaused => !_running.IsSet;

    public void Pause() => _running.Reset();
    public void Resume() => _running.Set();

    /// <summary>
    /// Cancellation ends the wait with OperationCanceledException.
    /// </summary>
    internal void WaitWhilePaused(CancellationToken cancellation) => _running.Wait(cancellation);
}
