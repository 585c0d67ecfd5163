namespace DataRecoveryPro.App;

/// <summary>What a node of the results tree stands for.</summary>
public enum ResultNodeKind
{
    /// <summary>A folder of the recovered file system.</summary>
    Folder,
    /// <summary>The scanned device.</summary>
    Device,
    /// <summary>A partition or file system on it.</summary>
    Volume,
    /// <summary>Files found by their content alone, outside any folder tree.</summary>
    RawRoot,
    /// <summary>A type of file (photos, documents…).</summary>
    Category,
    /// <summary>Files of one extension.</summary>
    Extension,
    /// <summary>The root of the CCTV footage found.</summary>
    CctvRoot,
    /// <summary>One camera's footage.</summary>
    CctvCamera,
    /// <summary>One day of a camera's footage.</summary>
    CctvDay,
    /// <summary>One recording session.</summary>
    CctvSession,
    /// <summary>A group of footage set aside (damaged, unclassified, duplicates).</summary>
    CctvGroup,
}
