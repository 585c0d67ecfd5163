using System.ComponentModel;
using System.Windows.Media;
using DataRecoveryPro.App.Localization;
using DataRecoveryPro.Core.Encryption;
using DataRecoveryPro.Core.Organizing.Cctv;
using DataRecoveryPro.Core.Safety;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.App;

/// <summary>One row of <see cref="RecoverViewModel.Files"/>.</summary>
public sealed class FoundFileViewModel : ObservableObject
{
    private readonly Action? _onSelectionChanged;
    /// <summary>
    /// OrderRank and OrderStamp are left for the list's ordering code. Replace sets OrderStamp to 0
    /// when the row's file changes.
    /// </summary>
    internal int OrderRank;
    internal int OrderStamp;
    private bool _isSelected;
    private ImageSource? _thumbnail;
    private FoundFileViewModel? _duplicateOf;
    private int _copiesFound;

    public FoundFileViewModel(RecoverableFile file, Action? onSelectionChanged = null)
    {
        Model = file;
        _onSelectionChanged = onSelectionChanged;
        // Computed once from the first file. Replace does not recompute it, so a corrected file
        // keeps the folder the row was filed under.
        FolderKey = ResultFolders.FolderKey(file.OriginalPath);
        _isSelected = file.SelectedByDefault;
    }

    public RecoverableFile Model
    {
        get;
        private set;
    }

    /// <summary>
    /// Puts a corrected figure in behind this row, without displacing the list: the selection,
    /// the tile the cursor was on and the place a button handler is indexing from all stay valid.
    /// </summary>
    /// <returns>Whether the row became selected as a result, because the corrected file is chosen by default.</returns>
    internal bool Replace(RecoverableFile corrected)
    {
        // A row only becomes selected if the operator had not selected it and the old file was not
        // chosen by default. A row left unselected on purpose stays unselected unless the new file
        // is chosen by default.
        var becameSelected = !_isSelected && !Model.SelectedByDefault && corrected.SelectedByDefault;
        Model = corrected;
        // Set to 0 on every replacement, whatever was recorded before.
        OrderStamp = 0;
        if (becameSelected)
        {
            _isSelected = true;
        }
        // The old thumbnail may show the old bytes, so it is dropped and marked untried so the
        // preview pipeline renders it again.
        _thumbnail = null;
        ThumbnailTried = false;
        // Raising with an empty name tells bindings that every property may have changed. Almost
        // every property reads from Model.
        Raise(string.Empty);
        return becameSelected;
    }

    public string FolderKey
    {
        get;
    }

    internal FolderNode? TreeLeaf
    {
        get;
        set;
    }

    internal FolderNode? TypeLeaf
    {
        get;
        set;
    }

    internal FolderNode? CctvLeaf
    {
        get;
        set;
    }

    internal CctvRecording? Cctv
    {
        get;
        set;
    }

