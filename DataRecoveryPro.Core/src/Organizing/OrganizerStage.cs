namespace DataRecoveryPro.Core.Organizing;

/// <summary>
/// How far a file has got through the stages the organizer records.
///
/// The Organizer's honesty bar is that a stage is a report, never a promise:
/// <see cref="Repaired"/> means a repair routine ran and reported success, and
/// only <see cref="Validated"/> means something checked the result.
/// </summary>
public enum OrganizerStage
{
    /// <summary>
    /// A file moves from Detected toward Validated; NotRepairable ends that path instead of
    /// reaching Validated.
    /// </summary>
    Detected,
    Reconstructed,
    Repaired,

    /// <summary>Copied under the extension its content calls for, and the copy not found healthy under it.</summary>
    Renamed,
    Validated,
    NotRepairable,
}
