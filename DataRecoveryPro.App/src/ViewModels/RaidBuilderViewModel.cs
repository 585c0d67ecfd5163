using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows.Input;
using System.Windows.Threading;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Devices.Images;
using DataRecoveryPro.Core.Devices.Volumes;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Licensing;
using DataRecoveryPro.Core.Safety;
using DataRecoveryPro.App.Controls;
using DataRecoveryPro.App.Localization;
using DataRecoveryPro.App.Services;
using Microsoft.Win32;
using MahApps.Metro.IconPacks;

namespace DataRecoveryPro.App.ViewModels;

/// <summary>
/// Put disks or images together as a RAID, let DRE Pro work the layout out from
/// the members' own contents, and then scan the volume read-only
/// (QA-RAID-ASSEMBLY V2).
///
/// The layout is worked out by AutoBuilder first: when the members carry ddf or
/// md metadata it is read straight from them, and otherwise the control fields
/// are worked out from the members' contents and ranked by whether what comes
/// out reads as a file system. Detect and Check and Preview remain as the older
/// screening and verification steps.
/// </summary>
public sealed class RaidBuilderViewModel : ObservableObject
{
    private readonly MainViewModel _shell;
    private CancellationTokenSource? _cancellation;

    /// <summary>The saved RAID being edited, or null when a new one is being built.</summary>
    private string? _editingKey;

    private DiskViewModel? _diskToAdd;
    private RaidOption<RaidLevel> _level = null!;
    private int _groups = 2;
    private RaidOption<long> _groupStripe = null!;
    private RaidOption<long> _stripe = null!;
    private RaidOption<RaidParityRotation> _rotation = null!;
    private string _dataOffsetText = "0";
    private string _name = "";
    private bool _isBusy;
    private double _progress;
    private Func<string> _status = () => "";
    private Func<string>? _error;

    // --- AutoBuildRAID state ---

    /// <summary>The automatic build in progress, or null.</summary>
    private RaidAutoControl? _autoControl;

    /// <summary>The stopwatch of the build in progress.</summary>
    private Stopwatch? _autoClock;

    /// <summary>Refreshes the elapsed time and speed while the build runs.</summary>
    private DispatcherTimer? _autoTimer;

    private RaidAutoProgress? _autoProgress;
    private RaidAutoBuildResult? _autoResult;
    private bool _isAutoBuilding;

    private RaidDetection? _detection;
    private bool _levelIsGiven;
    private RaidCandidateRow? _selectedCandidate;
    private RaidCandidate? _check;
    private RaidPreviewResult? _preview;

    public RaidBuilderViewModel(MainViewModel shell)
    {
        _shell = shell;

        // Every RaidLevel value is offered, so a level added to the enum shows up here without
        // further change; its name goes through Loc.T, so it needs a translation entry.
        Levels = Enum.GetValues<RaidLevel>().Select(l => new RaidOption<RaidLevel>(l, Loc.T(RaidDefinition.LevelName(l)))).ToList();
        // Powers of two from 2^12 to 2^26: Range(12, 15) yields exponents 12 through 26, so the
        // list runs from 4 KiB (4096) to 64 MiB (67108864) in 15 steps.
        Stripes = Enumerable.Range(12, 15).Select(p => 1L << p)
            .Select(b => new RaidOption<long>(b, RaidDefinition.StripeText(b))).ToList();
        Rotations = Enum.GetValues<RaidParityRotation>()
            .Select(r => new RaidOption<RaidParityRotation>(r, Loc.T(RaidDefinition.RotationName(r)))).ToList();
        GroupCounts = [2, 3, 4, 5, 6, 7, 8];
        // Only stripes of 64 KiB (65536) and up are offered inside a sub-array, so the list starts
        // at 64 KiB and GroupStripes[0] is 65536.
        GroupStripes = Stripes.Where(s => s.Value >= 65536).ToList();

        // The page opens on RAID 5 with a 64 KiB stripe and the first rotation; StartFreshAsync
        // puts the same defaults back, so the two places must be kept in step.
        _level = Levels.First(l => l.Value == RaidLevel.Raid5);
        // First() throws if 0x10000 is ever dropped from GroupStripes, so the Stripes range must
        // keep 2^16 in it.
        _groupStripe = GroupStripes.First(s => s.Value == 0x10000);
        _stripe = Stripes.First(s => s.Value == 0x10000);
        _rotation = Rotations[0];

        Members = [];
        Candidates = [];
        PreviewVolumes = [];
        PreviewFiles = [];

        // The command parameter wins over the choice box, so a disk row can be added straight from
        // the list without selecting it first.
        AddDiskCommand = new RelayCommand(p => AddDisk(p as DiskViewModel ?? DiskToAdd),
            p => IsIdle && (p as DiskViewModel ?? DiskToAdd) is not null);
        AddImageCommand = new RelayCommand(async _ => await AddImagesAsync(), _ => IsIdle);
        AddMissingCommand = new RelayCommand(_ => AddMember(null), _ => IsIdle);

        // Slot is 1-based: the first row cannot move up and the last (Slot == Members.Count)
        // cannot move down.
        MoveUpCommand = new RelayCommand(p => Move(p as RaidMemberRow, -1), p => IsIdle && p is RaidMemberRow r && r.Slot > 1);
        MoveDownCommand = new RelayCommand(p => Move(p as RaidMemberRow, 1), p => IsIdle && p is RaidMemberRow r && r.Slot < Members.Count);
        RemoveCommand = new RelayCommand(p => Remove(p as RaidMemberRow), p => IsIdle && p is RaidMemberRow);

        StartFreshCommand = new RelayCommand(async _ => await StartFreshAsync(), _ => IsIdle && HasWorkOnPage);

        // Detection and Auto Build need at least two members that are present; missing
        // placeholders do not count towards that.
        DetectCommand = new RelayCommand(async _ => await DetectAsync(), _ => IsIdle && Members.Count(m => !m.IsMissing) >= 2);
        AutoBuildCommand = new RelayCommand(async _ => await AutoBuildAsync(), _ => IsIdle && Members.Count(m => !m.IsMissing) >= 2);
        PauseCommand = new RelayCommand(_ => PauseOrResume(), _ => IsAutoBuilding);
        // Each recommended scan also waits for the Recover page to be free, because RunRecommended
        // saves and starts a scan there.
        RunQuickCommand = new RelayCommand(_ => RunRecommended("Quick"), _ => IsIdle && CanRunQuick && !_shell.Recover.IsScanning);
        RunDeepCommand = new RelayCommand(_ => RunRecommended("Deep"), _ => IsIdle && CanRunDeep && !_shell.Recover.IsScanning);
        RunRawCommand = new RelayCommand(_ => RunRecommended("Raw"), _ => IsIdle && CanRunRaw && !_shell.Recover.IsScanning);
        OpenMembersCommand = new RelayCommand(_ => OpenMembersInRecover(), _ => IsIdle && CanOpenMembers);
        CheckCommand = new RelayCommand(async _ => await CheckAsync(), _ => IsIdle && CanAssemble);
        PreviewCommand = new RelayCommand(async _ => await PreviewAsync(), _ => IsIdle && CanAssemble);
        UseCandidateCommand = new RelayCommand(
            p => Use(p as RaidCandidateRow),
            p => IsIdle && p is RaidCandidateRow);
        // Stop only cancels the token; RunAsync catches the cancellation, reports "Stopped." and
        // clears IsBusy itself.
        StopCommand = new RelayCommand(_ => _cancellation?.Cancel(), _ => IsBusy);
        SaveCommand = new RelayCommand(_ => Save(scan: false), _ => IsIdle && CanAssemble);
        ScanCommand = new RelayCommand(_ => Save(scan: true), _ => IsIdle && CanAssemble && !_shell.Recover.IsScanning);

        Saved = [];
        EditSavedCommand = new RelayCommand(p => Edit(p as SavedRaidRow), p => IsIdle && p is SavedRaidRow);
        ForgetSavedCommand = new RelayCommand(p => Forget(p as SavedRaidRow), p => IsIdle && p is SavedRaidRow);
        LoadSaved();
        // Saved arrays can change from the Recover page too, so the list here is reloaded whenever
        // that page reports a change.
        _shell.Recover.RaidsChanged += LoadSaved;

        // The texts on screen are worked out again when the language changes.
        Loc.LanguageChanged += OnLanguageChanged;
    }