    /// <summary>Whether the file is video in a format a recorder or its export writes, and so may be a CCTV recording.</summary>
    internal bool LooksLikeHsDavVideo => CctvProbe.IsCandidate(Model);

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (Set(ref _isSelected, value))
            {
                _onSelectionChanged?.Invoke();
            }
        }
    }

    /// <summary>
    /// Updates the checkbox binding without invoking the selection callback, for bulk changes where
    /// the caller recounts once afterwards.
    /// </summary>
    internal void SetSelectedQuietly(bool value)
    {
        if (_isSelected == value)
        {
            return;
        }
        _isSelected = value;
        Raise(nameof(IsSelected));
    }

    /// <summary>
    /// Written by the preview pipeline, which has already checked which file this row is; the
    /// view never picks or opens anything itself.
    /// </summary>
    public ImageSource? Thumbnail
    {
        get => _thumbnail;
        internal set
        {
            if (Set(ref _thumbnail, value))
            {
                Raise(nameof(HasThumbnail));
            }
        }
    }

    public bool HasThumbnail => _thumbnail is not null;

    internal bool ThumbnailTried
    {
        get;
        set;
    }

    public string Name => Model.Name;

    public override string ToString()
    {
        return Name;
    }

    public string SizeText => DestinationGuard.FormatBytes(Model.SizeInBytes);

    public long SizeInBytes => Model.SizeInBytes;

    public string PathText => ResultFolders.DisplayPath(Model.OriginalPath) ?? Loc.T("No Folder (Found By Content)");

    public string ModifiedText => Model.Modified?.ToString("dd MMM yyyy HH:mm") ?? "—";

    public DateTime? Modified => Model.Modified;

    public string CategoryText => Model.Category.ToString();

    /// <summary>
    /// Partial shows as "Poor" here but as "Partial" in ConfidenceText; the two texts are kept
    /// separately on purpose.
    /// </summary>
    public string ChanceText => Model.Confidence switch
    {
        RecoveryConfidence.Excellent => "Excellent",
        RecoveryConfidence.Good => "Good",
        RecoveryConfidence.Partial => "Poor",
        RecoveryConfidence.None => "None",
        _ => "Unknown",
    };

    public int ChanceRank => ChanceRankOf(Model);

    /// <summary>
    /// Smaller means better, for sorting: Excellent 0, Good 1, Partial 2, damaged 3, anything else
    /// 4, None 5. None beats the damaged check, so a damaged file with no confidence ranks 5, not
    /// 3.
    /// </summary>
    internal static int ChanceRankOf(RecoverableFile file)
    {
        if (file.Confidence == RecoveryConfidence.None)
        {
            return 5;
        }
        if (file.IsDamaged)
        {
            return 3;
        }
        return file.Confidence switch
        {
            RecoveryConfidence.Excellent => 0,
            RecoveryConfidence.Good => 1,
            RecoveryConfidence.Partial => 2,
            _ => 4,
        };
    }

    /// <summary>The file extension, for showing file type alongside the name.</summary>
    public string Extension => ExtensionLabel(Model);

    internal static string ExtensionLabel(RecoverableFile file) =>
        Path.GetExtension(file.Name).TrimStart('.').ToUpperInvariant() is { Length: > 0 } e ? e : file.Category.ToString();

    /// <summary>Whether the bytes at the destination are really this file, as far as anything here can tell.</summary>
    public string ConfidenceText => Model.Confidence switch
    {
        RecoveryConfidence.Excellent => "Excellent",
        RecoveryConfidence.Good => "Good",
        RecoveryConfidence.Partial => "Partial",
        RecoveryConfidence.None => "None",
        _ => "Unknown",
    };

    public string ConfidenceBrushKey => Model.Confidence switch
    {
        RecoveryConfidence.Excellent or RecoveryConfidence.Good => "SuccessBrush",
        RecoveryConfidence.Partial => "WarningBrush",
        RecoveryConfidence.None => "DangerBrush",
        _ => "TextTertiaryBrush",
    };

    /// <summary>How this file was found: from a file system record, or by its content signature.</summary>
    public string MethodText
    {
        get
        {
            var repaired = Model.RepairNote;
            if (repaired is not null)
            {
                return Loc.F("Reconstructed From The Drive — {0}", Loc.T(repaired));
            }
            if (Model.IsDamaged)
            {
                return "Content Signature — Damaged, As Found On The Drive";
            }
            // Only file-table finds are worded as records. Any other method that is neither
            // repaired nor damaged reads as "Content Signature".
            return Model.Method != DiscoveryMethod.FileSystemRecord
                ? "Content Signature"
                : !Model.Exists ? "Deleted File Record" : "File System Record (Existing File)";
        }
    }

    /// <summary>
    /// Which product this is, when <see cref="SoftwareVaults"/> recognises the name, so a row an operator has not heard of says what the
    /// file it is looking at is for. Empty for an ordinary file.
    /// </summary>
    public string VaultText
    {
        get
        {
            var found = SoftwareVaults.ByName(Model.Name, Model.OriginalPath);
            return found is null ? "" : Loc.F(SoftwareVaults.Note(found), found.Product);
        }
    }

    public bool HasVaultText => VaultText.Length > 0;

    /// <summary>Whether this file was reconstructed from the drive rather than read back as it was.</summary>
    public bool IsRepaired => Model.RepairNote is not null;

    /// <summary>"Damaged, as found on the drive", whatever the confidence is.</summary>
    public bool IsDamaged => Model.IsDamaged;

    /// <summary>
    /// Why this file is not recoverable in full, when its condition says that is the case.
    /// </summary>
    public string? ConditionText => Model.Condition switch
    {
        FileCondition.ZeroedByDrive => "Zeroed By The Drive (TRIM)",
        FileCondition.Overwritten => "Overwritten",
        FileCondition.DamagedRecord => "Damaged Record",
        FileCondition.Fragment => "Fragment",
        FileCondition.PartlyMissing => "Partly On Missing RAID Member",
        _ => Model.IsSystemFile ? "System File" : null,
    };

    public string StatusText
    {
        get
        {
            if (Model.AwaitingCheck)
            {
                return "Not Checked Yet";
            }
            // A specific condition comes first, then damage. Table finds that were not repaired
            // show Existing or Deleted, and everything else shows Complete or Partial by
            // confidence.
            return ConditionText ?? (IsDamaged ? "Damaged" : Model.Method != DiscoveryMethod.Signature && !IsRepaired ? Model.Exists ? "Existing" : "Deleted" : Model.Confidence is RecoveryConfidence.Excellent or RecoveryConfidence.Good ? "Complete" : "Partial");
        }
    }

    public string StatusBrushKey
    {
        get
        {
            if (Model.AwaitingCheck)
            {
                return "TextTertiaryBrush";
            }
            // This brush follows the same order as StatusText, so colour and wording always agree.
            // A system file reads "System File" and is shown in tertiary colour.
            var r = Model.Condition;
            if (r == FileCondition.ZeroedByDrive || r == FileCondition.Overwritten)
            {
                return "DangerBrush";
            }
            else if (r == FileCondition.DamagedRecord || r == FileCondition.Fragment || r == FileCondition.PartlyMissing)
            {
                return "WarningBrush";
            }
            var s = Model.IsSystemFile;
            if (s)
            {
                return "TextTertiaryBrush";
            }
            return IsDamaged
            ? "DangerBrush"
            : Model.Method != DiscoveryMethod.Signature && !IsRepaired
                ? Model.Exists ? "SuccessBrush" : "WarningBrush"
                : Model.Confidence is RecoveryConfidence.Excellent or RecoveryConfidence.Good ? "SuccessBrush" : "WarningBrush";
        }
    }

    public string CategoryGlyph => RecoverViewModel.GlyphFor(Model.Category);

    /// <summary>
    /// The same-content file this one duplicates, when it duplicates anything: <see cref="DuplicateGroups"/>
    /// marks every copy but the one kept, and this is what lets the kept one say, beside its own
    /// file name, how many of them were marked.
    /// </summary>
    public FoundFileViewModel? DuplicateOf
    {
        get => _duplicateOf;
        // Each setter raises the derived duplicate properties only when the value actually
        // changed.
        internal set { if (Set(ref _duplicateOf, value)) RaiseDuplicate(); }
    }

    /// <summary>How many other copies of this file's content were marked as duplicates of it.</summary>
    public int CopiesFound
    {
        get => _copiesFound;
        internal set { if (Set(ref _copiesFound, value)) RaiseDuplicate(); }
    }

    public bool IsDuplicate => _duplicateOf is not null;

    internal void ClearDuplicate()
    {
        DuplicateOf = null;
        CopiesFound = 0;
    }

    /// <summary>
    /// Worded around whichever name is the one that survives. The kept row names the copies that
    /// were marked; a marked row names the file it duplicates instead, since that is what an
    /// operator with several of the same file needs to see.
    /// </summary>
    public string DuplicateText
    {
        get
        {
            var parent = _duplicateOf;
            if (parent is not null)
            {
                return Loc.F("Same content as {0} ({1}). This copy is not needed.", parent.Name, parent.PathText);
            }
            // A count of zero or less gives an empty text, which hides the line through
            // HasDuplicateText.
            return _copiesFound switch
            {
                1 => Loc.T("1 more file with the same content was found."),
                > 1 => Loc.F("{0} more files with the same content were found.", _copiesFound),
                _ => "",
            };
        }
    }

    public bool HasDuplicateText => DuplicateText.Length > 0;

    private void RaiseDuplicate()
    {
        Raise(nameof(IsDuplicate));
        Raise(nameof(DuplicateText));
        Raise(nameof(HasDuplicateText));
    }

    public string ReasonsText => string.Join(
        Environment.NewLine + "• ",
        new[] { Loc.T("Why This Confidence:") }.Concat(Model.ConfidenceReasons.Select(Loc.S)));
}
