namespace DataRecoveryPro.App.ViewModels;

/// <summary>Which entries the Folder Tree shows.</summary>
public enum FileTreeFilter
{
    All,
    /// <summary>Entries that still stand in the file system.</summary>
    LiveOnly,
    /// <summary>Deleted entries only.</summary>
    DeletedOnly,
    /// <summary>Deleted entries whose data can still be read back.</summary>
    RecoverableOnly,
}
