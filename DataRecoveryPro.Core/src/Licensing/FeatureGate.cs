using System;

namespace DataRecoveryPro.Core.Licensing;

/// <summary>
/// Decides, with no user interface, whether a person may use a feature: whether their
/// licence says so, whether they have only been trying the product, and what to show
/// in place of a feature that is refused.
///
/// A person counts as licensed only while the current licence is activated; with none,
/// the product runs as the free evaluation. Each feature belongs to an edition, and an
/// edition includes every feature of the editions below it.
/// </summary>
public sealed class FeatureGate
{
    public const string LockedAdvice = "Activate with your licence key to unlock it at once — your scan results stay on screen. Or buy a licence on our website.";

    public const string UpgradeToProfessional = "Your licence does not include it. Upgrade to Professional or Enterprise in your account on our website; DRE Pro picks the upgrade up the next time it checks in, and your results stay on screen.";

    public const string UpgradeToEnterprise = "Your licence does not include it. Upgrade to Enterprise in your account on our website; DRE Pro picks the upgrade up the next time it checks in, and your results stay on screen.";

    // The licence it reads per call, so a key typed in this session counts at once without
    // a restart. A test may supply its own.
    private readonly Func<LicenseInfo> _licence;

    public FeatureGate(Func<LicenseInfo> licence)
    {
        ArgumentNullException.ThrowIfNull(licence);
        _licence = licence;
    }

    /// <summary>The gate for the licence this machine holds now.</summary>
    public static FeatureGate ForThisMachine { get; } = new FeatureGate(() => LicenseManager.Instance.Current);

    /// <summary>The license that counts now, or null when there is not one to count.
    /// A lookup that throws counts as no license, and so does any licence while the program
    /// file is not the one the publisher signed (<see cref="Integrity.ProgramIntegrity.Untrusted"/>).</summary>
    private LicenseInfo? Active { get { try { var i = _licence(); return i is { IsActivated: true } && !Integrity.ProgramIntegrity.Untrusted ? i : null; } catch { return null; } } }

    /// <summary>True when there is an activated licence.</summary>
    public bool IsLicensed => Active is not null;

    /// <summary>True while there is no activated licence, which is the free evaluation.</summary>
    public bool IsDemo => !IsLicensed;

    /// <summary>The edition of the activated licence, or null where there is none.</summary>
    public Edition? Edition => Active is { } info ? Editions.Parse(info.Plan) : null;

    /// <summary>True where previews are watermarked, which is in the evaluation.</summary>
    public bool WatermarksPreview => IsDemo;

    /// <summary>True where the feature is unlocked already. A licensed edition allows every
    /// feature of its own edition and those below it; with no licence, only the free
    /// features are allowed.</summary>
    public bool Allows(ProductFeature feature)
        => Edition is { } edition ? Editions.Of(feature) <= edition : IsFree(feature);

    /// <summary>True for a feature that needs no licence at all: a Basic feature other than
    /// recovering files.</summary>
    public static bool IsFree(ProductFeature feature) => Editions.Of(feature) is DataRecoveryPro.Core.Licensing.Edition.Basic && feature != ProductFeature.RecoverFiles;

    /// <summary>What to put before a locked feature. The title names the edition the
    /// feature is part of, and the advice depends on whether the person is evaluating.</summary>
    public LockedText Locked(ProductFeature feature)
    {
        var needed = Editions.Of(feature);
        var inEvaluation = IsDemo;

        var title = needed switch
        {
            DataRecoveryPro.Core.Licensing.Edition.Professional => "Part Of DRE Pro Professional",
            DataRecoveryPro.Core.Licensing.Edition.Basic => feature == ProductFeature.RecoverFiles
                ? "Recovering Files Needs A Licence"
                : "This Needs A Licence",
            _ => "Part Of DRE Pro Enterprise",
        };

        var advice = inEvaluation
            ? LockedAdvice
            : needed == DataRecoveryPro.Core.Licensing.Edition.Professional ? UpgradeToProfessional : UpgradeToEnterprise;

        return new LockedText(title, What(feature), advice, needed, inEvaluation);
    }

    /// <summary>What the refusal says about the feature: what it is and which edition
    /// it comes with.</summary>
    public static string What(ProductFeature feature) => feature switch
    {
        ProductFeature.RecoverFiles => "The free evaluation has scanned the drive and shown you every file it can recover. Saving recovered and repaired files is part of every licence. Nothing has been written.",
        ProductFeature.SaveScanFile => "Saving a scan, and resuming it later without scanning again, comes with Professional and Enterprise.",
        ProductFeature.ExportListing => "Exporting what was found as a report or a web page comes with Professional and Enterprise.",
        ProductFeature.DamageOrganizer => "The Damage File Organizer, which sorts recovered files by their condition and repairs what it can, comes with Professional and Enterprise.",
        ProductFeature.DiskImaging => "Creating a disk image, a complete copy of a drive, comes with Professional and Enterprise. Nothing has been written.",
        ProductFeature.ScanDiskImage => "Scanning a disk image instead of a drive comes with Professional and Enterprise.",
        ProductFeature.DriveHealth => "Drive Health, with the drive's S.M.A.R.T. readings, comes with Professional and Enterprise.",
        ProductFeature.DriveDiagnostics => "Drive Check and Partition Information come with Professional and Enterprise.",
        ProductFeature.DriveTest => "Write Test, which tests a drive end to end and reports its read errors, comes with Professional and Enterprise.",
        ProductFeature.Raid => "RAID recovery, which puts arrays and volume sets together from their disks, comes with Enterprise.",
        ProductFeature.CctvRecovery => "Recovering CCTV recordings (Dahua .dav and raw H.264 and H.265 streams) comes with Enterprise. They stay listed and are not saved; the other files you chose are recovered.",
        ProductFeature.ForensicImages => "Opening forensic evidence files (E01) and memory images comes with Enterprise. Raw images, virtual disks and Apple disk images open with Professional.",
        ProductFeature.DiskClone => "Cloning a disk, and moving Windows to a new drive, comes with Enterprise. Nothing has been written.",
        ProductFeature.Hashing => "Hash & Verify, and MD5, SHA-1 and SHA-512 checksums for disk images, come with Enterprise. Professional records SHA-256.",
        ProductFeature.WriteBlocker => "The write blocker comes with Enterprise.",
        _ => "This is part of the full version.",
    };
}
