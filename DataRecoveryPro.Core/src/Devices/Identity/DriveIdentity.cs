namespace DataRecoveryPro.Core.Devices.Identity;

/// <summary>
/// The canonical identity of a drive, determined from the firmware that answered rather than
/// from what the operating system chooses to show.
///
/// <para>Every reading here is the drive's own answer where one could be had: the ATA block
/// behind a bridge, the controller-reported serial, the NVMe identify structure.
/// <see cref="Model"/> and <see cref="Serial"/> are the resolved values an operator should see
/// and act on; <see cref="ReportedModel"/> and <see cref="ReportedSerial"/> keep what Windows
/// reported, for diagnostics.</para>
/// </summary>
public sealed record DriveIdentity
{
    /// <summary>
    /// Resolved values: the firmware's answer where one was parsed, otherwise the Windows values. A
    /// field the firmware left null keeps the Windows value.
    /// </summary>
    public string? Model { get; init; }
    public string? Serial { get; init; }
    public string? Firmware { get; init; }

    /// <summary>How the drive itself says it is attached.</summary>
    public StorageBus DriveInterface { get; init; } = StorageBus.Unknown;

    /// <summary>How the drive is physically cabled. Equal to <see cref="DriveInterface"/> unless a bridge intervenes.</summary>
    public StorageBus Connection { get; init; } = StorageBus.Unknown;

    /// <summary>The form factor the drive's identify data reports.</summary>
    public DriveFormFactor FormFactor { get; init; } = DriveFormFactor.Unknown;

    /// <summary>1 for SSD, null when the drive did not say or does not answer at all.</summary>
    public int? RotationRate { get; init; }

    /// <summary>Negotiated SATA speed.</summary>
    public double? SataGbps { get; init; }

    /// <summary>The USB adapter for drives attached over USB, resolved through the device tree.</summary>
    public UsbConnection? Usb { get; init; }

    /// <summary>What Windows reported, kept for diagnostics only.</summary>
    public string? ReportedModel { get; init; }
    /// <summary>
    /// Set once from the Windows values and never overwritten by firmware data, so these always
    /// hold what Windows said.
    /// </summary>
    public string? ReportedSerial { get; init; }

    /// <summary>Where the model/serial came from: the drive's own words, or Windows.</summary>
    public string Source { get; init; } = "Windows";

    /// <summary>Whether the firmware had to be reached through the USB bridge.</summary>
    public bool ReadThroughBridge { get; init; }

    /// <summary>Memory cards and card readers - removable media whose reporting actively misleads.</summary>
    public bool RemovableMedia { get; init; }

    /// <summary>
    /// Filled only from parsed ATA identify data; NVMe and Windows-only identities keep Unknown.
    /// </summary>
    public AtaSecurityState AtaSecurity { get; init; } = AtaSecurityState.Unknown;
}
