using System.Linq;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Safety;

namespace DataRecoveryPro.App;

/// <summary>
/// <see cref="PhysicalDisk"/> formatted for the disk picker — number, name,
/// size and the volumes on it — so staff are choosing by model and size, not
/// by a cryptic device path.
/// </summary>
public sealed class DiskChoice(PhysicalDisk disk)
{
    public PhysicalDisk Model { get; } = disk;

    /// <summary>
    /// A missing or empty model falls back to "Disk N", so the label then shows the disk number
    /// twice. A null size shows "Size Unknown".
    /// </summary>
    public string Label =>
        $"{Localization.Loc.F("Disk {0}", Model.Number)}  ·  "
        + $"{(Model.Model is { Length: > 0 } m ? m : Localization.Loc.F("Disk {0}", Model.Number))}  ·  "
        + $"{(Model.SizeInBytes is { } size ? DestinationGuard.FormatBytes(size) : Localization.Loc.T("Size Unknown"))}  ·  "
        + $"{(Model.Volumes.Count == 0 ? Localization.Loc.T("No Mounted Volumes") : string.Join(", ", Model.Volumes.Select(v => v.Display)))}";

    public override string ToString() => Label;
}
