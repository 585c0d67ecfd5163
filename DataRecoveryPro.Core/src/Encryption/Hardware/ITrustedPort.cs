namespace DataRecoveryPro.Core.Encryption.Hardware;

/// <summary>
/// A drive's SECURITY PROTOCOL IN / OUT (TRUSTED RECEIVE / SEND) commands, as the TCG
/// messages of <see cref="TcgOpal"/> travel over them.
/// </summary>
public interface ITrustedPort
{
    /// <summary>
    /// SECURITY PROTOCOL IN: up to <paramref name="length"/> bytes the drive returns for
    /// <paramref name="protocol"/> and <paramref name="comId"/>, or null when the command fails.
    /// </summary>
    byte[]? Receive(byte protocol, ushort comId, int length);

    /// <summary>SECURITY PROTOCOL OUT: sends <paramref name="data"/>; false when the command fails.</summary>
    bool Send(byte protocol, ushort comId, byte[] data);
}
