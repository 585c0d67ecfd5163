namespace DataRecoveryPro.Core.Cloning;

/// <summary>What an exact copy does with a source sector that will not read.</summary>
public enum UnreadableSectorPolicy
{
    /// <summary>The sector is written as zeros and recorded, and the copy goes on.</summary>
    ZeroFill,

    /// <summary>The copy stops at that sector, so no sector is ever skipped.</summary>
    Stop,
}
