namespace DataRecoveryPro.Core.Repair.Databases;

/// <summary>A decoded value's storage class.</summary>
internal enum SqlKind : byte
{
    /// <summary>
    /// Null is the zero value, so a default SqlKind is a null value.
    /// </summary>
    Null,
    Integer,
    Real,
    Text,
    Blob,
}
