namespace DataRecoveryPro.Core.Preview;

/// <summary>What tells a password-protected archive apart by its first bytes.</summary>
public static class ArchiveProtection
{
    /// <summary>The eight bytes a RAR 5 archive begins with; its headers, and with them any password, are read only past them.</summary>
    public static ReadOnlySpan<byte> RarSignature => "Rar!\x1A\x07\x01\x00"u8;
}
