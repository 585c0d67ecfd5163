namespace DataRecoveryPro.Core.Devices.Volumes;

/// <summary>How far the evidence settles a detected layout; the values rise with certainty.</summary>
public enum RaidConfidence
{
    None,
    Low,
    Medium,
    High,
}
