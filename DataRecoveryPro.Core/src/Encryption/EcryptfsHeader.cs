namespace DataRecoveryPro.Core.Encryption;

/// <summary>The parsed header of an eCryptfs file.</summary>
public sealed record EcryptfsHeader(long PlainSize, int DataOffset, int ExtentSize, int CipherCode, byte[] WrappedKey, string Signature)
{
    /// <summary>Whether the cipher code is one of the AES codes 7 to 9.</summary>
    public bool IsAes => CipherCode is >= 7 and <= 9;
}
