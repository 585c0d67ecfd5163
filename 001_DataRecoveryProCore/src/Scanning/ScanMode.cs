namespace DataRecoveryPro.Core.Scanning;

public enum ScanMode
{
    /// <summary>
    /// Quick is the zero value and so the default mode.
    /// </summary>
    Quick,
    Deep,

    // The same modes under the names the Recover page gives them.
    Standard = Quick,
    Full = Deep,
    Signatures = Deep,
    RawCarve = Deep,
}
