namespace DataRecoveryPro.Core.Organizing;

/// <summary>
/// How <see cref="FileOrganizer"/> arranges the folder it writes.
///
/// The enum values are the SETTINGS section's numbers and must not change:
/// they are persisted, and a reordering would silently move everyone on to a
/// different layout.
/// </summary>
public enum OrganizeLayout
{
    /// <summary>Each file's name with the image's own name under it.</summary>
    SourceTree = 0,

    /// <summary>By condition only: the folder someone opens after a rescue.</summary>
    ByCondition = 1,

    /// <summary>By condition, then by kind of picture inside it.</summary>
    ByConditionAndKind = 2,
}
