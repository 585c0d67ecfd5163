namespace DataRecoveryPro.Core.Reporting;

/// <summary>
/// A partition on the disk that was found but not read: its node in the tree, its number, where
/// it lies, what kind the partition table calls it, and why it was not read.
/// </summary>
public sealed record FileTreeUnreadPartition(
    FileTreeNode Node, int Number, long StartOffset, long Length, string? TypeName, FileTreeDiagnosis Diagnosis);
