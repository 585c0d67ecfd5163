namespace DataRecoveryPro.Core.Diagnosis;

/// <summary>How much of a drive <see cref="WriteVerifyTest"/> writes.</summary>
public enum WriteTestMode
{
    /// <summary>
    /// Blocks spread evenly over the whole drive, written within a time budget and read back.
    /// </summary>
    Quick,

    /// <summary>Every sector is written, then every sector is read back.</summary>
    Full,
}
