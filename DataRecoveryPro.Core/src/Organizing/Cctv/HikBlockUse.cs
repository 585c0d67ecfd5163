using System.Buffers.Binary;

namespace DataRecoveryPro.Core.Organizing.Cctv;

/// <summary>
/// What a Hikvision block is FOR, which is a different question from whether it is
/// intact. <see cref="Footage"/> is the only use that carries picture; the other two
/// are decoy blocks the recorder writes around the footage.
/// </summary>
public enum HikBlockUse
{
    /// <summary>
    /// Footage is the zero value; Empty and RecorderData describe what a block holds, and neither
    /// reports damage.
    /// </summary>
    Footage,

    /// <summary>
    /// The frame is all scalar fields and no frame buffer: a block the recorder wrote
    /// that holds nothing picture-like. Reported as such, not as damage.
    /// </summary>
    Empty,

    /// <summary>The frame is one the recorder keeps for itself, not camera footage.</summary>
    RecorderData,
}
