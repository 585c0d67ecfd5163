using System.Collections.ObjectModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using DataRecoveryPro.App.Localization;
using DataRecoveryPro.App.Services;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Encryption;
using DataRecoveryPro.Core.Preview;
using DataRecoveryPro.Core.Recovery;
using DataRecoveryPro.Core.Scanning;
using MahApps.Metro.IconPacks;
using Microsoft.Win32;

namespace DataRecoveryPro.App;

/// <summary>
/// Screen one, where recovery starts: drives listed grouped, a sortable file
/// table with preview and selection, and Scan / Resume / Stop / Recover.
/// </summary>
public sealed partial class RecoverViewModel : ObservableObject
{
    /// <summary>
    /// Splits the drives into the sections the location list shows: internal
    /// and external disks, opened images and saved scans, and volume sets.
    /// </summary>
    private void RebuildLocations()
    {
        // Lettered volumes come first, in letter order, followed by the whole
        // drives on disks that carry no lettered volume. The group the service
        // gave each one decides whether it is internal or external.
        var lettered = Volumes
            .Where(v => v.Target.Kind is not (ScanTargetKind.ImageFile)
                     && v.DriveLetter.Length > 0)
            .OrderBy(v => v.DriveLetter, StringComparer.OrdinalIgnoreCase).ToList();
        // Disks that already show a lettered volume are not listed again as whole drives.
        var letteredDisks = lettered.Select(v => v.DiskNumber).ToHashSet();
        // Only whole drives with a real disk number qualify; a negative number would be grouped
        // with nothing.
        var unlettered = Volumes
            .Where(v => v.Target.Kind == ScanTargetKind.WholeDisk
                     && v.DiskNumber >= 0
                     && !letteredDisks.Contains(v.DiskNumber))
            .OrderBy(v => v.DiskNumber).ToList();
        var local = lettered.Concat(unlettered).ToList();

        Fill(InternalLocations, local.Where(v => v.Group != "External And Removable"));
        Fill(ExternalLocations, local.Where(v => v.Group == "External And Removable"));
        Fill(OpenedLocations, Volumes.Where(v =>
            v.Target.Kind is ScanTargetKind.ImageFile));

        // Volume sets, scannable ones first; an array is followed by its
        // partitions in the order they lie on it.
        var sets = Volumes.Where(v => v.IsVolumeSet).ToList();
        // Partitions are keyed by the array they belong to, so each array below can fetch its own
        // members without a scan per array.
        var partitionsOf = sets.Where(v => v.Target.IsArrayPartition)
            .ToLookup(v => v.Target.PartitionOf, StringComparer.Ordinal);
        Fill(VolumeSetLocations, sets.Where(v => !v.Target.IsArrayPartition)
            .OrderBy(v => v.Target.CanScan ? 0 : 1)
            .ThenBy(v => v.Display, StringComparer.CurrentCultureIgnoreCase)
            .SelectMany(v =>
            {
                // An ordinary volume set stands alone; only a RAID array pulls its partitions in
                // after it.
                if (v.Target.Raid is null)
                {
                    return new[] { v };
                }

                // A lookup yields an empty sequence for a key with no entries, so an array with no
                // listed partitions still appears, alone.
                var members = partitionsOf[v.Target.VolumeKey]
                    .OrderBy(p => p.Target.StartOffset);
                // Prepend keeps the array itself ahead of its members.
                return members.Prepend(v);
            }));

        void Fill(ObservableCollection<VolumeChoice> target, IEnumerable<VolumeChoice> source)
        {
            // Cleared and refilled in place so the bound collection instance the view holds stays
            // the same.
            target.Clear();
            foreach (var v in source)
            {
                target.Add(v);
            }
        }

        // The headers and Has flags are computed from the collections, so they are raised after
        // all sections are filled.
        foreach (var name in new[]
        {
            nameof(InternalHeader), nameof(ExternalHeader), nameof(OpenedHeader),
            nameof(HasExternalLocations), nameof(HasOpenedLocations), nameof(HasAnyLocation),
            nameof(VolumeSetHeader), nameof(HasVolumeSetLocations),
        })
        {
            Raise(name);
        }
    }

