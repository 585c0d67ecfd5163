namespace DataRecoveryPro.Core.Scanning;

/// <summary>Runs the handler on the producing thread: no context capture, no SynchronizationContext posts.</summary>
internal sealed class InlineProgress<T>(Action<T> report) : IProgress<T>
{
    /// <summary>
    /// The handler runs synchronously inside Report, so a slow or throwing handler stalls or faults
    /// the scan that reports.
    /// </summary>
    public void Report(T value) => report(value);
}
