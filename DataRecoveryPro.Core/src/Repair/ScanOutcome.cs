namespace DataRecoveryPro.Core.Repair;

/// <summary>
/// How an entropy-decode attempt ended - the small state machine behind
/// one-pass autonomous marker recovery (<c>BaselineMarkerRecoverer</c>).
///
/// <see cref="NeedMore"/> is only legal once at least one MCU has been
/// committed: the caller freezes a provisional-boundary state and restarts
/// on bytes that extend past the next marker. <see cref="Broken"/> anywhere
/// means the candidate is disproved. <see cref="Complete"/> means exactly the
/// image's MCU count was committed and the scan ended at end of data without
/// needing bytes beyond it.
/// </summary>
internal enum ScanOutcome
{
    /// <summary>
    /// NeedMore before any committed MCU is not a legal result.
    /// </summary>
    NeedMore,

    Complete,
    Broken,
}
