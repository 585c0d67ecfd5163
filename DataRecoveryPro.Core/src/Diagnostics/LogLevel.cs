namespace DataRecoveryPro.Core.Diagnostics;

/// <summary>How much a log line matters, from tracing detail up to a failure that stops work.</summary>
public enum LogLevel
{
    Trace,
    Debug,
    Info,
    /// <summary>A job finished as it should; shown highlighted in the log view.</summary>
    Success,
    Warning,
    Error,
    Critical,
}
