namespace DataRecoveryPro.Core.Repair;

/// <summary>
/// An entropy decoder frozen at a provisional MCU: the bit reader, the DC
/// predictors left by that MCU, AND the index of that MCU. Every yield site
/// already carries the last two; this struct is simply what the decoder freezes
/// when it hits a boundary (<see cref="ScanOutcome.NeedMore"/>), so a restart
/// can continue without re-walking and re-validating the prefix. The "ABSOLUTE
/// boundary state" the next restart reasons about.
///
/// Carrying <c>Mcu</c> is what keeps a continuation's edge indices absolute:
/// the per-component row arrays are keyed by MCU index, and resetting them per
/// call corrupted adjacency when a restart began past MCU 0.
/// </summary>
internal struct ScanState
{
    /// <summary>
    /// Pos, Bits and Count are the bit reader; all must be frozen and restored together or the
    /// restart reads from the wrong bit.
    /// </summary>
    public int Pos;
    public ulong Bits;
    public int Count;
    public int Mcu;
    /// <summary>
    /// One DC predictor per component, up to four; unused ones stay untouched.
    /// </summary>
    public int Dc0, Dc1, Dc2, Dc3;
}
