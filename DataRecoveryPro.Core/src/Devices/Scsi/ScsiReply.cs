namespace DataRecoveryPro.Core.Devices.Scsi;

/// <summary>
/// What came back from one SCSI command: the drive's status, the sense data when the status is
/// CHECK CONDITION, and how many bytes actually moved in the requested direction.
/// </summary>
public readonly record struct ScsiReply(bool Sent, byte Status, int Transferred, ScsiSense Sense)
{
    /// <summary>
    /// Sent is required because NotSent carries status 0xFF.
    /// </summary>
    public bool Good => Sent && Status == ScsiStatus.Good;

    /// <summary>No command was sent (the port was not open or the transport failed outright).</summary>
    public static ScsiReply NotSent => new(false, 0xFF, 0, default);
}