    /// <summary>
    /// Redoes a language's worth of work: the member numbers, the candidate rows,
    /// a status or a problem already on screen, and the saved arrays.
    /// </summary>
    private void OnLanguageChanged()
    {
        // Rows carry translated text built when they are made, so they are rebuilt rather than
        // just raised.
        Renumber();
        var built = Candidates.ToList();
        Candidates.Clear();
        // The rank is taken from the old row, so the order and the numbers shown survive the
        // rebuild.
        foreach (var row in built) Candidates.Add(new RaidCandidateRow(row.Model, row.Rank));

        LoadSaved();

        // Status and error are stored as functions, so raising them is enough to re-translate the
        // text already on screen.
        Raise(nameof(StatusText));
        Raise(nameof(ProblemText));
        Raise(nameof(VolumeLengthText));
    }

    public ICommand AddDiskCommand { get; }
    public ICommand AddImageCommand { get; }
    public ICommand AddMissingCommand { get; }
    public ICommand MoveUpCommand { get; }
    public ICommand MoveDownCommand { get; }
    public ICommand RemoveCommand { get; }
    public ICommand StartFreshCommand { get; }
    public ICommand DetectCommand { get; }
    public ICommand AutoBuildCommand { get; }
    public ICommand PauseCommand { get; }
    public ICommand RunQuickCommand { get; }
    public ICommand RunDeepCommand { get; }
    public ICommand RunRawCommand { get; }
    public ICommand OpenMembersCommand { get; }
    public ICommand CheckCommand { get; }
    public ICommand PreviewCommand { get; }
    public ICommand UseCandidateCommand { get; }
    public ICommand StopCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand ScanCommand { get; }
    public ICommand EditSavedCommand { get; }
    public ICommand ForgetSavedCommand { get; }

    public ObservableCollection<DiskViewModel> Disks => _shell.Disks;

