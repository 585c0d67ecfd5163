namespace DataRecoveryPro.Core.Imaging;

/// <summary>The container an image of a drive is written in.</summary>
public enum ImageFormat
{
    /// <summary>The drive's bytes as they are, in one file or numbered segments.</summary>
    Raw,

    /// <summary>EnCase / Expert Witness (.E01), compressed and hashed.</summary>
    Ewf,

    /// <summary>A fixed Virtual PC / Hyper-V disk (.vhd).</summary>
    Vhd,

    /// <summary>A fixed Hyper-V disk (.vhdx).</summary>
    Vhdx,

    /// <summary>A fixed VirtualBox disk (.vdi).</summary>
    Vdi,

    /// <summary>A flat VMware disk: a descriptor and its extents (.vmdk).</summary>
    Vmdk,

    /// <summary>
    /// A raw image kept as one segment file that is read back on its own, not through the
    /// opener's search for the rest of a set.
    /// </summary>
    RawSegmented,
}
