namespace DataRecoveryPro.Core.Devices.Scsi;

/// <summary>
/// A way to send SCSI commands to one drive and read back what it returns: a disk Windows has
/// numbered, or a target behind a host adapter.
/// </summary>
public interface IScsiPort : IDisposable
{
    /// <summary>Where the drive is, for logs.</summary>
    string Path { get; }

    /// <summary>The most bytes one command may move.</summary>
    int MaxTransferBytes { get; }

    /// <summary>
    /// Sends <paramref name="cdb"/> and receives its data into <paramref name="buffer"/>, waiting at
    /// most <paramref name="timeoutSeconds"/>.
    /// </summary>
    ScsiReply Send(byte[] cdb, Span<byte> buffer, int timeoutSeconds);
}
