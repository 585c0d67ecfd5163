namespace DataRecoveryPro.Core.Devices.Health;

/// <summary>One name/value pair in the health readout.</summary>
public sealed record HealthAttribute(
    string Name,
    string Value,
    bool IsConcern = false);
