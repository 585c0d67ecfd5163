using DataRecoveryPro.App.Localization;
using DataRecoveryPro.Core.Devices;

namespace DataRecoveryPro.App.ViewModels;

/// <summary>
/// The disk an operator confirmed as a target, pinned by its number, size and sector size, and by its
/// model and serial where the disk reports them, so that the disk found under that number just
/// before the first write can be checked to be the same one.
/// </summary>
public sealed record TargetIdentity(int Number, long SizeBytes, int SectorBytes, string? Model = null, string? Serial = null)
{
    /// <summary>The identity of a disk as it stands now.</summary>
    public static TargetIdentity Of(PhysicalDisk disk) =>
        new(disk.Number, disk.SizeInBytes ?? 0, disk.BytesPerSector ?? 0, disk.Model?.Trim(), disk.SerialNumber?.Trim());

    /// <summary>Why <paramref name="now"/> is not the confirmed disk, or null when it is.</summary>
    public string? Mismatch(PhysicalDisk? now)
    {
        if (now is null) return Loc.F("Disk {0} is no longer connected.", Number);
        if (now.Number != Number) return Loc.F("Disk {0} is now disk {1}.", Number, now.Number);
        if ((now.SizeInBytes ?? 0) != SizeBytes)
            return Loc.F("Disk {0} was {1:N0} bytes and is now {2:N0} bytes.", Number, SizeBytes, now.SizeInBytes ?? 0);
        if ((now.BytesPerSector ?? 0) != SectorBytes)
            return Loc.F("Disk {0} had {1}-byte sectors and now has {2}-byte sectors.", Number, SectorBytes, now.BytesPerSector ?? 0);
        // Model and serial are compared only where both were reported, then and now.
        if (!string.IsNullOrEmpty(Model) && now.Model?.Trim() is { Length: > 0 } model && model != Model)
            return Loc.F("Disk {0} was a {1} and is now a {2}.", Number, Model, model);
        if (!string.IsNullOrEmpty(Serial) && now.SerialNumber?.Trim() is { Length: > 0 } serial && serial != Serial)
            return Loc.F("Disk {0} has another serial number than the disk confirmed.", Number);
        return null;
    }
}
