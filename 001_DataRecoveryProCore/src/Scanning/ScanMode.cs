namespace DataRecoveryPro.Core.Scanning;

public enum ScanMode
{
    /// <summary>
    /// Quick is the zero value and so the default mode.
    /// </summary>
    Quick,
    Deep,
}
