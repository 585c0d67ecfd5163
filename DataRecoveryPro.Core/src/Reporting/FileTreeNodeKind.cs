/*
 * Kinds of file tree node; Entry is zero and the default.
 */
namespace DataRecoveryPro.Core.Reporting;

public enum FileTreeNodeKind
{
    Entry,
    Volume,
    Disk,
    LostAndFound,
    UnreadPartition,
}
