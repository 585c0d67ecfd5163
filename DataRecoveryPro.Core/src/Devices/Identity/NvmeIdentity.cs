namespace DataRecoveryPro.Core.Devices.Identity;

/// <summary>The identity strings of an NVMe controller, as its Identify Controller data gives them.</summary>
public sealed record NvmeIdentity(string? Model, string? Serial, string? Firmware);

/// <summary>Reads the NVMe Identify Controller structure (CNS 01h).</summary>
public static class NvmeIdentify
{
    /// <summary>
    /// The model (bytes 24-63), serial (4-23) and firmware revision (64-71), space-padded ASCII; null
    /// when the data is too short or names no model.
    /// </summary>
    public static NvmeIdentity? Parse(ReadOnlySpan<byte> data)
    {
        if (data.Length < 72) return null;
        var bytes = data[..72].ToArray();
        string? Text(int offset, int length) =>
            AtaIdentify.Printable(System.Text.Encoding.ASCII.GetString(bytes, offset, length));
        var model = Text(24, 40);
        return model is null ? null : new NvmeIdentity(model, Text(4, 20), Text(64, 8));
    }
}
