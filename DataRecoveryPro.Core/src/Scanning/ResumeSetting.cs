namespace DataRecoveryPro.Core.Scanning;

/// <summary>
/// User-facing scan settings recorded for a resume check (see
/// DESIGN_SPEC.md section 4). None of these ever changes which image the saved
/// state points at - only whether, and how, resuming makes sense.
/// </summary>
public enum ResumeSetting
{
    /// <summary>
    /// Each setting can change whether resuming makes sense, never which image the saved state
    /// points at.
    /// </summary>
    Mode,
    Categories,
    IncludeExistingFiles,
    SignaturesOnly,
    CommonTypesOnly,
    SectorAlignedCarving,
    PathScope,
}
