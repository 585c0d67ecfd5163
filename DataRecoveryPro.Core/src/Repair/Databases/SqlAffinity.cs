namespace DataRecoveryPro.Core.Repair.Databases;

/// <summary>A column's declared affinity, derived from its declared type.</summary>
internal enum SqlAffinity : byte
{
    /// <summary>
    /// Blob is the zero value and so the default affinity.
    /// </summary>
    Blob,
    Text,
    Numeric,
    Integer,
    Real,
}
