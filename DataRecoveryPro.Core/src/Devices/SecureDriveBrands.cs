namespace DataRecoveryPro.Core.Devices;

/// <summary>
/// Makers of hardware-encrypted USB drives (keypad drives and drives unlocked by their own
/// software), by USB vendor id. Such a drive, locked, reports no media at all, so its maker
/// is the only thing that can be said about it.
/// </summary>
public static class SecureDriveBrands
{
    /// <summary>A maker of secure drives, and the tools that unlock them.</summary>
    public sealed record Maker(string Brand, string Tools);

    private static readonly Dictionary<ushort, (string Name, string Tools)> Makers = new()
    {
        [0x0984] = ("Apricorn", "the keypad on the drive (Aegis Secure Key or Padlock)"),
        [0x1953] = ("IronKey", "IronKey Control Panel on the drive's own read-only partition"),
        [0x0951] = ("Kingston", "Kingston's unlock software on the drive's own read-only partition, or its keypad"),
        [0x230A] = ("DataLocker", "the DataLocker unlocker on the drive's own read-only partition, or its touch screen"),
        [0x04E8] = ("Samsung", "Samsung Portable SSD software, or the fingerprint sensor on a T7 Touch"),
        [0x0BC2] = ("Seagate", "Seagate Toolkit or Seagate Secure"),
        [0x059F] = ("LaCie", "LaCie Toolkit or LaCie Private-Public"),
        [0x18A5] = ("Verbatim", "the keypad on the drive"),
        [0x05DC] = ("Lexar", "Lexar DataShield or the fingerprint sensor"),
    };

    /// <summary>The maker of a secure drive with USB vendor id <paramref name="vendorId"/>, or null for any other vendor.</summary>
    public static Maker? ForVendor(ushort vendorId) =>
        Makers.TryGetValue(vendorId, out var maker) ? new Maker(maker.Name, maker.Tools) : null;

    /// <summary>
    /// The detail shown for a drive of this maker that reports no media. "{0}" in it stands for
    /// the maker and its tools, filled in where it is shown.
    /// </summary>
    public static string NoMediaDetail(Maker brand)
    {
        ArgumentNullException.ThrowIfNull(brand);
        return "This drive reports no media, as a locked hardware-encrypted drive does. Unlock it first with its own means ({0}), then scan it. DRE Pro cannot unlock it.";
    }
}
