namespace DataRecoveryPro.Core.Devices.Identity;

/// <summary>The vendor command set, if any, a USB bridge uses to carry NVMe admin commands.</summary>
public enum NvmeBridgeProtocol
{
    None,
    /// <summary>ASMedia ASM236x: vendor CDB 0xE6.</summary>
    Asmedia,
    /// <summary>Realtek RTL92x0: vendor CDB 0xE4.</summary>
    Realtek,
}
