namespace DataRecoveryPro.Core.Organizing.Cctv;

/// <summary>
/// The recorder that wrote the footage, where that can be said.
///
/// Hikvision and Dahua are named because their formats are documented and
/// specificable; every OTHER recorder maker is <see cref="Unknown"/>. That is
/// deliberate, not an omission: a maker is never invented for a recorder we cannot
/// identify, because a confidently wrong brand name is worse than none.
/// </summary>
public enum CctvRecorder
{
    /// <summary>
    /// Unknown is the zero value, so an unset recorder never names a maker.
    /// </summary>
    Unknown,

    Hikvision,
    Dahua,
}
