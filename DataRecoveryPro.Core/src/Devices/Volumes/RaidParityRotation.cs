namespace DataRecoveryPro.Core.Devices.Volumes;

/// <summary>
/// The parity rotation a user picks for a RAID-5/6 definition, in the names the builder shows.
/// The DDF rotations come last: a definition tests <c>Rotation &gt;= DdfParityZeroRestart</c> to
/// tell them from the md ones.
/// </summary>
public enum RaidParityRotation
{
    LeftAsymmetric,
    RightAsymmetric,
    LeftSymmetric,
    RightSymmetric,
    ParityFirst,
    ParityLast,
    DdfParityZeroRestart,
    DdfParityNRestart,
    DdfParityNContinue,
}
