namespace DataRecoveryPro.Core.Licensing
{
    /// <summary>What stands between one kind of paid user and the next.</summary>
    /// <remarks>
    /// A plan carries one of these words, and everything else here is bookkeeping around
    /// them: which plan a feature belongs under, how a feature is spelt as a code, which
    /// feature a screen needs, and which plan an unknown or blank plan name stands for.
    /// </remarks>
    /// <example>
    /// <code>
    /// Editions.ProductName(Edition.Professional);      // "DRE Pro Professional"
    /// Editions.Of(ProductFeature.SaveScanFile);         // Professional
    /// Editions.Of(ProductFeature.DiskClone);            // Enterprise
    /// </code>
    /// </example>
    public static class Editions
    {
        /// <summary>
        /// The plan a feature belongs under - and the comparison that decides what a user
        /// may do is a straight one between these two, which is what keeps the ladder a
        /// ladder: a plan either includes the plan below it or it is not a plan.
        /// </summary>
        /// <remarks>
        /// Scanning, viewing, previewing and recovering files and partitions is Basic.
        /// Saving and exporting scans, organizing damaged files, imaging and the drive
        /// tools are Professional. Everything after that - RAID, CCTV, forensic images,
        /// cloning, hashing, write-blocking and device feedback - is Enterprise.
        /// </remarks>
        public static Edition Of(ProductFeature feature) =>
            (int)feature switch
            {
                >= (int)ProductFeature.Scan and <= (int)ProductFeature.PartitionRecovery => Edition.Basic,
                >= (int)ProductFeature.SaveScanFile and <= (int)ProductFeature.DriveTest => Edition.Professional,
                _                                    => Edition.Enterprise,
            };

        /// <summary>
        /// The feature's code - lowercase words joined by hyphens.
        /// </summary>
        public static string Code(ProductFeature feature) => feature switch
        {
            ProductFeature.Scan              => "scan",
            ProductFeature.ViewResults       => "results",
            ProductFeature.Preview           => "preview",
            ProductFeature.RecoverFiles      => "recover-files",
            ProductFeature.PartitionRecovery => "partition-recovery",
            ProductFeature.SaveScanFile      => "save-resume-scan",
            ProductFeature.ExportListing     => "export-listing",
            ProductFeature.DamageOrganizer   => "damage-file-organizer",
            ProductFeature.DiskImaging       => "create-disk-image",
            ProductFeature.ScanDiskImage     => "scan-disk-image",
            ProductFeature.DriveHealth       => "drive-health",
            ProductFeature.DriveDiagnostics  => "drive-diagnostics",
            ProductFeature.DriveTest         => "drive-test",
            ProductFeature.Raid              => "raid",
            ProductFeature.CctvRecovery      => "cctv",
            ProductFeature.ForensicImages    => "forensic-images",
            ProductFeature.DiskClone         => "clone-migrate",
            ProductFeature.Hashing           => "hashing",
            ProductFeature.WriteBlocker      => "write-blocker",
            ProductFeature.DeviceFeedback    => "device-feedback",
            _ => throw new ArgumentOutOfRangeException(nameof(feature), feature, null),
        };

        /// <summary>Unknown or missing means Professional.</summary>
        public static Edition Parse(string? plan) => plan?.Trim().ToLowerInvariant() switch
        {
            "basic" => Edition.Basic,
            "enterprise" => Edition.Enterprise,
            _ => Edition.Professional,
        };

        /// <summary>The product's name for an edition.</summary>
        public static string ProductName(Edition edition) => "DRE Pro " + edition;

        /// <summary>
        /// The feature a screen needs - the one place that decides which screens a
        /// user's plan switches off, so every screen gates by the same rule. Null for a
        /// screen that needs none.
        /// </summary>
        public static ProductFeature? ForPage(string page) => page switch
        {
            "LostPartitions"  => ProductFeature.PartitionRecovery,
            "Raid"            => ProductFeature.Raid,
            "ImageRecovery"   => ProductFeature.ScanDiskImage,
            "Organizer"       => ProductFeature.DamageOrganizer,
            "Cctv"            => ProductFeature.CctvRecovery,
            "Sessions"        => ProductFeature.SaveScanFile,
            "Export"          => ProductFeature.ExportListing,
            "Health"          => ProductFeature.DriveHealth,
            // Both pages sit behind the diagnostics feature.
            "Diagnose" or "Partitions" => ProductFeature.DriveDiagnostics,
            "WriteTest"       => ProductFeature.DriveTest,
            "Image"           => ProductFeature.DiskImaging,
            "Clone"           => ProductFeature.DiskClone,
            "Hash"            => ProductFeature.Hashing,
            "WriteBlock"      => ProductFeature.WriteBlocker,
            "DeviceFeedback"  => ProductFeature.DeviceFeedback,
            _                 => null,
        };

        /// <summary>
        /// Whether an extension is one of the recording formats a DVR or camera system
        /// writes - .dav and the raw .h264/.h265/.hevc streams.
        /// </summary>
        public static bool IsCctvRecording(string extension)
        {
            // A null extension gives null here and so false. Any leading dots are dropped and case
            // is ignored, so ".DAV" matches.
            var e = extension?.TrimStart('.').ToLowerInvariant();
            // The bare "264" and "265" extensions count as well.
            return e is "dav" or "h264" or "h265" or "264" or "265" or "hevc";
        }

        /// <summary>
        /// Whether a detected format is an EnCase, SMART or memory image.
        /// </summary>
        public static bool IsForensicImageFormat(string format) => format is not null &&
            (format.StartsWith("EnCase", StringComparison.Ordinal) || format.StartsWith("SMART", StringComparison.Ordinal) ||
             format.Contains("Memory Image", StringComparison.Ordinal));
    }
}
