namespace DataRecoveryPro.Core.Organizing;
using System.Collections.Generic;
using Scanning;

/// <summary>
/// One file's outcome: a new path when it was copied or moved, an error when it failed, and neither
/// when it was not handled.
/// </summary>
public sealed record OrganizedFile(FileInspection File, string? NewPath, string? Error)
{
    /// <summary>Copied or moved without an error.</summary>
    public bool Done => Error is null && NewPath is not null;
}

/// <summary>One repair step on a file: the stage, a note, the copies it made, and the check of the result.</summary>
public sealed record RepairAttempt(FileInspection File, OrganizerStage Stage, string Note,
                                   IReadOnlyList<string> Copies, FileInspection Check)
{
    /// <summary>A step that made no copy, so there is nothing checked.</summary>
    public RepairAttempt(FileInspection File, OrganizerStage Stage, string Note)
        : this(File, Stage, Note, [], null!)
    {
    }
}
