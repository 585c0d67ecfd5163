namespace DataRecoveryPro.Core.Devices.Health;

/// <summary>One SMART attribute reading, as reported by the Microsoft ATA provider.</summary>
public readonly record struct SmartReading(byte Id, int Current, int Threshold, long Raw);
