namespace DataRecoveryPro.Core.Licensing;

public enum ProductFeature
{
    // Basic
    Scan,
    /// <summary>
    /// Members are grouped by the edition that first offers them; the grouping is only in comments,
    /// not in the values.
    /// </summary>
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

    // The names the screens ask for; each is the feature it stands for, so it needs that
    // feature's edition.
    DriveScanning = DamageOrganizer,
    WholeDeviceScan = ScanDiskImage,
    FilePreviews = Preview,
    Recovery = RecoverFiles,
    ExportRecoveredFiles = RecoverFiles,
    ScanState = SaveScanFile,
    SavedScans = SaveScanFile,
    ResumeScan = SaveScanFile,
    Reports = ExportListing,
    ExportReport = ExportListing,
    SaveReport = ExportListing,
    PdfReports = ExportListing,
    FileTreeReport = ExportListing,
    ImageSaving = DiskImaging,
    IntegrityDiagnostics = DriveTest,
    RaidAssembly = Raid,
    RecoverCctvRecordings = CctvRecovery,
    InspectForensicImage = ForensicImages,
    SectorCopy = DiskClone,
    AdvancedChecksums = Hashing,
    DiskAssessment = DeviceFeedback,
}
