/*
 * Defines the help screen's view model and an observable row for an update step list.
 * HelpViewModel holds fixed category and article lists and keeps one Filtered collection in step
 * with either the search text or the selected category. Changing either property reruns Filter,
 * which rebuilds Filtered in place and raises the computed NoResults and ListTitle. Its commands
 * open a prefilled support email, the website, or a keyboard shortcuts document. UpdateStepRow
 * pairs a fixed title with a detail and a state that raise change notifications when set.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using DataRecoveryPro.App.Localization;
using DataRecoveryPro.App.Services;

namespace DataRecoveryPro.App.ViewModels;

/// <summary>
/// Help content is in-memory arrays built once per instance; the only mutable state is the search
/// text, the selected category and the Filtered collection derived from them.
/// </summary>
public sealed class HelpViewModel : ObservableObject
{
    /// <summary>
    /// The first argument is the Key that articles are grouped by; the second is the Title shown
    /// and passed through Loc.T. Keys and titles can differ, for example Key "Licence" with title
    /// "Licence &amp; Activation". Order matters, because Categories[0] is both the starting
    /// selection and the fallback in ShowCategory.
    /// </summary>
    public IReadOnlyList<HelpCategory> Categories { get; } = new[]
    {
        new HelpCategory("Getting Started", "Getting Started", MahApps.Metro.IconPacks.PackIconMaterialKind.RocketLaunch, "First Steps With DRE Pro"),
        new HelpCategory("Recovery Guide", "Recovery Guide", MahApps.Metro.IconPacks.PackIconMaterialKind.Backup, "Get Files Back Safely"),
        new HelpCategory("Scan Guide", "Scan Guide", MahApps.Metro.IconPacks.PackIconMaterialKind.ScanHelper, "Quick, Deep, And Signature Scans"),
        new HelpCategory("Licence", "Licence & Activation", MahApps.Metro.IconPacks.PackIconMaterialKind.KeyVariant, "Activate And Manage Your Licence"),
        new HelpCategory("Offline Activation", "Offline Activation", MahApps.Metro.IconPacks.PackIconMaterialKind.CloudOffOutline, "Activate Without Internet"),
        new HelpCategory("Troubleshooting", "Troubleshooting", MahApps.Metro.IconPacks.PackIconMaterialKind.Tools, "When Something Does Not Work"),
        new HelpCategory("Encryption", "Encrypted Drives", MahApps.Metro.IconPacks.PackIconMaterialKind.Lock, "Unlock And Read Encrypted Drives"),
        new HelpCategory("FAQ", "FAQs", MahApps.Metro.IconPacks.PackIconMaterialKind.HelpCircle, "Common Questions"),
    };

    /// <summary>
    /// Each article's first argument must equal a category Key exactly, since Filter matches with
    /// ==; an article with an unmatched category would appear only in search results. Array order
    /// is the order articles are listed, and titles and bodies are what the search text is matched
    /// against.
    /// </summary>
    public IReadOnlyList<HelpArticle> Articles { get; } = new[]
    {
        // Getting Started
        new HelpArticle("Getting Started", "What DRE Pro Does",
            "DRE Pro scans a drive for deleted, lost or inaccessible files and copies the ones you choose to another drive. It only ever reads the drive you recover from — nothing is written to it. Without a licence it runs as a free demo: it scans, lists every file it finds and previews them marked DEMO VERSION, but cannot recover, image or clone."),
        new HelpArticle("Getting Started", "Run As Administrator",
            "Reading a drive directly needs administrator rights. DRE Pro asks for them when it starts. If you declined, some drives will show as unreadable; restart DRE Pro and accept the prompt."),
        new HelpArticle("Getting Started", "Stop Using The Drive",
            "The moment you notice files are missing, stop saving anything to that drive. Every new file can overwrite the space the lost files still occupy."),

        // Recovery Guide
        new HelpArticle("Recovery Guide", "The Five Steps",
            "1. Select the drive the files were on. 2. Choose a scan type. 3. Let the scan run — you can pause it. 4. Browse and preview what was found, and tick the files you want. 5. Choose a destination on a different drive and recover."),
        new HelpArticle("Recovery Guide", "Never Recover To The Same Drive",
            "Saving recovered files onto the drive you are recovering from can overwrite the very files you are trying to get back. DRE Pro refuses that destination and asks you to choose another drive."),
        new HelpArticle("Recovery Guide", "Recovery Chance",
            "Excellent and Good mean the file system still describes the file and its data looks intact. Poor means it was found by its contents or was partly reused — expect only part of the file. Unknown means there was not enough evidence to judge."),
        new HelpArticle("Recovery Guide", "Reports",
            "When a recovery finishes, an HTML report is saved in a Reports folder beside the recovered files. It lists every file, where it was saved and a checksum of what was written."),

        // Scan Guide
        new HelpArticle("Scan Guide", "Quick Scan",
            "Reads the drive's own file system records. It takes seconds to minutes and keeps the original file names and folders. Always try it first."),
        new HelpArticle("Scan Guide", "Deep Scan",
            "Reads every sector of the drive, looking for files by their contents. It is slower, but finds files after formatting or when the file system is damaged. Names are generated because the originals are gone."),
        new HelpArticle("Scan Guide", "Pause And Resume",
            "A scan can be paused at any time, and its place is saved every 30 seconds. To carry on after closing DRE Pro, open it from Saved Scans, or choose Resume Scan and pick its file."),
        new HelpArticle("Scan Guide", "Failing Drives",
            "If a drive makes noises, disconnects or reads very slowly, create a disk image first (Disk Tools → Create Disk Image) and scan the image instead. Every extra read of a failing drive can make it worse."),

        // Licence
        new HelpArticle("Licence", "Online Activation",
            "Go to Licence → Activate Licence, paste the key from your purchase email and choose Activate Online. The computer needs an internet connection for a few seconds."),
        new HelpArticle("Licence", "Moving To A New Computer",
            "Deactivate DRE Pro on the old computer first (Licence → Deactivate Online, or Deactivate Offline with no internet). That frees its activation for the new computer."),
        new HelpArticle("Licence", "Activation Limit Reached",
            "Each licence is active on one computer at a time. Deactivate it on the computer that has it — from its Licence screen, or from your account on our website — then activate it here."),
        new HelpArticle("Licence", "Deactivate Without Internet",
            "Licence → Deactivate Offline removes the licence from this computer at once and shows a deactivation code, stamped with that moment. Sign in to your account on our website from any device, open Licences → Offline Deactivation and paste the code to free the seat."),

        new HelpArticle("Offline Activation", "How It Works",
            "1. On this computer, open Licence → Offline Activation and copy the machine code. 2. On any device with internet, sign in to your account on our website, open Licences → Offline Activation and paste it. 3. Copy the activation key it gives you. 4. Paste it here and choose Activate Offline."),
        new HelpArticle("Offline Activation", "Is It Secure?",
            "The activation key is signed by the DRE Pro licence server for this computer's hardware and this machine code only. It cannot be edited, and it does not work on any other computer. The licence is stored encrypted, locked to this computer."),
        new HelpArticle("Offline Activation", "The Key Is Refused",
            "Make sure it is the key for this computer's current machine code, pasted in full, and that the computer's date and time are correct. Machine codes older than 30 days must be made again."),

        // Troubleshooting
        new HelpArticle("Troubleshooting", "The Computer Will Not Start",
            "DRE Pro runs on a working Windows PC; it does not make a start-up disk. Shut the computer down, take its drive out, and connect it to this PC with a USB adapter or enclosure that fits it (SATA or NVMe). It is listed under Drives And Locations; scan it there. If the drive clicks, disconnects or reads very slowly, create a disk image of it first and scan the image. A drive locked with BitLocker needs its recovery key. Some laptops have their storage soldered to the board; take those to a recovery specialist."),
        new HelpArticle("Troubleshooting", "No Drives Are Listed",
            "Reconnect the drive, try another USB port or cable, then choose Refresh. Drives that Windows cannot see at all (not in Disk Management) cannot be read by any software."),
        new HelpArticle("Troubleshooting", "The Scan Found Nothing",
            "Try a Deep Scan. On SSDs, Windows may have erased deleted data automatically (TRIM); in that case software recovery cannot bring it back."),
        new HelpArticle("Troubleshooting", "A Recovered File Will Not Open",
            "Files with a Poor chance, or found by a Deep Scan, may be incomplete because part of their data was overwritten. Preview them before recovering."),

        // Encryption
        new HelpArticle("Encryption", "Unlocking An Encrypted Drive",
            "An encrypted drive or partition shows its encryption and Locked on its card, with an Unlock button. Press Unlock and give its password, recovery key or key file. DRE Pro then reads it decrypted, read-only, and nothing on the drive changes. Quick Scan, Deep Scan, preview and recovery work on it as on any other drive, and disk images of encrypted drives are unlocked the same way. A VeraCrypt or TrueCrypt volume has no visible signature: use the VeraCrypt Or TrueCrypt Volume? link under the drive's details."),
        new HelpArticle("Encryption", "Which Encryption Can DRE Pro Unlock?",
            "BitLocker and BitLocker To Go (password, 48-digit recovery key or .BEK key file), VeraCrypt and TrueCrypt (password, PIM and key files), LUKS on Linux and NAS disks (passphrase or key file), FileVault on Mac disks (password or recovery key), eCryptfs encrypted folders from Synology and Ubuntu, and WD My Passport and My Book drives, in their case or out of it. Company encryption software such as McAfee, Sophos, Symantec, Check Point or WinMagic is named on the card, but has to be unlocked with that software."),
        new HelpArticle("Encryption", "Drives Locked By Their Own Password",
            "Some drives lock themselves: WD drives with WD Security, laptop disks with a BIOS (ATA) password, and self-encrypting (Opal) drives. DRE Pro shows the lock on the card and sends the unlock command only after you confirm, because the drive counts wrong passwords and locks itself after a few. It stays unlocked until it is unplugged or switched off. Locked drives of other brands (Seagate, Samsung, SanDisk, Toshiba and others) are named with the maker's unlock tool; unlock them there first."),
        new HelpArticle("Encryption", "Password-Protected Files",
            "A Word, Excel or PowerPoint file, a PDF, or a 7-Zip or RAR 5 archive saved with a password shows Enter Password… in the preview. Type its password to see what is inside. The recovered file is saved exactly as it was, still protected by its password."),
        new HelpArticle("Encryption", "Your Passwords Stay Private",
            "Passwords, recovery keys and key files are kept in memory only while DRE Pro runs. They are never saved in settings, saved scans, logs or reports; a report says only how a drive was unlocked. A resumed scan asks for the key again. DRE Pro does not guess or crack passwords."),
        new HelpArticle("Encryption", "No Password Or Key?",
            "Without its password or key, an encrypted drive cannot be read, by DRE Pro or anyone else. Look for a BitLocker recovery key in your Microsoft account at account.microsoft.com/devices/recoverykey, on a printout or with your IT team. Phones, and Macs with a T2 chip or Apple silicon, keep their keys inside the device, so recover those through the device itself or from a backup."),

        // FAQ
        new HelpArticle("FAQ", "Can DRE Pro Damage My Drive?",
            "No. DRE Pro opens the drive you scan read-only and never writes to it. Recovered files are written only to the destination you choose, which must be a different drive."),
        new HelpArticle("FAQ", "Which File Systems Are Supported?",
            "A Quick Scan reads NTFS, FAT12/16/32, exFAT, ext2/3/4, HFS+, APFS, XFS, ReFS, Btrfs, F2FS, UFS1/UFS2, ZFS, UDF and ISO 9660. A Deep Scan works on any drive, whatever file system it had. Disk images (raw, split, E01, VHD, VHDX, VMDK, QCOW2 and DMG) are scanned like drives."),
        new HelpArticle("FAQ", "Does It Support RAID Or NAS?",
            "Yes, for Linux md RAID (what most NAS boxes use), LVM and Windows dynamic disks. Connect every disk of the array, or open an image of each, and the assembled volume appears on the Recover page under RAID And Volume Sets — read-only, and degraded if one redundant member is missing. Windows Storage Spaces simple, mirror and single-parity spaces are assembled too, with writes still waiting in their write-back cache applied; dual-parity spaces are assembled too and read with one or two disks missing (every width Windows makes, 7 to 17 columns)."),
        new HelpArticle("FAQ", "Can DRE Pro Recover Files From A Phone?",
            "Not from inside the phone. Android phones and iPhones encrypt their storage with keys kept in the phone's own secure hardware, so a copy of that storage read on a PC cannot be decrypted, even with the phone's PIN. DRE Pro does recover the phone's memory card, and a phone backup or a full file-system extraction from a mobile forensic tool (ZIP or TAR) saved on a computer. Photos the phone already synced to a cloud service or a computer can be restored from there."),
        new HelpArticle("FAQ", "Can DRE Pro Recover A Mac With A T2 Chip Or Apple Silicon?",
            "Only through that Mac. Its internal SSD is encrypted in hardware with keys that never leave the Mac, and on most models the storage is soldered to the board, so it cannot be read in another computer. If the Mac still starts, copy the files off it in macOS, or scan its Time Machine backup drive with DRE Pro. External drives and disk images from any Mac (APFS, HFS+, FileVault with its password or recovery key) are read normally."),
    };

    /// <summary>
    /// Starts empty and stays non-null, because the Search setter turns null into "", so Trim calls
    /// never meet null.
    /// </summary>
    private string _search = "";
    /// <summary>
    /// Null until the constructor selects the first category; while null and no search is active,
    /// Filter yields no articles.
    /// </summary>
    private HelpCategory? _selectedCategory;

    public HelpViewModel()
    {
        // Filtered must exist before the next line, because selecting a category runs Filter,
        // which clears this collection. Its initial full contents are replaced at once: the
        // selection changes from null to Getting Started, so the list narrows to that category's
        // three articles.
        Filtered = new ObservableCollection<HelpArticle>(Articles);
        SelectedCategory = Categories[0];

        // Subject and body go through Uri.EscapeDataString so spaces, the dash and newlines
        // survive inside the mailto URI; each "\n" in the body becomes "%0A".
        EmailCommand = new RelayCommand(_ => LicenceViewModel.Open(
            $"mailto:{AppInfo.SupportEmail}"
            + $"?subject={Uri.EscapeDataString(AppInfo.FullName + " " + AppInfo.VersionLabel + " — support request")}"
            + $"&body={Uri.EscapeDataString(SupportInfo())}"));
        // Opens the website address from AppInfo through the same helper the email command uses.
        WebsiteCommand = new RelayCommand(_ => LicenceViewModel.Open(AppInfo.WebsiteUrl));
        // The dialog title is translated at the moment the command runs, so it follows the current
        // language.
        ShortcutsCommand = new RelayCommand(_ =>
            DialogService.ShowDocumentAsync(Loc.T("Keyboard Shortcuts"), MainWindow.ShortcutsDocument()));
        // ListTitle is built from Loc.T and Loc.F, so it must be re-raised when the language
        // changes. Filtered is not rebuilt because its contents do not depend on the language.
        Loc.LanguageChanged += () => Raise(nameof(ListTitle));
    }

    public ICommand EmailCommand { get; }
    public ICommand WebsiteCommand { get; }
    public ICommand ShortcutsCommand { get; }
    /// <summary>
    /// These three read AppInfo on each access and have no backing state of their own.
    /// </summary>
    public string SupportEmail => AppInfo.SupportEmail;
    public string WebsiteText => AppInfo.WebsiteText;
    public string PoweredBy => AppInfo.PoweredBy;

    /// <summary>
    /// One instance for the view model's lifetime; Filter changes its contents rather than
    /// replacing it, so anything bound to it stays attached without needing a setter notification.
    /// </summary>
    public ObservableCollection<HelpArticle> Filtered { get; }

    public HelpCategory? SelectedCategory
    {
        get => _selectedCategory;
        // Filter reruns only when Set reports a change, so reselecting the current category does
        // nothing. While a search is active, a new category reruns Filter, but the results still
        // come from the search and ignore the category.
        set { if (Set(ref _selectedCategory, value)) Filter(); }
    }

    public string Search
    {
        get => _search;
        // Null becomes "". A whitespace-only value is stored and counts as a change, but Filter
        // trims it and so treats it as no search.
        set { if (Set(ref _search, value ?? "")) Filter(); }
    }

    /// <summary>
    /// Computed from the current count, so it does not notify on its own; Filter raises it after
    /// every rebuild.
    /// </summary>
    public bool NoResults => Filtered.Count == 0;

    /// <summary>Shows a whole topic.</summary>
    public void ShowCategory(string key)
    {
        // An unknown or null key falls back to the first category, so "Missing" shows Getting
        // Started. If a search is active, the list keeps showing search results until the search
        // is cleared.
        SelectedCategory = Categories.FirstOrDefault(c => c.Key == key) ?? Categories[0];
    }

    /// <summary>
    /// Search text takes priority over the category. A query such as "bitlocker" is matched
    /// case-insensitively against every article's title and body, so it returns the Encryption
    /// articles and also "The Computer Will Not Start" under Troubleshooting. With no query, only
    /// articles whose Category equals the selected Key are kept.
    /// </summary>
    private void Filter()
    {
        var query = Search.Trim();
        IEnumerable<HelpArticle> source = query.Length > 0
            ? Articles.Where(a => a.Title.Contains(query, StringComparison.OrdinalIgnoreCase)
                               || a.Body.Contains(query, StringComparison.OrdinalIgnoreCase))
            : Articles.Where(a => a.Category == SelectedCategory?.Key);

        // The source is a lazy query over Articles, not over Filtered, so clearing first is safe.
        // Items are added one at a time, keeping the order of the Articles array.
        Filtered.Clear();
        foreach (var a in source) Filtered.Add(a);
        // Both properties are computed from Filtered and Search, so they are raised by hand after
        // each rebuild to keep the empty-state display and the heading current.
        Raise(nameof(NoResults));
        Raise(nameof(ListTitle));
    }

    /// <summary>
    /// With a search active, the trimmed text fills the formatted heading, so "  TRIM " gives
    /// "Results For “TRIM”". Otherwise the heading is the selected category's translated title, or
    /// "" when nothing is selected.
    /// </summary>
    public string ListTitle => Search.Trim().Length > 0
        ? Loc.F("Results For “{0}”", Search.Trim())
        : SelectedCategory is null ? "" : Loc.T(SelectedCategory.Title);

    /// <summary>
    /// The two leading newlines leave blank lines at the top of the email body, above the computer
    /// name and the version and build lines.
    /// </summary>
    private string SupportInfo() =>
        "\n\n"
        + "Computer: " + AppInfo.ComputerName + "\n"
        + "Version: " + AppInfo.VersionLabel + " (Build " + AppInfo.Build + ")\n";
}

/// <summary>
/// An observable row for one step of an update: Title is fixed at construction, and Detail and
/// State can change while the row is displayed.
/// </summary>
public sealed class UpdateStepRow : ObservableObject
{
    public UpdateStepRow(string title)
    {
        Title = title;
        // Starting Detail at "" rather than null lets HasDetail read its Length and begin as
        // false.
        _detail = "";
    }

    public string Title { get; }

    private string _detail;
    public string Detail
    {
        get => _detail;
        // HasDetail is derived from Detail, so it is raised only when Set reports that Detail
        // actually changed.
        set { if (Set(ref _detail, value)) Raise(nameof(HasDetail)); }
    }

    public bool HasDetail => Detail.Length > 0;

    /// <summary>
    /// Holds the enum's default value until State is first assigned.
    /// </summary>
    private UpdateStepState _state;
    public UpdateStepState State
    {
        get => _state;
        // Set stores the value and raises the change notification only when the new state differs
        // from the old one.
        set => Set(ref _state, value);
    }
}
