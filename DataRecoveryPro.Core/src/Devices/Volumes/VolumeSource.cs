/*
 * Immutable records: a sector reader with its name and hints, and a member placed by source name,
 * offset and length.
 */
namespace DataRecoveryPro.Core.Devices.Volumes;

public sealed record VolumeSource(ISectorReader Reader, string Name, long LengthHint = 0, int DiskNumber = -1)
{
    public string? Serial { get; init; }
}

public sealed record VolumeMember(
    string SourceName, long Offset, long Length, int Role, string Description);
