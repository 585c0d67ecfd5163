namespace DataRecoveryPro.Core.Scanning;

public enum ScanMode
{
    /// <summary>
    /// Quick is the zero value and so the default mode.
    /// </summary>
    Quick,
    Deep,

    /// <summary>
    /// A listing of what the file systems name, read as <see cref="Quick"/> reads them and given a
    /// minute at most.
    /// </summary>
    Manifest,
}
