namespace DataRecoveryPro.Core.Recovery;

/// <summary>What the drive of a recovery session was, as the session recorded it when its scan ended.</summary>
public enum RecoveryRecordKind
{
    /// <summary>A drive or image whose files were found on it.</summary>
    Drive,

    /// <summary>A recorder's drive (a CCTV or DVR disk): what it holds was recorded onto it.</summary>
    RecordedDrive,
}
