namespace DataRecoveryPro.Core.Organizing.Cctv;

/// <summary>
/// What put a file into the CCTV group. The weakest kind of evidence is a
/// name - which is exactly why a file recognized that way is reported as
/// <see cref="CctvLayout.FileSystem"/> rather than as recorder format.
/// </summary>
public enum CctvEvidence
{
    /// <summary>
    /// None is the zero value: nothing yet grouped the file as CCTV footage.
    /// </summary>
    None,

    /// <summary>
    /// The file merely carries a recorder's usual name. Enough to group it
    /// for a human, and never enough to claim the file is recorder
    /// footage: it might be a copy, or someone else's export.
    /// </summary>
    FileName,

    /// <summary>
    /// What the recorder itself keeps about its own footage - the index
    /// files named in the code, which need not be video at all.
    /// </summary>
    RecorderIndex,

    /// <summary>
    /// The recorder's own container FORMAT, found by signature - the
    /// HIKSTRM control stream. This one does justify claiming recorder
    /// format: the bytes, not just the name, say where the file came from.
    /// </summary>
    RecorderStream,
}
