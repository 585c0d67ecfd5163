namespace DataRecoveryPro.Core.Assessment;

/// <summary>What happened to the device, as the operator states it.</summary>
public enum LossScenario
{
    /// <summary>Not stated; the zero value.</summary>
    Unknown,
}
