/*
 * Presents one scan target as a bindable row and card for the drive picker, with every caption,
 * icon, brush key and usage figure derived on each read from the target, the attached disk and the
 * matching volume. The constructor fixes the target and key and leaves the summary fields empty.
 * Attach later links a disk snapshot, looks up the volume by drive letter and raises change
 * notifications for the properties that read them. Until Attach runs, Disk and Volume are null and
 * every property falls back to target-only text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataRecoveryPro.App.Controls;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Devices.Volumes;
using DataRecoveryPro.Core.Safety;
using L = DataRecoveryPro.App.Localization.Loc;
namespace DataRecoveryPro.App
{
    /// <summary>
    /// Apart from the three selection flags, nothing here is stored; values are rebuilt on each
    /// access, so a change to Target, Disk or Volume shows up once the matching notification is
    /// raised.
    /// </summary>
    public sealed class VolumeChoice : ObservableObject
    {
        bool _isIncludedInSelection;
        bool _isSelected;
        bool _isImagingSource;

        /// <summary>
        /// The summary fields start empty rather than null, so HasContainedSegments, RowNote and
        /// FileSystemColumnText can read Count and Length before any nesting data is set.
        /// </summary>
        public VolumeChoice(ScanTarget target)
        {
            Target = target;
            ContainedSegments = Array.Empty<PartitionSegment>();
            ContainedSummary = "";
            PartitionCountLabel = "";
            // Key is computed once here and never changes, even when Attach is later called with
            // another disk.
            Key = ScanTargets.KeyFor(target);
        }

        public ScanTarget Target { get; }
        public PhysicalDisk? Disk { get; private set; }
        public VolumeOnDisk? Volume { get; private set; }
        public bool IsIncludedInSelection { get => _isIncludedInSelection; internal set => Set(ref _isIncludedInSelection, value); }

        /// <summary>
        /// False until a disk is attached; otherwise a memory card flag, solid-state media or an SD
        /// bus each count.
        /// </summary>
        public bool IsFlashMedia => Disk is { } d && (d.IsMemoryCard || d.Media == MediaKind.SolidState || d.Bus == StorageBus.Sd);
        /// <summary>
        /// An SD bus counts as a card even when the disk does not set its card flag.
        /// </summary>
        public bool IsMemoryCard => Disk?.IsMemoryCard == true || Disk?.Bus == StorageBus.Sd;
        public string FlashMediaAdvice => IsMemoryCard
            ? "Was this card formatted in a camera or phone and then used again? A format only clears the index, so a Deep Scan usually finds the old photos. But every new photo taken since has overwritten some of them for good. Stop using the card now, scan it from here, and save what comes back to your computer, never to the card."
            : "Nothing is written to this drive by a scan. If the files were deleted recently, Quick Scan finds them with their names. If the drive was formatted or the files are not listed, run a Deep Scan. Do not copy anything new onto it until you have what you need.";

        public bool IsSelected
        {
            get => _isSelected;
            set => Set(ref _isSelected, value);
        }

        public bool IsImagingSource
        {
            get => _isImagingSource;
            set => Set(ref _isImagingSource, value);
        }

        /// <summary>
        /// Raises the flash-media properties first, then resolves Volume and raises the properties
        /// that read Disk or Volume. A new property that depends on either should be raised here
        /// too, or it keeps the value it had before the disk was attached.
        /// </summary>
        internal void Attach(PhysicalDisk? disk)
        {
            Disk = disk;
            Raise(nameof(IsFlashMedia));
            Raise(nameof(IsMemoryCard));
            Raise(nameof(FlashMediaAdvice));
            // Only targets with a drive letter get a volume; the letter is matched
            // case-insensitively, and no match leaves Volume null, which turns off HasUsage.
            Volume = Target.DriveLetter.Length > 0 && disk != null
                ? disk.Volumes.FirstOrDefault(v => string.Equals(v.DriveLetter, Target.DriveLetter, StringComparison.OrdinalIgnoreCase))
                : null;
            Raise(nameof(IconKind));
            Raise(nameof(CardTitle));
            Raise(nameof(CardSubtitle));
            Raise(nameof(FreeText));
            Raise(nameof(UsedFraction));
            Raise(nameof(HasUsage));
            Raise(nameof(TypeText));
            Raise(nameof(HealthText));
            Raise(nameof(HealthBrushKey));
            Raise(nameof(CapacityLine));
            Raise(nameof(UsageLine));
            Raise(nameof(UsageBrushKey));
            Raise(nameof(CardInfoLine));
            Raise(nameof(UsedPercentText));
            Raise(nameof(FileSystemShort));
        }

        /// <summary>
        /// An empty letter is rejected first; if the SystemDrive variable is unset, the comparison
        /// with null is simply false.
        /// </summary>
        bool IsSystemDrive => Target.DriveLetter.Length > 0
            && string.Equals(Target.DriveLetter, Environment.GetEnvironmentVariable("SystemDrive"), StringComparison.OrdinalIgnoreCase);

        public bool IsVolumeSet => Target.Kind == ScanTargetKind.VirtualVolume;
        public bool IsVolumeSetMember => Target.IsVolumeSetMember;

        /// <summary>
        /// The first line always appears and ends with the target size. Lines for the array offset,
        /// members, excluded source disks and the translated note are added only when there is data
        /// for them. The result is empty when the target has no volume set.
        /// </summary>
        public string VolumeSetSummary
        {
            get
            {
                var set = Target.VolumeSet;
                if (set == null) return "";

                var lines = new List<string>
                {
                    $"{set.TechnologyText} · {set.LayoutText} · {set.MembersText} · {set.StateText} · {SizeText}",
                };
                if (Target.IsArrayPartition)
                {
                    lines.Add(L.F("One partition of the assembled array, starting {0} into it.",
                        DestinationGuard.FormatBytes(Target.StartOffset)));
                }
                if (set.Members.Count > 0)
                {
                    lines.Add(L.F("Members: {0}",
                        string.Join("; ", set.Members.Select(m => m.Device + " — " + m.Role))));
                }
                if (Target.SourceDiskNumbers.Count > 0)
                {
                    lines.Add(L.F("Recovered files cannot be saved to any of these disks: {0}.",
                        string.Join(", ", Target.SourceDiskNumbers.Select(n => L.F("Disk {0}", n)))));
                }
                if (Target.Note.Length > 0) lines.Add(Note);
                return string.Join("\n", lines);
            }
        }

        /// <summary>
        /// Vault, image and volume-set targets get fixed icons; other kinds use the disk icon when
        /// attached and otherwise choose only between system and hard disk.
        /// </summary>
        public DriveIconKind IconKind => Target.Kind switch
        {
            ScanTargetKind.Vault => DriveIconKind.Vault,
            ScanTargetKind.ImageFile => DriveIconKind.Image,
            ScanTargetKind.VirtualVolume => DriveIconKind.Hdd,
            _ => Disk != null ? DriveIcon.For(Disk, IsSystemDrive) : (IsSystemDrive ? DriveIconKind.System : DriveIconKind.Hdd),
        };

        /// <summary>
        /// Technology names that are product names stay untranslated; the generic ones go through
        /// L.T, and an unknown or missing technology reads as a volume set.
        /// </summary>
        public string TypeText => Target.Kind switch
        {
            ScanTargetKind.Vault => L.T("Vault"),
            ScanTargetKind.ImageFile => L.T("Image"),
            ScanTargetKind.VirtualVolume => Target.VolumeSet?.Technology switch
            {
                VolumeTechnology.LinuxMdRaid => "Linux RAID",
                VolumeTechnology.LinuxLvm => "LVM",
                VolumeTechnology.DynamicDisk => L.T("Dynamic Volume"),
                VolumeTechnology.StorageSpaces => "Storage Spaces",
                VolumeTechnology.IntelRst => L.T("Configured RAID"),
                VolumeTechnology.Btrfs => "Btrfs",
                VolumeTechnology.Zfs => "ZFS",
                VolumeTechnology.HardwareRaid => L.T("Hardware RAID (DDF)"),
                _ => L.T("Volume Set"),
            },
            _ => Disk != null ? DriveDescription.TypeText(Disk) : L.T("Disk"),
        };

        /// <summary>
        /// Differs from CardTitle only for an entire disk whose attached snapshot has no model; the
        /// size is prefixed only when it is known and above zero.
        /// </summary>
        public string ReportTitle => Target.Kind == ScanTargetKind.WholeDisk
            && Disk is { Model: null or "" }
            ? L.F("Entire Disk · {0}", (Disk.SizeInBytes is > 0 ? DestinationGuard.FormatBytes(Disk.SizeInBytes.Value) + " " : "")
                + DriveDescription.TypeText(Disk))
            : CardTitle;

        /// <summary>
        /// Arms are tried in order, so array partitions take the second arm whatever their kind.
        /// For the title "Partition 1 (NTFS) — On md0", " (" comes before " — On ", giving "md0 · "
        /// followed by the partition name built from "Partition 1". The plain partition arm needs
        /// FileSystemShort, which reads CardSubtitle rather than this property, so the two do not
        /// call each other.
        /// </summary>
        public string CardTitle => Target.Kind switch
        {
            ScanTargetKind.Vault or ScanTargetKind.ImageFile => Target.Title,
            _ when Target.IsArrayPartition =>
                Target.Title.LastIndexOf(" — On ", StringComparison.Ordinal) is var i and > 0
                && Target.Title.IndexOf(" (", StringComparison.Ordinal) is var p and > 0 && p < i
                ? Target.Title[(i + " — On ".Length)..] + " · " + DriveDescription.PartitionName(Target.Title[..p])
                : DriveDescription.TargetTitle(Target.Title),
            ScanTargetKind.VirtualVolume =>
                Target.Title is var t && t.IndexOf(" — ", StringComparison.Ordinal) is var j and > 0
                    ? t[..j]
                    : t,
            ScanTargetKind.WholeDisk when Disk?.Model is { Length: > 0 } model
                => L.F("Entire Disk · {0}", model),
            ScanTargetKind.WholeDisk => Target.Title,
            _ when Target.DriveLetter.Length > 0 =>
                (!string.IsNullOrWhiteSpace(Volume?.Label) ? Volume!.Label
                 : IconKind switch {
                     DriveIconKind.Usb => L.T("USB Drive"),
                     DriveIconKind.Sd => L.T("Memory Card"),
                     DriveIconKind.External => L.T("External Drive"),
                     _ => L.T("Local Disk"),
                 }) + " (" + Target.DriveLetter + ")",
            _ when Target.Title.IndexOf(" (", StringComparison.Ordinal) is var paren and > 0
                && Target.Title.StartsWith("Partition ", StringComparison.Ordinal)
                && FileSystemShort.Length > 0
                => DriveDescription.PartitionName(Target.Title[..paren]) + " · " + FileSystemShort,
            _ => Target.Title is var title && title.LastIndexOf(" — ", StringComparison.Ordinal) is var dash and > 0
                ? DriveDescription.TargetTitle(title[..dash])
                : DriveDescription.TargetTitle(title),
        };

        /// <summary>
        /// Prefers the volume's file system, then a file system found on a device without a
        /// partition table, then the localized detail text.
        /// </summary>
        public string CardSubtitle => Volume?.FileSystem is { Length: > 0 } fs ? fs
            : Target.DeviceFileSystem is var devFs && devFs != null ? L.F("{0} · No Partition Table", devFs)
            : DetailText(Target.Detail);

        /// <summary>
        /// Maps the fixed English detail phrases shared with the core to localized text. For "12
        /// Partitions" the count is parsed with the invariant culture and put into the localized
        /// plural. Other details are split on " · " and translated piece by piece; a piece starting
        /// with "Unlocked" keeps its suffix after the translated word, except the exact "Unlocked
        /// By DRE Pro", which goes through L.S like any other piece.
        /// </summary>
        static string DetailText(string detail)
        {
            if (detail == "1 Partition") return L.T("1 Partition");
            if (detail == "No Partition Table Found") return L.T("No Partition Table Found");
            var m = System.Text.RegularExpressions.Regex.Match(detail, @"^(\d+) Partitions$");
            if (m.Success) return L.F("{0} Partitions", int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture));
            return string.Join(" · ", detail.Split(" · ").Select(piece =>
                piece == "Locked" ? L.T("Locked")
                : piece.StartsWith("Unlocked", StringComparison.Ordinal) && piece != "Unlocked By DRE Pro"
                    ? L.T("Unlocked") + piece["Unlocked".Length..]
                : L.S(piece)));
        }

        /// <summary>
        /// Keeps the subtitle up to its first " — "; with no dash, or a dash at the very start, the
        /// whole subtitle is returned.
        /// </summary>
        public string FileSystemShort
        {
            get
            {
                var s = CardSubtitle;
                var dash = s.IndexOf(" — ", StringComparison.Ordinal);
                return dash > 0 ? s[..dash] : s;
            }
        }
        /// <summary>
        /// Blank parts and the "—" placeholder are dropped, so a missing file system leaves just
        /// the type without a stray separator.
        /// </summary>
        public string CardInfoLine => string.Join(" · ", new[] { FileSystemShort, TypeText }.Where(t => !string.IsNullOrWhiteSpace(t) && t != "—"));

        /// <summary>
        /// UsedFraction 0.456 formats as "46% Used"; without usage data, the size is shown instead.
        /// </summary>
        public string UsedPercentText => HasUsage ? L.F("{0:0}% Used", UsedFraction * 100) : SizeText;

        public bool IsWholeDisk => Target.Kind == ScanTargetKind.WholeDisk;
        public bool CanRemove => Target.Kind is ScanTargetKind.Vault or ScanTargetKind.ImageFile;
        public IReadOnlyList<PartitionSegment> ContainedSegments { get; internal set; }
        public bool HasContainedSegments => ContainedSegments.Count > 0;
        public string ContainedSummary { get; internal set; }
        public string PartitionCountLabel { get; internal set; }

        /* Set when this row follows a disk it lives on. */
        public bool IsNested { get; internal set; }
        public bool IsLastNested { get; internal set; }

        /// <summary>
        /// Entire-disk rows show their partition count in this column once one is set; every other
        /// row shows the short file system.
        /// </summary>
        public string FileSystemColumnText => IsWholeDisk && PartitionCountLabel.Length > 0
            ? PartitionCountLabel
            : FileSystemShort;

        /// <summary>
        /// The first matching role wins: a volume set shows members and layout, a set member names
        /// its set, an entire disk shows its contents or a full-sweep note, and a letterless volume
        /// explains where it is read from.
        /// </summary>
        public string RowNote =>
            IsVolumeSet ? Target.VolumeSet?.MembersText + " · " + Target.VolumeSet?.LayoutText
            : IsVolumeSetMember ? Target.MemberOf
            : IsWholeDisk ? ContainedSummary.Length > 0
                ? ContainedSummary : L.T("Every Sector, End To End")
            : IsLetterless ? L.T("No drive letter · Scanned directly from the disk")
            : "";
        public bool HasRowNote => RowNote.Length > 0;

        /// <summary>
        /// Only drive-letter targets without a letter count, not whole disks, images or sets.
        /// </summary>
        public bool IsLetterless => Target.Kind == ScanTargetKind.DriveLetter && Target.DriveLetter.Length == 0;

        /// <summary>
        /// Picks an English key and translates it. The system drive is tested before the
        /// entire-disk case, so a whole disk is never labelled Windows only because of its letter.
        /// </summary>
        public string RoleText => L.T(
            IsVolumeSet ? (Target.VolumeSet?.StateText ?? "Volume Set")
            : IsSystemDrive ? "Windows"
            : IsWholeDisk ? (IsVolumeSetMember ? "Entire Disk · Set Member" : "Entire Disk")
            : IsVolumeSetMember ? "Set Member"
            : IsLetterless ? "Hidden"
            : "Mounted");

        /// <summary>
        /// Unlike RoleText, the entire-disk test comes before the system-drive test, so a letter on
        /// a whole-disk row never gives it the primary brush.
        /// </summary>
        public string RoleBrushKey =>
            IsVolumeSet ? VolumeSetBrushKey
            : IsWholeDisk ? "InfoBrush"
            : IsSystemDrive ? "PrimaryBrush"
            : IsVolumeSetMember ? "InfoBrush"
            : IsLetterless ? "TextTertiaryBrush"
            : "SuccessBrush";

        /// <summary>
        /// A set that cannot be assembled reads as danger, a partial or degraded one as warning;
        /// anything else, including a missing set, reads as success.
        /// </summary>
        string VolumeSetBrushKey
        {
            get
            {
                var set = Target.VolumeSet;
                if (set is { CanAssemble: false }) return "DangerBrush";
                return set is { IsPartial: true } or { IsDegraded: true } ? "WarningBrush" : "SuccessBrush";
            }
        }

        /// <summary>
        /// Volume sets show their multi-line summary; other rows join only the non-empty lines and
        /// put the note after a blank line.
        /// </summary>
        public string RowToolTip
        {
            get
            {
                return IsVolumeSet
                    ? DisplayText + "\n" + VolumeSetSummary
                    : string.Join("\n",
                        new[]
                        {
                            DisplayText,
                            CardSubtitle,
                            IsVolumeSetMember ? L.F("Member Of A Volume Set: {0}", Target.MemberOf) : "",
                        }.Where(s => s.Length > 0)) + (HasNote ? "\n\n" + Note : "");
            }
        }

        /// <summary>
        /// Needs a positive size and a known free count, which keeps UsedFraction from dividing by
        /// zero.
        /// </summary>
        public bool HasUsage => Volume is { SizeInBytes: > 0, FreeBytes: not null };

        /// <summary>
        /// Size 100 with 25 free gives 0.75; a free count larger than the size would come out
        /// negative and is clamped to 0.
        /// </summary>
        public double UsedFraction => HasUsage
            ? Math.Clamp((double)(Volume!.SizeInBytes!.Value - Volume.FreeBytes!.Value) / Volume.SizeInBytes!.Value, 0, 1)
            : 0;

        /// <summary>
        /// With no usage data the text says what kind of target this is; a lettered volume without
        /// figures shows "—".
        /// </summary>
        public string FreeText => HasUsage
            ? L.F("{0} Free", DestinationGuard.FormatBytes(Volume!.FreeBytes!.Value))
            : Target.Kind switch
            {
                ScanTargetKind.WholeDisk => L.T("Entire Device"),
                ScanTargetKind.Vault => L.T("Recovery Vault"),
                ScanTargetKind.ImageFile => L.T("Disk Image File"),
                ScanTargetKind.VirtualVolume => L.T("Assembled Volume Set"),
                _ => Target.DriveLetter.Length == 0 ? L.T("No Drive Letter") : "—",
            };

        /* Drive letters sort first; everything without one follows by title. */
        public string CardSortKey
        {
            get
            {
                // Under an ordinal comparison "~" sorts after letters and digits, which moves
                // letterless titles behind every lettered drive.
                return Target.DriveLetter.Length > 0 ? Target.DriveLetter : "~" + Target.Title;
            }
        }
        /// <summary>
        /// Lettered drives, vaults, images and assembled sets get the large cards; whole disks and
        /// letterless volumes do not.
        /// </summary>
        public bool IsPrimaryCard => Target.DriveLetter.Length > 0 || Target.Kind is ScanTargetKind.Vault or ScanTargetKind.ImageFile or ScanTargetKind.VirtualVolume;

        public string Key { get; }

        /// <summary>The drives this entry is read from, for the destination checks.</summary>
        public RecoverySource RecoverySource => RecoverViewModel.SourceOf(this);
        public string DriveLetter => Target.DriveLetter;
        public string Display => Target.Title;
        public string DisplayText => DriveDescription.TargetTitle(Target.Title);
        public string FileSystemText => Target.Detail;
        /// <summary>
        /// An unknown size reads as "—", which CardInfoLine and others treat as a placeholder.
        /// </summary>
        public string SizeText => Target.SizeInBytes is { } bytes ? DestinationGuard.FormatBytes(bytes) : "—";
        public int DiskNumber => Target.DiskNumber;
        public string Group => Target.Group;
        public bool IsFromVault => Target.IsFromVault;
        public ISectorReader? VaultReader => Target.VaultReader;
        /* Note is target-authored English, shared with reports; the row
           shows it translated. */
        public string Note => L.T(Target.Note);
        /// <summary>
        /// Tests the untranslated note, so an empty note stays hidden whatever the translation
        /// would return.
        /// </summary>
        public bool HasNote => Target.Note.Length > 0;

        /// <summary>
        /// Matches the group name exactly, and excludes whole disks and targets whose size is
        /// unknown or zero.
        /// </summary>
        public bool IsRemovableCandidate => Target.Group == "External And Removable"
            && Target.Kind != ScanTargetKind.WholeDisk
            && Target.SizeInBytes is > 0;

        public string Label => $"{Display}  ·  {FileSystemText}  ·  {SizeText}";

        /* Reads the live disk snapshot — never cached, so a refreshed disk
           can't leave this stale. */
        public string HealthText => IsVolumeSet
            ? L.T(Target.VolumeSet?.StateText ?? "Volume Set")
            : DriveDescription.HealthLabel(
                Disk,
                Target.Kind is ScanTargetKind.ImageFile or ScanTargetKind.Vault ? "Image" : "Health N/A");

        /// <summary>
        /// By the property-changed convention, an empty name means every property, so each
        /// translated caption is read again after a language switch.
        /// </summary>
        public void RefreshLanguage()
        {
            Raise(string.Empty);
        }
        /// <summary>
        /// Volume sets share the assembly-state brush with the role chip; disks use the health
        /// scale, which is given the snapshot even when it is null.
        /// </summary>
        public string HealthBrushKey => IsVolumeSet
            ? VolumeSetBrushKey
            : Services.DriveHealthScale.BrushKey(Disk);

        /* The detail line under the status chip — rule by rule, not just
           the score, so a user can see why a drive reads the way it does
           instead of trusting one bare number. */
        public string HealthDetailText => IsVolumeSet
            ? VolumeSetSummary
            : Disk is { } snapshot
                ? Services.DriveHealthScale.Detail(snapshot)
                : HealthText;

        /// <summary>
        /// With usage data this reads as free space out of total; otherwise as size followed by the
        /// kind text from FreeText.
        /// </summary>
        public string CapacityLine => HasUsage
            ? FreeText + " Of " + SizeText
            : SizeText + " · " + FreeText;

        public string UsageLine => HasUsage
            ? DestinationGuard.FormatBytes(Volume!.SizeInBytes!.Value - Volume.FreeBytes!.Value)
                + " / " + DestinationGuard.FormatBytes(Volume.SizeInBytes.Value)
            : SizeText;

        /// <summary>
        /// Turns to danger at 90% used; rows without usage data have a fraction of 0 and stay on
        /// the primary brush.
        /// </summary>
        public string UsageBrushKey => UsedFraction >= 0.9 ? "DangerBrush" : "PrimaryBrush";
    }
}
