namespace DataRecoveryPro.App.ViewModels;

/// <summary>What the Clone &amp; Migrate page copies, and to what.</summary>
public enum CloneMode
{
    /// <summary>Windows and its partitions onto another disk, resized to fit.</summary>
    MigrateSystem,
    /// <summary>Every partition onto another disk.</summary>
    WholeDisk,
    /// <summary>The partitions into an image file.</summary>
    ImageFile,
    /// <summary>Sector for sector into an image file.</summary>
    ExactToImage,
    /// <summary>Sector for sector onto another disk.</summary>
    ExactToDisk,
}