    /// <summary>
    /// 'Recover' is not a volume and is not a lost file, so it has a section of
    /// its own, between Volume Sets and Lost Files. Every command it carries
    /// already exists: what it adds is that an ordinary user can find the
    /// handful of places that hold files worth looking in, without knowing what
    /// a Volume GUID is.
    /// </summary>
    private void BuildQuickAccess()
    {
        // Cleared first so a rebuild after a language change does not duplicate the items.
        QuickAccess.Clear();
        QuickAccess.Add(new QuickAccessItem(
            Loc.T("Disk Image"),
            Loc.T("A disk image file (.img, .dd, .vhd, .vmdk, .dmg, .E01 and more), scanned in place of the drive"),
            PackIconMaterialKind.Disc,
            new RelayCommand(_ => OpenImageFile(), _ => !IsScanning && !IsRecovering),
            "Open"));
        QuickAccess.Add(new QuickAccessItem(
            Loc.T("Resume Scan"),
            Loc.T("Reopen a saved scan's results, or resume a paused or stopped scan from where it stopped"),
            PackIconMaterialKind.ContentSaveOutline,
            new RelayCommand(async _ => await OpenScanFileAsync(), _ => !IsScanning && !IsRecovering),
            "Open"));
        QuickAccess.Add(new QuickAccessItem(
            Loc.T("Desktop"),
            Loc.T("Only the Desktop: files deleted from it, including through the Recycle Bin"),
            PackIconMaterialKind.DesktopClassic,
            new RelayCommand(async _ => await ScanFolderAsync(
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    Loc.T("Desktop")),
                _ => !IsScanning && !IsRecovering),
            "Scan"));
        QuickAccess.Add(new QuickAccessItem(
            Loc.T("Select Folder"),
            Loc.T("Pick any folder; only that folder and the folders inside it are scanned"),
            PackIconMaterialKind.FolderOpenOutline,
            new RelayCommand(async _ => await ChooseFolderScopeAsync(),
                _ => !IsScanning && !IsRecovering),
            "Choose"));
        QuickAccess.Add(new QuickAccessItem(
            Loc.T("Recycle Bin"),
            Loc.T("Files emptied from the system drive's Recycle Bin, under their original names"),
            PackIconMaterialKind.TrashCanOutline,
            new RelayCommand(async _ => await ScanFolderAsync(
                    Path.Combine(SystemDriveRoot, "$Recycle.Bin"),
                    Loc.T("Recycle Bin")),
                _ => !IsScanning && !IsRecovering),
            "Scan"));
        Raise(nameof(QuickAccessHeader));
    }

    /// <summary>
    /// Where the system drive's Recycle Bin lives. The letter is taken from the
    /// SystemDrive variable, since Windows may be installed on a drive other
    /// than C:; C: is used only when the variable is missing.
    /// </summary>
    private static string SystemDriveRoot
    {
        get
        {
            var systemDrive = Environment.GetEnvironmentVariable("SystemDrive");
            // SystemDrive is normally of the form "C:"; a backslash is appended so the result is a
            // root path that Path.Combine can join.
            return (systemDrive is { Length: > 0 } ? systemDrive : "C:") + @"\";
        }
    }

    private async Task ChooseFolderScopeAsync()
    {
        var dialog = new OpenFolderDialog
        {
            Title = Loc.T("Choose the folder the lost files were in"),
            Multiselect = false,
        };
        if (dialog.ShowDialog(Application.Current?.MainWindow) == true)
        {
            // The trailing backslash is trimmed so a folder path yields its last name; a drive
            // root such as "D:\" has no name, so the full path is used as the label.
            var leaf = Path.GetFileName(dialog.FolderName.TrimEnd('\\'));
            await ScanFolderAsync(dialog.FolderName,
                leaf is { Length: > 0 } ? leaf : dialog.FolderName);
        }
    }

