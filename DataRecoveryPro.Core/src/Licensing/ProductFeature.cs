/*
 * Features a licence can unlock, grouped under edition heading comments; members take implicit
 * ordinals from zero in declared order.
 */
namespace DataRecoveryPro.Core.Licensing;

public enum ProductFeature
{
    // Basic
    Scan,
    ViewResults,
    Preview,
    RecoverFiles,

    // Professional
    PartitionRecovery,
    SaveScanFile,
    ExportListing,
    DamageOrganizer,
    DiskImaging,
    ScanDiskImage,

    // Enterprise
    DriveHealth,
    DriveDiagnostics,
    DriveTest,
    Raid,
    CctvRecovery,
    ForensicImages,
    DiskClone,
    Hashing,
    WriteBlocker,
    DeviceFeedback,
}
