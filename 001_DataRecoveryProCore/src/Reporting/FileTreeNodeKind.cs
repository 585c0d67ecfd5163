namespace DataRecoveryPro.Core.Reporting;

public enum FileTreeNodeKind
{
    /// <summary>
    /// Entry is the zero value; the other kinds are containers rather than files.
    /// </summary>
    Entry,
    Volume,
    Disk,
    LostAndFound,
    UnreadPartition,

    // The same kinds under the names the folder-tree page gives them.
    Device = Disk,
    Partition = UnreadPartition,
}
