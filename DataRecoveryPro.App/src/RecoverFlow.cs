namespace DataRecoveryPro.App;

/// <summary>The steps of the recovery flow, in the order the stepper shows them.</summary>
public enum RecoverFlow
{
    /// <summary>Choosing the drive, partition or image to scan.</summary>
    SelectDrive,
    /// <summary>Choosing a quick, deep or custom scan.</summary>
    ScanType,
    /// <summary>The scan's progress.</summary>
    Scanning,
    /// <summary>What was found: after the scan, or live while it runs.</summary>
    Results,
    /// <summary>Choosing where the ticked files go.</summary>
    Destination,
    /// <summary>The files being written.</summary>
    Recovering,
    /// <summary>The completion screen.</summary>
    Complete,
}
