namespace DataRecoveryPro.Core.FileSystems;

/// <summary>The width of a FAT volume's allocation-table entries, fixed by its cluster count.</summary>
public enum FatKind
{
    Fat12,
    Fat16,
    Fat32,
}
