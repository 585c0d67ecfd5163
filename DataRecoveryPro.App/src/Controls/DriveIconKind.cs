namespace DataRecoveryPro.App.Controls;

/// <summary>The kind of drive an icon is drawn for.</summary>
public enum DriveIconKind
{
    /// <summary>The drive Windows runs from.</summary>
    System,
    Hdd,
    Usb,
    External,
    Removable,
    Sd,
    CdRom,
    Network,
    /// <summary>A disk image file.</summary>
    Image,
    /// <summary>An encrypted vault.</summary>
    Vault,
}
