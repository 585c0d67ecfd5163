namespace DataRecoveryPro.Core.Integrity;

/// <summary>How a computed hash compares with the value it was checked against.</summary>
public enum HashMatch
{
    /// <summary>The two are the same.</summary>
    Match,

    /// <summary>The two differ: the bytes are not the bytes the value was taken of.</summary>
    Mismatch,

    /// <summary>No hash of that algorithm was computed, so nothing was compared.</summary>
    NotComputed,
}