    /// <summary>
    /// Re-translates every label RecoverViewModel produced at construction. WPF
    /// re-reads the bindings when its ResourceDictionary is swapped, but these had
    /// already been translated into the previous language and kept their value.
    /// </summary>
    public void RefreshLanguage()
    {
        // An empty name signals that every property changed, so all bound labels are read again in
        // the new language.
        Raise(string.Empty);
        foreach (var v in Volumes)
        {
            v.RefreshLanguage();
        }

        foreach (var group in DriveGroups)
        {
            group.RefreshLanguage();
        }

        // The quick access items and location sections hold text translated when they were built,
        // so they are rebuilt rather than only raised.
        BuildQuickAccess();
        RebuildLocations();
    }

    public bool PreviewPlayDirect
    {
        get => _previewPlayDirect;
        private set => Set(ref _previewPlayDirect, value);
    }

    /// <summary>The converter input format the previewed file plays through.</summary>
    public string? PreviewInputFormat
    {
        get => _previewInputFormat;
        private set => Set(ref _previewInputFormat, value);
    }

    /// <summary>
    /// The DHAV stream's own length, read off the drive. Seeding the slider's
    /// range with it rather than leaving it at zero is what lets the seek bar
    /// be dragged while conversion is still running.
    /// </summary>
    public TimeSpan PreviewLengthHint
    {
        get => _previewLengthHint;
        private set => Set(ref _previewLengthHint, value);
    }

    public string MediaFailureText
    {
        get => _mediaFailureText;
        private set => Set(ref _mediaFailureText, value);
    }

