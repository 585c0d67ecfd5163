namespace DataRecoveryPro.Core.Diagnosis;

/// <summary>What a drive seems to be, as a diagnosis concludes it.</summary>
public enum DriveCondition
{
    /// <summary>Working normally.</summary>
    Healthy,

    /// <summary>It reads, but holds no partition a file system can be read from.</summary>
    NoUsableVolume,

    /// <summary>A partition is there, but its file system does not read (RAW).</summary>
    RawVolume,

    /// <summary>The partition table is damaged.</summary>
    DamagedPartitionTable,

    /// <summary>Reads fail: the drive is failing.</summary>
    ReadErrors,

    /// <summary>The drive does not answer at all.</summary>
    NotResponding,

    /// <summary>The drive could not be read, and nothing says why.</summary>
    NotReadable,

    /// <summary>The drive refuses writes.</summary>
    WriteProtected,

    /// <summary>The capacity the drive reports does not look real.</summary>
    SuspectCapacity,

    /// <summary>Reading had to stop: the drive went slow or silent.</summary>
    Unstable,

    /// <summary>The drive's own health report warns.</summary>
    HealthWarning,

    /// <summary>The drive is failing.</summary>
    Failing,

    /// <summary>The signs point to a mechanical fault.</summary>
    MechanicalFault,

    /// <summary>The data on the drive is at risk.</summary>
    DataAtRisk,

    /// <summary>The signs point to the drive's electronics.</summary>
    ElectronicsSuspected,
}
