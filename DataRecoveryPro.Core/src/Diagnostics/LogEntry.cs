namespace DataRecoveryPro.Core.Diagnostics;

/// <summary>
/// One line in the diagnostics log.
/// </summary>
public sealed record LogEntry(DateTime Timestamp, LogLevel Level, string Category, string Message)
{
    /// <summary>A single grep-friendly line: <c>timestamp  LEVEL  Category  message</c>.</summary>
    public override string ToString() =>
        string.Create(null, stackalloc char[92], $"{Timestamp:yyyy-MM-dd HH:mm:ss.fff}  {Level.ToString().ToUpperInvariant(),-8}  {Category,-8}  {Message}");
}