    public DiskViewModel? DiskToAdd
    {
        get => _diskToAdd;
        set
        {
            // Nothing is requeried when the same disk is chosen again.
            if (!Set(ref _diskToAdd, value))
            {
                return;
            }

            // Add Disk's CanExecute depends on this choice, and WPF does not requery on its own
            // after a property change.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Keeps <see cref="DiskToAdd"/> pointing at a disk that can still be added,
    /// when the view comes (back) on screen. A RAID is normally built over the
    /// whole scan in a row, so when the disk that was being added before is no
    /// longer on offer the choice box lands back on the top of the list, and
    /// "Add disk" then refuses because that disk is already a member.
    ///
    /// When there is something to choose, the saved arrays are read back too,
    /// since another page may have scanned the array since this page last
    /// listed it (CR-RAID-DEMO-03).
    /// </summary>
    public void EnsureSelection()
    {
        // Only when the chosen disk has gone from the list is a new one picked; a choice that is
        // still there is left alone.
        if (_diskToAdd is null || !Disks.Contains(_diskToAdd))
        {
            // Picks the first attached disk that is not already a member; image members never
            // block a disk. Null when every disk is taken.
            DiskToAdd = Disks.FirstOrDefault(d => Members.All(m => m.Source is not { IsImage: false } s || s.DiskNumber != d.Number));
        }

        LoadSaved();
    }

    /// <summary>The disks or images put together, in the order the array is built in.</summary>
    public ObservableCollection<RaidMemberRow> Members { get; }

    public bool HasMembers => Members.Count > 0;

    public string MembersHeader => Loc.F("Members ({0})", Members.Count);

    private void AddDisk(DiskViewModel? disk)
    {
        if (disk is null)
        {
            return;
        }

        // A disk is a duplicate by its disk number only; images are never compared against disks
        // here.
        if (Members.Any(m => m.Source is { IsImage: false } s && s.DiskNumber == disk.Number))
        {
            ToastService.Show(Loc.F("Disk {0} is already a member.", disk.Number), Tone.Warning);
            return;
        }

        var model = disk.Model;

        // A disk whose size is unknown is recorded with length 0, which VolumeLengthText treats as
        // unknown rather than as empty.
        AddMember(new RaidMemberSource(
            Name: Loc.F("Disk {0}", model.Number) + " · " + disk.Title,
            DiskNumber: model.Number,
            ImagePath: "",
            Length: model.SizeInBytes ?? 0,
            Serial: string.IsNullOrWhiteSpace(model.SerialNumber) ? null : model.SerialNumber.Trim()));
        // After adding, the choice box moves on to the next disk not yet used, so several disks
        // can be added in a row.
        DiskToAdd = Disks.FirstOrDefault(d => Members.All(m => m.Source is not { IsImage: false } s || s.DiskNumber != d.Number));
    }

    /// <summary>
    /// Choose the member images. The files are taken in name order. Files named
    /// like the pieces of one split image can be added either as the pieces of
    /// one member or each as its own member.
    /// </summary>
    private async Task AddImagesAsync()
    {
        var dialog = new OpenFileDialog
        {
            Title = Loc.T("Choose The Image Of Each Member"),
            Filter = "All Files (*.*)|*.*|Raw And Split Images (*.img;*.dd;*.raw;*.bin;*.dsk;*.ima;*.001;*.000;*.aa)|*.img;*.dd;*.raw;*.bin;*.dsk;*.ima;*.001;*.000;*.aa|Forensic Evidence (*.E01;*.S01)|*.E01;*.S01|Virtual Disks (*.vhd;*.vhdx;*.avhd;*.avhdx;*.vmdk;*.vdi;*.hds;*.qcow2;*.qcow)|*.vhd;*.vhdx;*.avhd;*.avhdx;*.vmdk;*.vdi;*.hds;*.qcow2;*.qcow|Apple Disk Images (*.dmg;*.sparseimage)|*.dmg;*.sparseimage",
            CheckFileExists = true,
            Multiselect = true,
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // Names are sorted case-insensitively so the member order follows the file names, for
        // example disk1.img before disk2.img.
        var chosen = dialog.FileNames.OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
        var done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var path in chosen)
        {
            // A file already handled as the piece of an earlier set is skipped, so a split image
            // is never added once per piece.
            if (!done.Add(path))
            {
                continue;
            }

            // SetOf returns every file of the split set the path belongs to; its first entry is
            // what is added when the pieces are one image.
            var set = SegmentNames.SetOf(path);
            // Only the pieces the operator actually picked in this dialog count as "together".
            var together = chosen.Where(f => set.Contains(f, StringComparer.OrdinalIgnoreCase)).ToList();
            foreach (var piece in together)
            {
                done.Add(piece);
            }

            // Image members added earlier as a whole split set, whose set contains this file under
            // another first name.
            var overlapping = Members.Where(m =>
                m.Source is { IsImage: true, SingleFile: false } s
                && !string.Equals(s.ImagePath, path, StringComparison.OrdinalIgnoreCase)
                && SegmentNames.SetOf(s.ImagePath).Contains(path, StringComparer.OrdinalIgnoreCase)).ToList();

            // The same dialog is used to add the pieces of one split image. Only
            // when that is EXACTLY how the files were picked: mixed with other
            // files, a file that merely shares the prefix is an ordinary
            // member's image, and a member already added this way must not be
            // recorded a second time.
            if (set.Count > 1)
            {
                // A single piece picked on its own, with no earlier member covering it, is added
                // as a split image without asking.
                if (together.Count > 1 || overlapping.Count > 0)
                {
                    // Both readings fit the names, so the operator decides.
                    var asked = await DialogService.ConfirmAsync(new ConfirmRequest
                    {
                        Title = "Members Or Pieces Of One Image?",
                        Message = Loc.F(
                            "These files are named like the pieces of one split image of {0} pieces ({1}). Is each file a member of the array, or are they the pieces of one member's image?",
                            set.Count,
                            string.Join(", ", set.Take(4).Select(Path.GetFileName)) + (set.Count > 4 ? " …" : "")),
                        Consequence = "Nothing in the files is changed either way: this only decides how they are read. Auto Build RAID and Preview show whether the choice fits.",
                        PrimaryText = "Each File Is A Member",
                        CancelText = "Pieces Of One Image",
                        Glyph = (PackIconMaterialKind)3650,
                    });

                    // ConfirmAsync returns true for the primary button, which here means each file
                    // is its own member.
                    if (asked)
                    {
                        // Each file is its own member: record it as written and
                        // add any members that were already the pieces one at a
                        // time.
                        foreach (var s in overlapping)
                        {
                            // Each earlier member is re-read as a single file, since its length as
                            // a whole set would be the sum of all pieces.
                            Replace(s, s.Source! with
                            {
                                SingleFile = true,
                                Length = ImageFileReader.Inspect(s.Source!.ImagePath, singleFile: true).Length,
                            });
                        }

                        foreach (var f in together)
                        {
                            AddImage(f, singleFile: true);
                        }

                        // The whole set is handled here, so it must not fall through to the
                        // split-image add below.
                        continue;
                    }

                    // The files are being worked out as one image: none of the
                    // member already added that way is added again. Members
                    // added one at a time remain.
                    if (overlapping.Count > 0)
                    {
                        // The set is already a member, so adding it again would record the same
                        // image twice.
                        continue;
                    }
                }
            }

            // set[0] rather than path, so a split image is always opened from the first piece of
            // its set.
            AddImage(set[0], singleFile: false);
        }
    }

    private void AddImage(string path, bool singleFile)
    {
        // The same path may be both a split-image member and a single-file member, so the
        // duplicate test includes SingleFile.
        if (Members.Any(m => m.Source is { IsImage: true } s
            && string.Equals(s.ImagePath, path, StringComparison.OrdinalIgnoreCase)
            && s.SingleFile == singleFile))
        {
            return;
        }

        // Describe reports a failure rather than throwing, so an unreadable file is refused with a
        // message and never added.
        var (format, length, failure, layout) = ImageFileReader.Describe(path, singleFile);
        if (failure is not null)
        {
            ToastService.Show(Loc.F("{0} cannot be read as a disk image: {1}", Path.GetFileName(path), failure), Tone.Warning);
            return;
        }

        const string area = "raid";
        AuditLog.Info(area, $"Member image added: {path} ({format}, {length:N0} bytes{(singleFile ? ", this file only" : "")}).");

        AddMember(new RaidMemberSource(
            Name: Loc.F("Image {0}", Path.GetFileName(path)),
            DiskNumber: -1,
            ImagePath: path,
            Length: length)
            {
                SingleFile = singleFile,
                SectorFormat = layout.IsPlain ? null : layout.Id,
            });

        // The operator is told when the protection bytes are being dropped, since the image is
        // then read differently from its raw size.
        if (!layout.IsPlain)
        {
            ToastService.Show(
                Loc.F("{0} is an image of a SAS drive with {1}-byte sectors. Each sector is read without its protection bytes.",
                    Path.GetFileName(path), layout.PhysicalBytes.ToString("N0", System.Globalization.CultureInfo.CurrentCulture)), Tone.Info);
        }
    }

    /// <summary>Replaces a member in place, keeping its slot.</summary>
    private void Replace(RaidMemberRow row, RaidMemberSource source)
    {
        int index = Members.IndexOf(row);
        if (index < 0)
        {
            return;
        }

        // Rows are rebuilt rather than changed, so the new source is shown while the slot number
        // is kept.
        Members[index] = new RaidMemberRow(source, row.Slot);
        // A member that changed makes any earlier detection or Auto Build result invalid.
        ClearDetection();
        MembersChanged();
    }

    private void AddMember(RaidMemberSource? source)
    {
        // Slots are 1-based and follow the list position; a null source adds a missing member.
        Members.Add(new RaidMemberRow(source, Members.Count + 1));
        ClearDetection();
        MembersChanged();
    }

    private void Move(RaidMemberRow? row, int by)
    {
        if (row is null)
        {
            return;
        }

        // Slot is 1-based while the collection index is 0-based.
        int from = row.Slot - 1;
        int to = from + by;
        if (to < 0 || to >= Members.Count)
        {
            return;
        }

        // A move changes the order but not the members, so the detection and its candidates are
        // kept, unlike in Remove.
        Members.Move(from, to);
        // Renumber rebuilds the rows so each slot matches its new position after the move.
        Renumber();
        MembersChanged();
    }

    private void Remove(RaidMemberRow? row)
    {
        if (row is null)
        {
            return;
        }

        // The rows after the removed one must be renumbered to close the gap.
        Members.Remove(row);
        Renumber();
        ClearDetection();
        MembersChanged();
    }

    /// <summary>True when the page holds anything the user did not come to find. A fresh page has nothing worth asking about losing.</summary>
    private bool HasWorkOnPage => Members.Count > 0 || _editingKey is not null || _detection
        is not null || HasCheck || HasPreview || Name.Length > 0;

    /// <summary>
    /// Back to where the page opens: nothing chosen, no saved array in the editor,
    /// and nothing the last Detect, Check or Preview found (CR-RAID-DEMO-01). Asks
    /// once, because it throws away a layout somebody may have worked out by hand.
    /// </summary>
    private async Task StartFreshAsync()
    {
        // Nothing is cleared unless the operator confirms.
        if (!await DialogService.ConfirmAsync(new ConfirmRequest
        {
            Title = "Start A Fresh RAID Build?",
            Message = "The members, the layout, and what Auto-Detect, Check Layout and Preview found are cleared from this page.",
            Consequence = IsEditing
                ? "The saved array being edited keeps its saved version, and changes not yet saved are lost. Nothing on the members is changed."
                : "Saved arrays stay in the list and in the drive list, and nothing on the members is changed.",
            PrimaryText = "Start Fresh",
            CancelText = "Keep Working",
            Glyph = (PackIconMaterialKind)5694,
        }))
        {
            return;
        }

        Members.Clear();
        _editingKey = null;
        // The backing fields are set directly so each setter's LayoutChanged does not run once per
        // field; the changes are raised together below.
        _name = "";
        _level = Levels.First(l => l.Value == RaidLevel.Raid5);
        _stripe = Stripes.First(s => s.Value == 0x10000);
        _rotation = Rotations[0];
        _dataOffsetText = "0";
        _levelIsGiven = false;
        _groups = 2;
        // GroupStripes[0] is 64 KiB, the same as the starting value set in the constructor.
        _groupStripe = GroupStripes[0];
        foreach (var prop in new[]
        {
            nameof(Level), nameof(Stripe), nameof(Rotation), nameof(DataOffsetText), nameof(Name),
            nameof(LevelIsGiven), nameof(IsStriped), nameof(HasParity), nameof(IsNested),
            nameof(Groups), nameof(GroupStripe), nameof(IsEditing), nameof(EditingText),
        })
        {
            Raise(prop);
        }

        ClearDetection();
        SetError(null);
        SetStatus(() => "");
        MembersChanged();
        // Unlike EnsureSelection, this takes the first disk without skipping members, since the
        // member list is now empty.
        DiskToAdd = Disks.FirstOrDefault();

        AuditLog.Info("raid", "RAID page started fresh by the operator.");
    }

    /// <summary>Drops the candidate list, since it no longer matches the array.</summary>
    private void ClearDetection()
    {
        // An Auto Build result goes out of date together with the detection.
        ClearAutoResult();

        // Nothing is raised when there is nothing to clear.
        if (_detection is null && Candidates.Count == 0)
        {
            return;
        }

        _detection = null;
        Candidates.Clear();
        // The candidate the old detection had selected must not stay selected.
        SelectedCandidate = null;
        RaiseDetection();
    }

    private void Renumber()
    {
        // Recreate the rows so each one's Slot matches its position. The members
        // themselves are shared, so the order is kept.
        var members = Members.Select(m => m.Source).ToList();
        // Clearing and refilling raises a reset, which makes the list redraw the slot numbers.
        Members.Clear();
        for (int i = 0; i < members.Count; i++)
        {
            // A missing member's Source is null.
            Members.Add(new RaidMemberRow(members[i], i + 1));
        }
    }

    private void MembersChanged()
    {
        // LayoutChanged follows, because the members are part of the layout that is checked and
        // sized.
        Raise(nameof(HasMembers));
        Raise(nameof(MembersHeader));
        LayoutChanged();
    }

    public IReadOnlyList<RaidOption<RaidLevel>> Levels { get; }
    public IReadOnlyList<RaidOption<long>> Stripes { get; }
    public IReadOnlyList<RaidOption<RaidParityRotation>> Rotations { get; }

    /// <summary>Sub-arrays under a nested level, from 2 to 8.</summary>
    public IReadOnlyList<int> GroupCounts { get; }

    /// <summary>Striping inside each sub-array. Smaller than the outer stripe.</summary>
    public IReadOnlyList<RaidOption<long>> GroupStripes { get; }

    public RaidOption<RaidLevel> Level
    {
        get => _level;
        set
        {
            // A null from the binding leaves the level as it was.
            if (value is null || !Set(ref _level, value))
            {
                return;
            }

            Raise(nameof(IsStriped));
            Raise(nameof(HasParity));
            Raise(nameof(IsNested));
            LayoutChanged();
        }
    }

    /// <summary>Sub-arrays under a nested level. Ignored for every other level.</summary>
    public int Groups
    {
        get => _groups;
        set
        {
            // Values are clamped to 2..8, the same range GroupCounts offers, so a bound value
            // outside it is brought into range rather than refused.
            if (Set(ref _groups, Math.Clamp(value, 2, 8)))
            {
                LayoutChanged();
            }
        }
    }

    public RaidOption<long> GroupStripe
    {
        get => _groupStripe;
        set
        {
            if (value is not null && Set(ref _groupStripe, value))
            {
                LayoutChanged();
            }
        }
    }

    public RaidOption<long> Stripe
    {
        get => _stripe;
        set
        {
            if (value is not null && Set(ref _stripe, value))
            {
                LayoutChanged();
            }
        }
    }

    public RaidOption<RaidParityRotation> Rotation
    {
        get => _rotation;
        set
        {
            if (value is not null && Set(ref _rotation, value))
            {
                LayoutChanged();
            }
        }
    }

    public string DataOffsetText
    {
        get => _dataOffsetText;
        set
        {
            // Null from the binding becomes "", which Definition rejects as an offset.
            if (Set(ref _dataOffsetText, value ?? ""))
            {
                LayoutChanged();
            }
        }
    }

    /// <summary>Optional. Only used to label the results afterwards.</summary>
    public string Name { get => _name; set => Set(ref _name, value ?? ""); }

    public bool IsStriped => Level.Value is not RaidLevel.Span;

    public bool HasParity => Level.Value is RaidLevel.Raid5 or RaidLevel.Raid6
        or RaidLevel.Raid50 or RaidLevel.Raid60;

    public bool IsNested => Level.Value is RaidLevel.Raid50 or RaidLevel.Raid60;

    /// <summary>The array as currently set up, or null if the offset is not valid.</summary>
    public RaidDefinition? Definition
    {
        get
        {
            // The offset is entered in 512-byte sectors, in the current culture, so digit grouping
            // from that culture is accepted.
            if (!long.TryParse(DataOffsetText.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out long sectors) ||
                sectors < 0 || sectors >= 1L << 54)
            {
                return null;
            }

            return new RaidDefinition
            {
                Level = Level.Value,
                Members = [.. Members.Select(m => m.Source)],
                StripeBytes = Stripe.Value,
                Rotation = Rotation.Value,
                DataOffset = sectors * RaidDefinition.Sector,
                Name = Name.Trim(),
                Groups = Groups,
                GroupStripeBytes = GroupStripe.Value,
            };
        }
    }

    public string ProblemText
    {
        get
        {
            var definition = Definition;
            if (definition is null)
            {
                // Definition is null only when the offset text cannot be read.
                return Loc.T("The data offset must be a whole number of 512-byte sectors.");
            }

            string? problem = definition.Problem();
            return problem is null ? "" : Loc.T(problem);
        }
    }

    /// <summary>
    /// A problem is only shown once members have been added, so an empty page shows no error.
    /// </summary>
    public bool HasProblem => ProblemText.Length > 0 && Members.Count > 0;
    public bool CanAssemble => Definition is { } d && d.Problem() is null;

    /// <summary>The size the array ends up with, if it can be worked out.</summary>
    public string VolumeLengthText
    {
        get
        {
            if (!CanAssemble)
            {
                return "";
            }

            var definition = Definition!;
            // A member whose length is 0 or unknown goes in as null, so the size is worked out
            // from the lengths that are known.
            long length = definition.VolumeLength([.. definition.Members.Select(m => m is { Length: > 0 } s ? (long?)s.Length : null)]);
            // A length of 0 or below counts as not known and shows nothing.
            return length <= 0 ? "" : Loc.F("Array Size: {0}", DestinationGuard.FormatBytes(length));
        }
    }

    /// <summary>
    /// The layout has changed: the problem wording, and whatever was found from
    /// reading the members with the old layout no longer applies.
    /// </summary>
    private void LayoutChanged()
    {
        Raise(nameof(ProblemText));
        Raise(nameof(HasProblem));
        Raise(nameof(CanAssemble));
        Raise(nameof(VolumeLengthText));
        // A Check or Preview is only valid for the layout it was run on, so any change to the
        // layout clears it.
        ClearCheck();
        ClearPreview();
        Raise(nameof(CanRunQuick));
        Raise(nameof(CanRunDeep));
        Raise(nameof(CanRunRaw));
        // Many CanExecute rules read the layout, so every command is requeried.
        CommandManager.InvalidateRequerySuggested();
    }

    // --- Detection ---

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (!Set(ref _isBusy, value))
            {
                return;
            }

            Raise(nameof(IsIdle));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public bool IsIdle => !IsBusy;

    public double Progress { get => _progress; private set => Set(ref _progress, value); }

    public string StatusText => _status();

    private void SetStatus(Func<string> status)
    {
        _status = status;
        Raise(nameof(StatusText));
    }

    /// <summary>
    /// Opens the members read-only and runs the work on them in the background.
    /// The members are closed again when the work is done. Stopping and failures
    /// are reported on the page, and null is returned for them.
    /// </summary>
    private async Task<T?> RunAsync<T>(RaidDefinition members, string starting, Func<IReadOnlyList<ISectorReader>, CancellationToken, T> work) where T : class
    {
        SetError(null);
        // One source per run; Stop cancels the run started last. Commands are disabled while busy,
        // so runs never overlap.
        _cancellation = new CancellationTokenSource();
        var token = _cancellation.Token;
        IsBusy = true;
        Progress = 0;
        SetStatus(() => Loc.T(starting));

        try
        {
            return await Task.Run(() =>
            {
                // A null from OpenRaidMembers is taken as lack of rights and reported as such by
                // the catch below.
                var opened = ScanTargets.OpenRaidMembers(members, out var disks, token) ?? throw new UnauthorizedAccessException();
                // The disks are disposed inside the worker, even when the work fails or is
                // cancelled, so a member is never left open.
                try
                {
                    return work(opened, token);
                }
                finally
                {
                    foreach (var disk in disks)
                    {
                        disk.Dispose();
                    }
                }
            }, token);
        }
        catch (OperationCanceledException)
        {
            // A stop is not an error, so no error line is shown for it.
            SetStatus(() => Loc.T("Stopped."));
            return null;
        }
        catch (IOException ex)
        {
            AuditLog.Warning("raid", $"{starting} could not open a member: {ex.Message}");
            SetError(() => Loc.T("A member could not be opened. A disk may have been disconnected, or an image moved. The details are in the log."));
            return null;
        }
        catch (UnauthorizedAccessException)
        {
            SetError(() => Loc.T("Reading a disk needs administrator rights. Restart DRE Pro as administrator."));
            return null;
        }
        catch (Exception ex)
        {
            SetError(() => Loc.F("This Could Not Finish: {0}", UiError.Text(ex, "app")));
            return null;
        }
        finally
        {
            // Reset whatever the outcome, so the page never stays locked busy.
            IsBusy = false;
        }
    }

    public string ErrorText => _error?.Invoke() ?? "";
    public bool HasError => _error is not null;

    private void SetError(Func<string>? error)
    {
        _error = error;
        Raise(nameof(ErrorText));
        Raise(nameof(HasError));
    }

    // --- AutoBuildRAID ---

    /// <summary>True while <see cref="AutoBuildAsync"/> is running.</summary>
    public bool IsAutoBuilding
    {
        get => _isAutoBuilding;
        private set
        {
            // Pause's CanExecute reads this but nothing requeries here; IsBusy changes at the same
            // time and does the requery.
            Set(ref _isAutoBuilding, value);
        }
    }

    /// <summary>True while the build is stopped between stages.</summary>
    public bool IsAutoPaused => _autoControl?.IsPaused ?? false;

    /// <summary>The word on the pause button, which doubles as Resume.</summary>
    public string PauseText => Loc.T(IsAutoPaused ? "Resume" : "Pause");

    public string AutoStageText
    {
        get
        {
            // Until the build reports for the first time there is no stage to show.
            if (_autoProgress is not { } p)
            {
                return Loc.T("Calculating…");
            }
            return Loc.T(p.Stage);
        }
    }

    public string AutoMemberText
    {
        get
        {
            string? active = _autoProgress?.ActiveMember;
            return active is null ? "" : Loc.F("Reading {0}", active);
        }
    }

    /// <summary>0 to 1. Bound directly to the progress bar.</summary>
    public double AutoFraction => _autoProgress?.Fraction ?? 0;

    public string AutoPercentText => $"{AutoFraction * 100:0}%";

    public string AutoElapsedText => _autoClock is null ? "" : Clock(_autoClock.Elapsed);

    public string AutoReadText => DestinationGuard.FormatBytes(_autoProgress?.BytesRead ?? 0);

    /// <summary>Too early to divide is shown as a dash rather than as an absurd number.</summary>
    public string AutoSpeedText =>
        _autoClock is { Elapsed.TotalSeconds: >= 1 } c && _autoProgress is { } p
            ? DestinationGuard.FormatBytes((long)(p.BytesRead / c.Elapsed.TotalSeconds)) + "/s"
            : "—";

    public string AutoRemainingText
    {
        get
        {
            // Below 8 % the estimate swings too much, and at 0 it would divide by zero.
            if (_autoClock is not { } clock || AutoFraction is <= 0.08 or >= 1)
            {
                return Loc.T("Calculating…");
            }

            // Remaining time is elapsed × (1 − f) / f; at 25 % after 60 s that is 60 × 0.75 / 0.25
            // = 180 s, shown as 3:00.
            return Clock(TimeSpan.FromSeconds(clock.Elapsed.TotalSeconds * (1 - AutoFraction) / AutoFraction));
        }
    }

    public string AutoCandidatesText => (_autoProgress?.CandidatesTested ?? 0).ToString(System.Globalization.CultureInfo.CurrentCulture);

    public string AutoErrorsText => (_autoProgress?.ReadErrors ?? 0).ToString(System.Globalization.CultureInfo.CurrentCulture);

    public bool AutoHasErrors => _autoProgress?.ReadErrors > 0;

    /// <summary>
    /// One line on what is being worked out: the metadata a layout came from,
    /// or the control fields being tried, so a reported "nothing recognised"
    /// can be told apart from an array of a kind this version does not know.
    /// </summary>
    public string AutoDetailText => _autoProgress?.Detail ?? "";

    /// <summary>
    /// Hours are only shown from one hour up, for example 1:02:05, and otherwise 4:07.
    /// </summary>
    private static string Clock(TimeSpan t)
        => t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss", System.Globalization.CultureInfo.InvariantCulture)
                             : t.ToString(@"m\:ss", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Raised on the timer's schedule, not once per chunk.</summary>
    private void RaiseAuto()
    {
        foreach (var prop in new[]
        {
            nameof(IsAutoPaused), nameof(PauseText), nameof(AutoStageText), nameof(AutoMemberText),
            nameof(AutoFraction), nameof(AutoPercentText), nameof(AutoElapsedText), nameof(AutoReadText),
            nameof(AutoSpeedText), nameof(AutoRemainingText), nameof(AutoCandidatesText),
            nameof(AutoErrorsText), nameof(AutoHasErrors), nameof(AutoDetailText),
        })
        {
            Raise(prop);
        }
    }

    private void PauseOrResume()
    {
        var control = _autoControl;
        if (control is null)
        {
            return;
        }

        if (control.IsPaused)
        {
            control.Resume();
            // The clock stops while paused, so elapsed time and speed leave out the pause.
            _autoClock?.Start();
        }
        else
        {
            control.Pause();
            _autoClock?.Stop();
        }

        RaiseAuto();
    }

    /// <summary>
    /// Works the layout out from the members' own contents, read-only, and names
    /// whatever is worth going on with: the metadata kinds DDF and md, the
    /// hardware-controller layouts, and the layouts tried and ranked.
    /// </summary>
    private async Task AutoBuildAsync()
    {
        // Auto Build may be limited in demo mode; stop if the operator is not allowed.
        if (!await DemoMode.EnsureAsync(ProductFeature.Raid))
        {
            return;
        }

        // Only present members are opened; missing ones are passed on as a count instead.
        var present = Members.Where(m => !m.IsMissing).Select(m => m.Source!).ToList();
        // The total includes missing slots; it is only passed on when there are fewer members
        // present than that.
        int total = Members.Count;

        var level = LevelIsGiven ? Level.Value : (RaidLevel?)null;

        // Level is a placeholder: this definition is only used to open the members, not to lay
        // them out.
        var definition = new RaidDefinition { Level = default, Members = [.. present] };

        // The old result is out of date from the moment this starts: clear it
        // now, so no stale answer is on screen while the build runs.
        ClearAutoResult();
        ClearDetection();

        var control = new RaidAutoControl();
        var clock = Stopwatch.StartNew();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _autoControl = control;
        _autoClock = clock;
        _autoTimer = timer;
        _autoProgress = null;
        timer.Tick += (_, _) => RaiseAuto();
        timer.Start();
        IsAutoBuilding = true;
        RaiseAuto();

        // Progress<T> posts back to the thread that made it, the UI thread here, so the fields can
        // be set directly.
        var progress = new Progress<RaidAutoProgress>(p =>
        {
            _autoProgress = p;
            Progress = p.Fraction;
            RaiseAuto();
        });

        RaidAutoBuildResult? result;
        try
        {
            // The members are opened read-only and closed again before the
            // result is shown.
            result = await RunAsync(
                definition,
                "Please wait while we analyze and reconstruct your RAID.",
                (readers, token) =>
                {
                    // The readers come back in the same order as the present members, so index i
                    // pairs each reader with its source.
                    var inputs = readers.Select((r, i) => new RaidMemberInput(r, present[i])).ToList();
                    return RaidAutoBuilder.Run(
                        inputs,
                        new RaidDetectOptions { TotalMembers = total > present.Count ? total : null, Level = level },
                        progress, control, token);
                });
        }
        finally
        {
            // Never left paused: a pause during the final frame would otherwise
            // wait for a user who has moved on (QA-RAID-ASSEMBLY V2).
            control.Resume();
            timer.Stop();
            clock.Stop();
            IsAutoBuilding = false;
        }

        if (result is null)
        {
            return;
        }

        // Fill the fields in with the best layout, built the same way Use builds
        // one, so Quick Scan, the finished volume and the saved record agree
        // about which disk is which (CR-RAID-OFFSETS, CR-RAID-TRIAD-04) and
        // Preview and Check run against what was found.
        if (result.Definition is not null)
        {
            _detection = result.Detection;

            var rows = new List<RaidCandidateRow>();
            // Validated candidates come first, then the detection's own; duplicates by definition
            // key are dropped, keeping the first.
            foreach (var c in result.Validations.Select(v => v.Candidate).Concat(result.Detection?.Candidates ?? []).DistinctBy(c => c.Definition.Key))
            {
                rows.Add(new RaidCandidateRow(c, rows.Count + 1));
            }

            Candidates.Clear();
            foreach (var row in rows)
            {
                Candidates.Add(row);
            }

            Use(rows.FirstOrDefault(r => r.Model.Definition.Key == result.Definition.Key)
                ?? new RaidCandidateRow(new RaidCandidate(result.Definition, 1, 1, []), 1));

            // The preview is added after Use, because Use runs LayoutChanged, which would clear a
            // preview set before it.
            if (result.Preview is { } preview)
            {
                _preview = preview;
                foreach (var v in preview.Volumes)
                {
                    PreviewVolumes.Add(new RaidPreviewVolumeRow(v));
                }

                foreach (var f in preview.Files)
                {
                    PreviewFiles.Add(f);
                }

                RaisePreview();
            }
        }

        // Set last, after Use, since Use clears an Auto Build result through MembersChanged and
        // ClearDetection.
        _autoResult = result;

        RaiseAutoResult();
        // Always the advice, also when no layout was found.
        SetStatus(() => AutoAdviceText);
    }

    /// <summary>Out of date as soon as the array changes (CR-RAID-AUTO-NONE).</summary>
    public bool HasAutoResult => _autoResult is not null;

    /// <summary>What to do next, in the words the evidence supports.</summary>
    public string AutoAdviceText
    {
        get
        {
            if (_autoResult is null)
            {
                return "";
            }

            return Loc.T(_autoResult.Advice switch
            {
                RaidScanAdvice.QuickScan =>
                    "The file system on the array reads correctly. Run a Quick Scan to open its folder tree, or a Deep Scan if files are missing from it.",
                RaidScanAdvice.DeepScan =>
                    "A file system is on the array, but its records do not read cleanly. Run a Deep Scan: it rebuilds what it can of the folder tree and finds the rest by content.",
                RaidScanAdvice.FindLostPartitions =>
                    "The layout fits, but no partition or file system is at the start of the array. Run a Deep Scan: it searches the whole array for lost partitions.",
                RaidScanAdvice.RawSearch =>
                    "The array holds a volume this version cannot list. Run a RAW scan to find files by their content.",
                RaidScanAdvice.OpenMembersIndividually =>
                    "The members carry their own volume metadata, and the volume is put together from it. Open the member images in Recover, then scan the volume listed under RAID And Volume Sets.",
                _ => _autoResult.Definition is null
                    ? "No layout could be settled from the members' metadata or contents. Enter the layout if it is known, and check it with Preview."
                    : "The best layout found is filled in, but the evidence for it is weak. Compare the other layouts found and use Preview before scanning.",
            });
        }
    }

    /// <summary>What the evidence is, and what would still make it wrong.</summary>
    public string AutoSourceText
    {
        get
        {
            string basis = _autoResult switch
            {
                null => "",
                { FromMetadata: true, Definition: not null } when _autoResult.MetadataKind == "DDF" =>
                    Loc.T("The layout was read from the hardware RAID controller's DDF metadata on the members."),
                { FromMetadata: true, Definition: not null } =>
                    Loc.T("The layout was read from the members' md metadata."),
                { Definition: not null } =>
                    Loc.F("The layout was worked out from the members' contents: {0} layouts checked, {1} read in {2}.",
                        _autoResult.Validations.Count, DestinationGuard.FormatBytes(_autoResult.BytesRead), Clock(_autoResult.Elapsed)),
                _ => "",
            };

            // Read errors are added to any basis, including an empty one.
            return basis + (_autoResult is { ReadErrors: > 0 } r
                ? " " + Loc.F("{0} reads failed on the members; those sectors were treated as unreadable.", r.ReadErrors)
                : "");
        }
    }

    public Tone AutoTone => _autoResult is { Accepted: true, Advice: RaidScanAdvice.QuickScan or RaidScanAdvice.OpenMembersIndividually }
        ? Tone.Success
        : _autoResult is { Accepted: true } ? Tone.Info : Tone.Warning;

    public string AutoBadge => _autoResult is null
        ? ""
        : Loc.T(_autoResult.Accepted ? "Ready To Scan" : "Check The Layout");

    /// <summary>The next step, and whether it is allowed (CR-RAID-AUTO-11/13/18).</summary>
    public bool CanRunQuick => _autoResult is { Accepted: true, Advice: RaidScanAdvice.QuickScan } && CanAssemble;

    /// <summary>
    /// After a Quick Scan result a Deep Scan is allowed too, for files missing from the folder
    /// tree.
    /// </summary>
    public bool CanRunDeep => _autoResult is { Accepted: true } r
        && r.Advice is RaidScanAdvice.DeepScan or RaidScanAdvice.FindLostPartitions or RaidScanAdvice.QuickScan
        && CanAssemble;

    public bool CanRunRaw => _autoResult is { Accepted: true, Advice: RaidScanAdvice.RawSearch } && CanAssemble;

    /// <summary>Only when the volume is not listed here (CR-RAID-AUTO-18).</summary>
    public bool CanOpenMembers => _autoResult?.Advice == RaidScanAdvice.OpenMembersIndividually
        && Members.Any(m => m.Source is { IsImage: true });

    private void ClearAutoResult()
    {
        if (_autoResult is null)
        {
            return;
        }

        _autoResult = null;
        RaiseAutoResult();
    }

    private void RaiseAutoResult()
    {
        foreach (var prop in new[]
        {
            nameof(HasAutoResult), nameof(AutoAdviceText), nameof(AutoSourceText), nameof(AutoTone),
            nameof(AutoBadge), nameof(CanRunQuick), nameof(CanRunDeep), nameof(CanRunRaw), nameof(CanOpenMembers),
        })
        {
            Raise(prop);
        }

        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Saves the array and scans it the way the findings recommend. Nothing runs
    /// on its own, and the operator sees which scan starts.
    /// </summary>
    private void RunRecommended(string mode)
    {
        // The array is saved before any scan, so the scan runs on what is recorded.
        var volume = SaveAndList();
        if (volume is null)
        {
            return;
        }

        var recover = _shell.Recover;
        _shell.CurrentPage = "Recover";
        switch (mode)
        {
            case "Quick":
                recover.QuickScanCommand.Execute(volume);
                break;
            case "Deep":
                recover.DeepScanCommand.Execute(volume);
                break;
            // RAW, and any other mode, only opens the scan choice on the selected volume rather
            // than starting a scan.
            default:
                recover.SelectedVolume = volume;
                recover.Flow = RecoverFlow.ScanType;
                break;
        }
    }

    /// <summary>Adds every image member to the file-system page's own list.</summary>
    private void OpenMembersInRecover()
    {
        // Disk members and missing slots are left out; only images are added.
        foreach (var source in Members.Select(m => m.Source).OfType<RaidMemberSource>().Where(s => s.IsImage))
        {
            _shell.Recover.AddImageFile(source.ImagePath);
        }

        _shell.CurrentPage = "Recover";
    }

    public ObservableCollection<RaidCandidateRow> Candidates { get; }

    public bool HasCandidates => Candidates.Count > 0;
    public bool HasDetection => _detection is not null;

    public string ConfidenceText => _detection is null ? "" : Loc.T(_detection.Confidence switch
    {
        RaidConfidence.High => "High Confidence",
        RaidConfidence.Medium => "Medium Confidence",
        RaidConfidence.Low => "Low Confidence",
        _ => "No Layout Found",
    });

    public Tone ConfidenceTone => _detection?.Confidence switch
    {
        RaidConfidence.High => Tone.Success,
        RaidConfidence.Medium => Tone.Info,
        RaidConfidence.Low => Tone.Warning,
        _ => Tone.Danger,
    };

    public string FindingsText => _detection is null ? "" : string.Join("\n", _detection.Findings.Select(f => "• " + Loc.T(f)));

    private async Task DetectAsync()
    {
        if (!await DemoMode.EnsureAsync(ProductFeature.Raid))
        {
            return;
        }

        var present = Members.Where(m => !m.IsMissing).Select(m => m.Source!).ToList();
        int total = Members.Count;

        var level = LevelIsGiven ? Level.Value : (RaidLevel?)null;

        // Detection never applies a rotation, a stripe size, a data offset or a
        // member order, so Level is the only control field it is given.
        var definition = new RaidDefinition { Level = default, Members = [.. present] };

        // The old candidates are dropped before the run so none of them stay on screen.
        ClearAutoResult();
        Candidates.Clear();
        _detection = null;
        RaiseDetection();

        var progress = new Progress<RaidDetectProgress>(p =>
        {
            Progress = p.Fraction;
            string stage = p.Stage;
            double percent = p.Fraction * 100;

            // Fraction (0-1) drives the bar directly. This status line is the
            // in-page "XX%" indicator, so update both on every engine callback.
            SetStatus(() => Loc.F("{0}… {1:0}%", Loc.T(stage), percent));
        });

        var result = await RunAsync(definition, "Opening the members read-only…",
            (readers, token) =>
            {
                var inputs = readers.Select((r, i) => new RaidMemberInput(r, present[i])).ToList();
                // The total always includes the missing slots here, unlike in Auto Build.
                return RaidDetector.Detect(inputs, new RaidDetectOptions { TotalMembers = total, Level = level }, progress, token);
            });

        if (result is null)
        {
            return;
        }

        _detection = result;

        int rank = 1;
        foreach (var candidate in result.Candidates)
        {
            Candidates.Add(new RaidCandidateRow(candidate, rank++));
        }

        RaiseDetection();
        SetStatus(() => result.Best is null
            ? Loc.T("No layout could be settled from the members' contents. Enter the layout, then use Preview to check it.")
            : Loc.F("{0} layout(s) found. The best one is filled in; check it with Preview.", Candidates.Count));

        if (result.Best is not null)
        {
            // Candidates[0] is taken as the best one, on the understanding that the detector lists
            // candidates best first.
            Use(Candidates[0]);
        }

        AuditLog.Info("raid", $"Detection on the RAID page: {result.ConfidenceText}, {result.Candidates.Count} candidate(s).");
    }

    public bool LevelIsGiven { get => _levelIsGiven; set => Set(ref _levelIsGiven, value); }

    private void RaiseDetection()
    {
        Raise(nameof(HasCandidates));
        Raise(nameof(HasDetection));
        Raise(nameof(ConfidenceText));
        Raise(nameof(ConfidenceTone));
        Raise(nameof(FindingsText));
    }

    /// <summary>Fills the controls and the members, in order, from a candidate.</summary>
    private void Use(RaidCandidateRow? row)
    {
        if (row is null)
        {
            return;
        }

        var definition = row.Model.Definition;

        // Kept across the fill, so the detection and its candidate list stay on screen.
        var preserved = _detection;
        var wasListed = Candidates.ToList();

        _level = Levels.First(l => l.Value == definition.Level);
        // A stripe size not on offer leaves the current one, so the controls can differ from the
        // candidate.
        _stripe = Stripes.FirstOrDefault(s => s.Value == definition.StripeBytes) ?? _stripe;
        _rotation = Rotations.First(r => r.Value == definition.Rotation);
        // The offset is in bytes and shown in sectors; 1048576 bytes shows as 2048.
        _dataOffsetText = (definition.DataOffset / RaidDefinition.Sector).ToString(System.Globalization.CultureInfo.CurrentCulture);
        TakeGroups(definition);

        Members.Clear();
        // Members are taken from the candidate in its order, missing members included, replacing
        // what the operator had.
        for (int i = 0; i < definition.MemberCount; i++)
        {
            Members.Add(new RaidMemberRow(definition.Members[i], i + 1));
        }

        foreach (var prop in new[] { nameof(Level), nameof(Stripe), nameof(Rotation), nameof(DataOffsetText), nameof(IsStriped), nameof(HasParity), nameof(IsNested), nameof(Groups), nameof(GroupStripe) })
        {
            Raise(prop);
        }

        MembersChanged();

        _detection = preserved;
        // The rows are only put back when they were cleared, so none is added twice.
        if (Candidates.Count == 0)
        {
            foreach (var row2 in wasListed)
            {
                Candidates.Add(row2);
            }
        }

        RaiseDetection();
        SelectedCandidate = row;
    }

    public RaidCandidateRow? SelectedCandidate { get => _selectedCandidate; set => Set(ref _selectedCandidate, value); }

    // --- Check layout ---

    public bool HasCheck => _check is not null;

    public string CheckText
    {
        get
        {
            if (_check is null)
            {
                return "";
            }

            // Checked == 0 means nothing could be compared, which is different from a score of
            // zero.
            return _check.Checked == 0
                ? Loc.T("No NTFS or ext structures were found to check the layout against. Use Preview to look inside it.")
                : Loc.F("{0} of the {1} file-system structures checked sit where this layout puts them ({2}).",
                    _check.Matched, _check.Checked, _check.ScoreText);
        }
    }

    /// <summary>
    /// At least 0.9 counts as a fit and 0.6 up to 0.9 as a partial fit; the badge below uses the
    /// same limits.
    /// </summary>
    public Tone CheckTone => _check is null || _check.Checked == 0
        ? Tone.Neutral
        : _check.Score >= 0.9 ? Tone.Success : _check.Score >= 0.6 ? Tone.Warning : Tone.Danger;

    public string CheckBadge => _check is null
        ? ""
        : Loc.T(_check.Checked == 0 ? "Nothing To Check" : _check.Score >= 0.9 ? "Layout Fits" : _check.Score >= 0.6 ? "Partly Fits" : "Does Not Fit");

    private void ClearCheck()
    {
        if (_check is null)
        {
            return;
        }

        _check = null;
        RaiseCheck();
    }

    private void RaiseCheck()
    {
        Raise(nameof(HasCheck));
        Raise(nameof(CheckText));
        Raise(nameof(CheckTone));
        Raise(nameof(CheckBadge));
    }

    private async Task CheckAsync()
    {
        var definition = Definition;
        if (definition is null)
        {
            return;
        }

        var result = await RunAsync(definition, "Checking the layout…",
            (readers, token) => RaidDetector.Check(definition, readers, token));

        if (result is null)
        {
            return;
        }

        _check = result;
        RaiseCheck();
        SetStatus(() => CheckText);
    }

    // --- Preview ---

    public ObservableCollection<RaidPreviewVolumeRow> PreviewVolumes { get; }
    public ObservableCollection<RaidPreviewFile> PreviewFiles { get; }

    public bool HasPreview => _preview is not null;

    public string PreviewVerdict => _preview?.Kind switch
    {
        null => "",
        RaidPreviewVerdict.NothingFound =>
            Loc.T("No partition table and no file system were found at the start of the assembled array. The layout is most likely wrong: try another member order, stripe size or data offset."),
        RaidPreviewVerdict.NotListable =>
            Loc.T("A volume was recognised, but not one whose files this version can list. A Deep Scan of the array can still find files by their content."),
        RaidPreviewVerdict.NoNames =>
            Loc.F("{0}: {1} file system found, but no names could be read from it. The layout may be wrong past its first stripe.",
                RaidPreviewVolumeRow.Translate(_preview!.FilesFrom), _preview.FileSystem),
        RaidPreviewVerdict.NamesRead =>
            Loc.F("{0}: {1} file system found, and its names read correctly. The layout looks right.",
                RaidPreviewVolumeRow.Translate(_preview!.FilesFrom), _preview.FileSystem),
        _ =>
            Loc.F("{0}: {1} file system found, but many of its names read as garbage. The member order or stripe size is probably wrong.",
                RaidPreviewVolumeRow.Translate(_preview!.FilesFrom), _preview.FileSystem),
    };

    public Tone PreviewTone => _preview?.LooksRight == true ? Tone.Success : Tone.Warning;

    public string PreviewBadge => _preview is null
        ? ""
        : Loc.T(_preview.LooksRight ? "Looks Right" : "Check The Layout");

    public string PreviewFilesHeader => _preview is null
        ? ""
        : Loc.F("First Names In {0} ({1})", RaidPreviewVolumeRow.Translate(_preview.FilesFrom), PreviewFiles.Count);

    private void ClearPreview()
    {
        if (_preview is null)
        {
            return;
        }

        _preview = null;
        PreviewVolumes.Clear();
        PreviewFiles.Clear();
        RaisePreview();
    }

    private void RaisePreview()
    {
        Raise(nameof(HasPreview));
        Raise(nameof(PreviewVerdict));
        Raise(nameof(PreviewTone));
        Raise(nameof(PreviewBadge));
        Raise(nameof(PreviewFilesHeader));
    }

    private async Task PreviewAsync()
    {
        var definition = Definition;
        if (definition is null)
        {
            return;
        }

        var result = await RunAsync(definition, "Assembling the array read-only…",
            (readers, token) =>
            {
                // The array is built from the readers that are open for this run only, and so is
                // gone when they are closed.
                var assembled = definition.Build(readers);
                return RaidPreview.Inspect(assembled, cancellation: token);
            });

        if (result is null)
        {
            return;
        }

        // Cleared after the run, so a stop or failure leaves the earlier preview on screen.
        ClearPreview();
        _preview = result;

        foreach (var v in result.Volumes)
        {
            PreviewVolumes.Add(new RaidPreviewVolumeRow(v));
        }

        foreach (var f in result.Files)
        {
            PreviewFiles.Add(f);
        }

        RaisePreview();
        SetStatus(() => PreviewVerdict);

        AuditLog.Info("raid", $"Preview of {definition.Summary}: {result.Volumes.Count} volume(s), {result.Files.Count} name(s), looks right: {result.LooksRight}.");
    }

    // --- Saving ---

    public ObservableCollection<SavedRaidRow> Saved { get; }

    public bool HasSaved => Saved.Count > 0;
    public bool IsEditing => _editingKey is not null;
    public string EditingText => Loc.T("Editing a saved array. Saving replaces it.");

    private void LoadSaved()
    {
        Saved.Clear();
        foreach (var definition in _shell.Recover.RaidStore.All())
        {
            Saved.Add(new SavedRaidRow(definition));
        }

        Raise(nameof(HasSaved));
    }

    /// <summary>
    /// Saves the array and lists it, so it appears both in the drive list and as
    /// a scan target. With <paramref name="scan"/> it then starts the scan.
    /// </summary>
    private void Save(bool scan)
    {
        var volume = SaveAndList();
        if (volume is null)
        {
            return;
        }

        var recover = _shell.Recover;

        if (scan)
        {
            recover.SelectedVolume = volume;
            recover.Flow = RecoverFlow.ScanType;
            _shell.CurrentPage = "Recover";
        }
        else
        {
            ToastService.Show(Loc.T("The array was added to the drive list under RAID And Volume Sets."), Tone.Success);
        }
    }

    private VolumeChoice? SaveAndList()
    {
        var definition = Definition;
        if (definition is null || definition.Problem() is not null)
        {
            return null;
        }

        var recover = _shell.Recover;
        if (recover.IsScanning || recover.IsRecovering)
        {
            ToastService.Show(Loc.T("The array can be added once the scan or recovery in progress has finished."), Tone.Warning);
            return null;
        }

        // The editing key passed in decides whether an existing record is replaced or a new one is
        // added.
        recover.RaidStore.Save(definition, _editingKey);
        // The key is taken from the new definition, so a later save replaces this record.
        _editingKey = definition.Key;
        Raise(nameof(IsEditing));
        LoadSaved();

        // Listing can fail after the save succeeded; the save is kept and the operator told.
        var volume = recover.RefreshConfiguredRaids(definition.Key);
        if (volume is null)
        {
            ToastService.Show(Loc.T("The array was saved, but it could not be listed. Refresh the drive list."), Tone.Warning);
        }

        return volume;
    }

    /// <summary>Fills the grouping controls from a definition, for editing or for a reading.</summary>
    private void TakeGroups(RaidDefinition definition)
    {
        // A saved value outside 2..8 is clamped, the same as the Groups setter.
        _groups = Math.Clamp(definition.Groups, 2, 8);
        _groupStripe = GroupStripes.FirstOrDefault(s => s.Value == definition.GroupStripeBytes) ?? GroupStripes[0];
    }

    /// <summary>Loads a saved array back into the editor.</summary>
    private void Edit(SavedRaidRow? row)
    {
        if (row is null)
        {
            return;
        }

        var definition = row.Model.Definition;

        // The members are matched against the disks now attached. A member that
        // is no longer there keeps what was saved, and a missing member stays
        // missing.
        var located = ScanTargets.ForRaid(definition, Disks.Select(d => d.Model).ToList());
        var members = definition.Members
            .Select((m, i) => m is null ? m : located.Raid?.Members[i] ?? m)
            .ToList();

        _level = Levels.First(l => l.Value == definition.Level);
        _stripe = Stripes.FirstOrDefault(s => s.Value == definition.StripeBytes) ?? _stripe;
        _rotation = Rotations.First(r => r.Value == definition.Rotation);
        _dataOffsetText = (definition.DataOffset / RaidDefinition.Sector).ToString(System.Globalization.CultureInfo.CurrentCulture);
        // Unlike Use, editing also brings back the saved name.
        _name = definition.Name;
        TakeGroups(definition);

        Members.Clear();
        for (int i = 0; i < members.Count; i++)
        {
            Members.Add(new RaidMemberRow(members[i], i + 1));
        }

        foreach (var prop in new[] { nameof(Level), nameof(Stripe), nameof(Rotation), nameof(DataOffsetText), nameof(Name), nameof(IsStriped), nameof(HasParity), nameof(IsNested), nameof(Groups), nameof(GroupStripe) })
        {
            Raise(prop);
        }

        // Candidates found for another array do not apply to the one being edited.
        ClearAutoResult();
        Candidates.Clear();
        _detection = null;
        RaiseDetection();

        MembersChanged();

        // Set after MembersChanged, so the page now counts as editing this record.
        _editingKey = definition.Key;
        Raise(nameof(IsEditing));
        Raise(nameof(EditingText));
    }

    private void Forget(SavedRaidRow? row)
    {
        if (row is null)
        {
            return;
        }

        if (_shell.Recover.IsScanning || _shell.Recover.IsRecovering)
        {
            ToastService.Show(Loc.T("The array can be removed once the scan or recovery in progress has finished."), Tone.Warning);
            return;
        }

        // Only the saved record is deleted; the members are not touched.
        _shell.Recover.RaidStore.Delete(row.Model.Definition.Key);

        if (_editingKey == row.Model.Definition.Key)
        {
            _editingKey = null;
            Raise(nameof(IsEditing));
        }

        LoadSaved();
        // A null key lists the arrays again without picking one.
        _shell.Recover.RefreshConfiguredRaids(null);

        ToastService.Show(Loc.T("The array was removed from the list. Nothing on its members was changed."), Tone.Success);
    }
}