    /// <summary>
    /// Records how the file plays and, for a DHAV stream, reads the stream's
    /// length off the UI thread; a length that has not arrived is simply
    /// seeded later rather than holding anything up.
    /// </summary>
    private void PreparePlayback(FilePreview preview, FoundFileViewModel file)
    {
        // Any pending length read for the previous file is cancelled and the player state cleared
        // before the new file is set up.
        ResetPlayback();
        var engine = PreviewConverter.FindEngine();
        var playable = engine is not null;
        PreviewInputFormat = preview.ConverterInputFormat;
        // Direct play needs both a file that must be converted and an engine that can do it.
        PreviewPlayDirect = preview.ConvertToPlay && playable;
        MediaFailureText = playable ? ""
            : Loc.T("Windows has no decoder for this file, and FFmpeg, which " +
                    "DRE Pro uses to play such files, is not installed. Reinstall DRE Pro " +
                    "to restore it. The file is still recovered whole.");

        if (PreviewPlayDirect)
        {
            PreviewNote = string.Join(" ", new[]
                {
                    Loc.T("Windows has no player for this format, so DRE Pro plays it itself, with FFmpeg, straight from the drive. The file is not changed."),
                    preview.Note,
                }.Where(n => !string.IsNullOrEmpty(n)));
        }

        // Only a DHAV stream gets its length read here; other formats leave the hint at zero.
        if (preview.ConverterInputFormat == "dhav")
        {
            _lengthRead = new CancellationTokenSource();
            // Captured locally because ResetPlayback nulls the field and a later file replaces it;
            // the continuation must test the source that belonged to this read.
            var read = _lengthRead;
            var model = file.Model;
            // Under the media lock: the length is read through the same drive
            // handle the decoding stream uses, and a second reader on that
            // handle is what the lock exists to prevent.
            Task.Run(() =>
            {
                lock (_mediaLock)
                {
                    // With no reader open there is nothing to read through, so the result is null
                    // and no length is seeded.
                    return _mediaReader is { } reader
                        ? DirectPlayback.DhavLength(
                            (position, count) => FileContent.ReadRange(reader, model, position, count),
                            model.SizeInBytes)
                        : null;
                }
            }).ContinueWith(t =>
            {
                // The continuation runs on the UI thread, and by then another file may be selected
                // or playback reset; checking both the token and the selection keeps a late length
                // from being seeded onto the wrong file.
                if (read.IsCancellationRequested || !ReferenceEquals(SelectedFile, file))
                {
                    return;
                }

                // A failed read is only logged; the slider keeps a zero range and playback goes on
                // without the hint.
                if (t.IsFaulted)
                {
                    AuditLog.Debug("preview",
                        $"The length of '{model.Name}' could not be read: {t.Exception?.GetBaseException().Message}");
                }
                else if (t.Result is { } length)
                {
                    PreviewLengthHint = length;
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }
    }

    private void ResetPlayback()
    {
        _lengthRead?.Cancel();
        _lengthRead = null;
        PreviewPlayDirect = false;
        PreviewInputFormat = null;
        PreviewLengthHint = TimeSpan.Zero;
        MediaFailureText = "";
    }

    public void RequestThumbnail(FoundFileViewModel file)
    {
        // No thumbnail is fetched outside thumbnail view or while the preview is locked.
        if (!IsThumbnailView || IsPreviewLocked)
        {
            return;
        }

        // While a scan or recovery is running, the source is set to null so thumbnails do not read
        // the drive the operation is using.
        _thumbnails.SetSource(IsScanning || IsRecovering ? null : SelectedVolume?.Target);
        _thumbnails.Request(file);
    }

    public FoundFileViewModel? SelectedFile
    {
        get => _selectedFile;
        set
        {
            // Setting the same file again does nothing, so the preview is not reloaded.
            if (!Set(ref _selectedFile, value))
            {
                return;
            }

            Raise(nameof(HasSelectedFile));
            Raise(nameof(PreviewTitle));
            Raise(nameof(ShowPreviewLock));
            // With automatic preview the file is read as soon as it is
            // selected; otherwise it waits until Preview is chosen.
            if (AppSettings.Current.AutoPreview || value is null || IsPreviewMaximized)
            {
                LoadPreviewAsync(value);
            }
            else
            {
                ResetPreview();
                PreviewCaption = value.Name;
                PreviewNote = Loc.T("Automatic preview is off. Choose Preview to read this file.");
            }
        }
    }

    public string PreviewTitle => SelectedFile?.Name ?? Loc.T("Preview");

    public PreviewKind? CurrentPreviewKind
    {
        get => _previewKind;
        private set
        {
            if (!Set(ref _previewKind, value))
            {
                return;
            }

            foreach (var name in new[]
            {
                nameof(HasPreviewImage), nameof(HasPreviewText), nameof(HasPreviewDocument),
                nameof(HasPreviewTable), nameof(HasPreviewPdf), nameof(HasPreviewMedia),
                nameof(HasPreviewHex), nameof(ShowNoPreview),
                // Video and audio share the transport; whether it is video or a
                // music track cannot be decided until the kind has been read.
                nameof(HasPreviewVideo), nameof(HasPreviewAudio), nameof(ShowPreviewContent),
            })
            {
                Raise(name);
            }
        }
    }

    public BitmapSource? PreviewImage
    {
        get => _previewImage;
        private set
        {
            if (!Set(ref _previewImage, value))
            {
                return;
            }

            Raise(nameof(HasPreviewImage));
            Raise(nameof(HasDocumentThumbnail));
            Raise(nameof(ShowNoPreview));
        }
    }

    /// <summary>
    /// Pattern precedence makes this "not null and (Image or Pdf)"; a PDF page is shown as an
    /// image.
    /// </summary>
    public bool HasPreviewImage =>
        PreviewImage is not null && CurrentPreviewKind is PreviewKind.Image or PreviewKind.Pdf;

    // A document's embedded thumbnail is shown above its text, so it cannot claim
    // the whole pane the way a picture or a PDF page does.
    public bool HasDocumentThumbnail =>
        PreviewImage is not null && CurrentPreviewKind == PreviewKind.Document;

    public string? PreviewTextContent
    {
        get => _previewTextContent;
        private set
        {
            if (!Set(ref _previewTextContent, value))
            {
                return;
            }

            Raise(nameof(HasPreviewText));
            Raise(nameof(HasPreviewDocument));
            Raise(nameof(ShowNoPreview));
        }
    }

    /// <summary>
    /// Archives show their listing as text, so they share this flag with plain text.
    /// </summary>
    public bool HasPreviewText =>
        PreviewTextContent.Length > 0 && CurrentPreviewKind is PreviewKind.Text or PreviewKind.Details;

    /// <summary>
    /// The reading of a document. A document that was read as a table is
    /// shown in the table instead.
    /// </summary>
    public bool HasPreviewDocument =>
        CurrentPreviewKind == PreviewKind.Document && PreviewTable is null;

    public DataView? PreviewTable
    {
        get => _previewTable;
        private set
        {
            if (!Set(ref _previewTable, value))
            {
                return;
            }

            Raise(nameof(HasPreviewTable));
            Raise(nameof(HasPreviewDocument));
        }
    }

    public bool HasPreviewTable => PreviewTable is not null && CurrentPreviewKind == PreviewKind.Document;

    public bool HasPreviewPdf => CurrentPreviewKind == PreviewKind.Pdf && PdfPageCount > 0;

    /// <summary>The media the preview player opens.</summary>
    public Uri? PreviewMediaUri
    {
        get => _previewMediaUri;
        private set
        {
            if (!Set(ref _previewMediaUri, value))
            {
                return;
            }

            Raise(nameof(HasPreviewMedia));
            Raise(nameof(HasPreviewVideo));
            Raise(nameof(HasPreviewAudio));
        }
    }

    public bool HasPreviewMedia => CurrentPreviewKind == PreviewKind.Media && PreviewMediaUri is not null;

    public bool HasPreviewVideo =>
        HasPreviewMedia && SelectedFile?.Model.Category == FileCategory.Video;

    public bool HasPreviewAudio =>
        HasPreviewMedia && SelectedFile?.Model.Category != FileCategory.Video;

    public BitmapSource? PreviewThumbnail
    {
        get => _previewThumbnail;
        private set
        {
            if (Set(ref _previewThumbnail, value))
            {
                Raise(nameof(HasPreviewThumbnail));
            }
        }
    }

    public bool HasPreviewThumbnail => PreviewThumbnail is not null;

    public bool HasPreviewHex => CurrentPreviewKind == PreviewKind.Hex;

    /// <summary>
    /// Nothing is reported as missing while a preview is still loading or hidden behind the lock.
    /// </summary>
    public bool ShowNoPreview =>
        SelectedFile is not null && !IsPreviewLoading && !IsPreviewLocked
        && CurrentPreviewKind is null or PreviewKind.Unavailable;

    public bool ShowPreviewContent => !ShowNoPreview;

    public string PreviewCaption
    {
        get => _previewCaption;
        // The caption can come from the core in English, so it passes through the same translation
        // as the note.
        private set => Set(ref _previewCaption, CoreText(value));
    }

    public string PreviewNote
    {
        get => _previewNote;
        private set
        {
            // A note usually comes from the core in English, so it is
            // translated on the way in.
            if (Set(ref _previewNote, CoreText(value)))
            {
                Raise(nameof(HasPreviewNote));
            }
        }
    }

    public bool HasPreviewNote => PreviewNote.Length > 0;

    /// <summary>
    /// Translates a sentence the core wrote in English. A sentence known as it
    /// stands is translated whole; otherwise it is matched against the core's
    /// templates, and the template is translated with the inserted part kept.
    /// </summary>
    private static string CoreText(string text)
    {
        // English text and empty text are returned as they stand.
        if (string.IsNullOrEmpty(text) || Loc.Instance.Language.Code == "en")
        {
            return text;
        }

        var whole = Loc.Instance.TranslateExact(text);
        // TranslateExact returns its input when it knows no translation, so a changed string means
        // a whole-sentence match.
        if (!string.Equals(whole, text, StringComparison.Ordinal))
        {
            return whole;
        }

        // Each software vault note is a template with one inserted name.
        foreach (var template in SoftwareVaults.NoteTemplates)
        {
            var sentence = template.Split("{0}", StringSplitOptions.None);
            // A template with no "{0}" splits into one piece, and sentence[1] would then throw;
            // every vault template is expected to hold exactly one. The length test requires a
            // non-empty inserted name, so the prefix and suffix cannot overlap.
            if (text.Length <= sentence[0].Length + sentence[1].Length
                || !text.StartsWith(sentence[0], StringComparison.Ordinal)
                || !text.EndsWith(sentence[1], StringComparison.Ordinal))
            {
                continue;
            }

            // The slice keeps only the inserted name: for a prefix of 10 characters and a suffix
            // of 5 on a 30-character note, text[10..^5] gives the 15 characters between them.
            return Loc.F(template, text[sentence[0].Length..^sentence[1].Length]);
        }

        var byOwnWords = ("Recognised as {0}. DRE Pro has no viewer for this type, " +
                          "so its first bytes are shown. Recovery is not affected.").Split("{0}", StringSplitOptions.None);
        if (byOwnWords.Length == 2
            && text.Length > byOwnWords[0].Length + byOwnWords[1].Length
            && text.StartsWith(byOwnWords[0], StringComparison.Ordinal)
            && text.EndsWith(byOwnWords[1], StringComparison.Ordinal))
        {
            // Strict greater-than above guarantees this range holds at least one character.
            var format = text[byOwnWords[0].Length..^byOwnWords[1].Length];
            // The article belongs to the inserted format, not to the sentence.
            if (format.StartsWith("a ", StringComparison.Ordinal))
            {
                format = format[2..];
            }
            else if (format.StartsWith("an ", StringComparison.Ordinal))
            {
                format = format[3..];
            }
            return Loc.F(
                "Recognised as {0}. DRE Pro has no viewer for this type, so its first bytes are shown. Recovery is not affected.",
                Loc.Instance.TranslateExact(format));
        }

        return text;
    }

    public string PreviewFacts
    {
        get => _previewFacts;
        private set
        {
            if (Set(ref _previewFacts, value))
            {
                Raise(nameof(HasPreviewFacts));
            }
        }
    }

    public bool HasPreviewFacts => PreviewFacts.Length > 0;

    public bool IsPreviewLoading
    {
        get => _isPreviewLoading;
        private set
        {
            if (!Set(ref _isPreviewLoading, value))
            {
                return;
            }

            Raise(nameof(ShowNoPreview));
            Raise(nameof(ShowPreviewContent));
            Raise(nameof(CanOpenWithPassword));
        }
    }

    public string PreviewTab
    {
        get => _previewTab;
        set
        {
            if (!Set(ref _previewTab, value))
            {
                return;
            }

            // The lock card depends on the tab shown, as do the tab flags.
            Raise(nameof(ShowPreviewLock));
            Raise(nameof(IsPreviewTab));
            Raise(nameof(IsHexTab));
            Raise(nameof(IsInfoTab));
        }
    }

    // Two-way bindings use these; only setting one to true changes the tab.
    public bool IsPreviewTab
    {
        get => PreviewTab == "Preview";
        // Setting false is ignored, so a radio group unchecking one tab cannot clear the current
        // tab.
        set { if (value) PreviewTab = "Preview"; }
    }

    public bool IsHexTab
    {
        get => PreviewTab == "Hex";
        set { if (value) PreviewTab = "Hex"; }
    }

    public bool IsInfoTab
    {
        get => PreviewTab == "Info";
        set { if (value) PreviewTab = "Info"; }
    }

    public string HexText { get => _hexText; private set => Set(ref _hexText, value); }

    /// <summary>
    /// The file offset of the first byte the dump is showing. Stepping it moves
    /// the window through a file that can run to gigabytes, which would not be
    /// representable as an index into the rendered text.
    /// </summary>
    public long HexOffset
    {
        get => _hexOffset;
        private set
        {
            if (Set(ref _hexOffset, value))
            {
                Raise(nameof(HexPositionText));
            }
        }
    }

    /// <summary>Which bytes of the file the dump is showing.</summary>
    public string HexPositionText
    {
        get
        {
            var file = SelectedFile;
            if (file is null || file.Model.SizeInBytes <= 0)
            {
                return "";
            }

            // The end is inclusive and capped at the file size: for a file of 100 bytes at offset
            // 0 with a larger limit, this reads "Bytes 0–99 of 100".
            return Loc.F("Bytes {0:N0}–{1:N0} of {2:N0}",
                HexOffset, Math.Min(file.Model.SizeInBytes, HexOffset + KeyFileLimit) - 1,
                file.Model.SizeInBytes);
        }
    }

    public ICommand HexNextCommand { get; private set; } = null!;
    public ICommand HexPreviousCommand { get; private set; } = null!;
    public ICommand HexFirstCommand { get; private set; } = null!;
    public ICommand HexLastCommand { get; private set; } = null!;

    public int PdfPageCount
    {
        get => _pdfPageCount;
        private set
        {
            if (!Set(ref _pdfPageCount, value))
            {
                return;
            }

            Raise(nameof(HasPreviewPdf));
            Raise(nameof(PdfPageText));
            Raise(nameof(HasPdfPages));
        }
    }

    public int PdfPageIndex
    {
        get => _pdfPageIndex;
        private set
        {
            if (Set(ref _pdfPageIndex, value))
            {
                Raise(nameof(PdfPageText));
            }
        }
    }

    public bool HasPdfPages => PdfPageCount > 1;

    /// <summary>
    /// The page index is zero-based, so index 0 of 3 pages reads "Page 1 of 3".
    /// </summary>
    public string PdfPageText =>
        PdfPageCount == 0 ? "" : Loc.F("Page {0} of {1}", PdfPageIndex + 1, PdfPageCount);

    public ICommand PdfNextCommand { get; private set; } = null!;
    public ICommand PdfPreviousCommand { get; private set; } = null!;

    public bool IsPreviewMaximized
    {
        get => _isPreviewMaximized;
        set
        {
            if (!Set(ref _isPreviewMaximized, value))
            {
                return;
            }

            // A selected file that has not been read yet is read once the
            // preview is maximized.
            if (value && SelectedFile is not null
                && CurrentPreviewKind is null && !IsPreviewLoading)
            {
                LoadPreviewAsync(SelectedFile);
            }

            // Full screen only exists inside the maximized view, so leaving
            // that view leaves full screen too.
            if (!value)
            {
                // Turned off here because the full screen setter refuses only turning on, and full
                // screen must never outlast the maximized view.
                IsPreviewFullScreen = false;
            }

            Raise(nameof(PreviewImageZoomText));
        }
    }

    /// <summary>
    /// Only ever true while IsPreviewMaximized is also true: full screen is a
    /// refinement of the maximized overlay, not a third view with its own
    /// layout. The setter refuses to turn full screen on without that.
    /// </summary>
    public bool IsPreviewFullScreen
    {
        get => _isPreviewFullScreen;
        set
        {
            // Turning it off is always allowed; turning it on requires the maximized view.
            if (value && !IsPreviewMaximized)
            {
                return;
            }

            Set(ref _isPreviewFullScreen, value);
        }
    }

    public ICommand ToggleFullScreenPreviewCommand { get; private set; } = null!;

    /// <summary>
    /// One scale shared by the ordinary preview zoom and the maximized image
    /// overlay. Setting it outside 25%–800% clamps rather than throws.
    /// </summary>
    public double PreviewZoom
    {
        get => _previewZoom;
        set
        {
            // Set compares the clamped value, so asking for 10.0 while already at 8.0 changes
            // nothing and raises nothing.
            if (Set(ref _previewZoom, Math.Clamp(value, 0.25, 8.0)))
            {
                Raise(nameof(PreviewImageZoomText));
            }
        }
    }

    /// <summary>
    /// Formatted with no decimals: a zoom of 1.5 reads "150%".
    /// </summary>
    public string PreviewImageZoomText => $"{PreviewZoom * 100.0:0}%";

    public ICommand MaximizePreviewCommand { get; private set; } = null!;
    public ICommand RestorePreviewCommand { get; private set; } = null!;
    public ICommand TogglePreviewCommand { get; private set; } = null!;
    public ICommand NextFileCommand { get; private set; } = null!;
    public ICommand PreviousFileCommand { get; private set; } = null!;
    public ICommand ZoomInCommand { get; private set; } = null!;
    public ICommand ZoomOutCommand { get; private set; } = null!;
    public ICommand ZoomFitCommand { get; private set; } = null!;
    public ICommand ShowHexCommand { get; private set; } = null!;
    public ICommand CopyNameCommand { get; private set; } = null!;
    public ICommand CopyPathCommand { get; private set; } = null!;
    public ICommand TickFileCommand { get; private set; } = null!;
    public ICommand TickFolderCommand { get; private set; } = null!;
    public ICommand UntickFolderCommand { get; private set; } = null!;
    public ICommand RecoverFolderCommand { get; private set; } = null!;
}
