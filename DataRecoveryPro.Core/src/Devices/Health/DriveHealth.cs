/*
 * Holds one immutable snapshot of a drive's health readings; each nullable number stays null when
 * it was not read, and each list defaults to an empty array, never null.
 */
using System.Collections.Generic;

namespace DataRecoveryPro.Core.Devices.Health;

public sealed record DriveHealth
{
    public DeviceHealthState State { get; init; } = DeviceHealthState.Unknown;
    public int? HealthPercent { get; init; }
    public int? TemperatureCelsius { get; init; }
    public int? MaxTemperatureCelsius { get; init; }
    public long? PowerOnHours { get; init; }
    public long? PowerCycles { get; init; }
    public int? WearPercent { get; init; }
    public long? MediaErrors { get; init; }
    public bool HasMediaDefects { get; init; }
    public long? UnsafeShutdowns { get; init; }
    public long? DataWrittenBytes { get; init; }
    public long? DataReadBytes { get; init; }
    public int? SpindleSpeedRpm { get; init; }
    public IReadOnlyList<string> Sources { get; init; } = System.Array.Empty<string>();
    public IReadOnlyList<HealthAttribute> Attributes{ get; init; } = System.Array.Empty<HealthAttribute>();
    public IReadOnlyList<string> Warnings       { get; init; } = System.Array.Empty<string>();
    public string Summary { get; init; } = "Health has not been read.";

    /// <summary>
    /// Builds a snapshot with every reading null, State Unknown and empty lists, replacing only the
    /// default Summary with the given text.
    /// </summary>
    public static DriveHealth Unknown(string why) => new() { Summary = why };
}
