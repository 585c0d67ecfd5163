namespace DataRecoveryPro.Core.Organizing.Cctv;

/// <summary>
/// Where the footage is, which decides what repair can even mean.
///
/// The discriminations that matter: <see cref="FileSystem"/> footage is an ordinary
/// volume and repairs as itself; <see cref="RecorderFormat"/> footage lives inside the
/// recorder's own container and needs the container parsed first, so it cannot be
/// honestly reported as repaired until that exists; <see cref="Unrecognised"/> means
/// this build cannot say how the footage is organised - reported plainly rather than
/// guessed at.
/// </summary>
public enum CctvLayout
{
    /// <summary>
    /// Only FileSystem footage can be repaired as itself; RecorderFormat needs the container parsed
    /// first, and Unrecognised is never guessed into either of the other two.
    /// </summary>
    FileSystem,
    RecorderFormat,
    Unrecognised,
}
