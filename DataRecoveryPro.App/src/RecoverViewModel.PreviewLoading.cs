/*
 * Wires the preview pane's commands and shows a preview of the selected found file.
 * LoadPreviewAsync cancels any earlier load and clears the pane, builds a FilePreview on a worker
 * thread from a freshly opened drive reader, then hands it to ShowPreviewAsync, which routes it by
 * kind to image, PDF, document, media, text or hex display. State shared across loads
 * (_previewCancellation, _lastPreview, _pdf, and the media reader guarded by _mediaLock) is torn
 * down by ResetPreview before each new preview, so nothing from one file leaks into the next. Hex
 * paging, PDF paging and the password route each re-check that the selection is still the same
 * object before writing their results.
 */
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DataRecoveryPro.App.Controls;
using DataRecoveryPro.App.Localization;
using DataRecoveryPro.App.Services;
using DataRecoveryPro.App.Views;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Preview;
using DataRecoveryPro.Core.Scanning;
using Microsoft.Win32;

namespace DataRecoveryPro.App;

/// <summary>The preview pane — how a found file is shown, turned, marked and looked at.</summary>
public sealed partial class RecoverViewModel
    {
        public ICommand ExpandAllCommand { get; private set; }
        public ICommand CollapseAllCommand { get; private set; }

        private void InitialisePreview()
        {
            // Hex pages move by KeyFileLimit bytes, and Next stays enabled only while another page
            // starts before the end of the file.
            HexNextCommand = new RelayCommand(_ => _ = LoadHexAsync(HexOffset + KeyFileLimit),
                _ => SelectedFile is { } f && HexOffset + KeyFileLimit < f.Model.SizeInBytes);
            HexPreviousCommand = new RelayCommand(_ => _ = LoadHexAsync(Math.Max(0, HexOffset - KeyFileLimit)),
                _ => HexOffset > 0);
            HexFirstCommand = new RelayCommand(_ => _ = LoadHexAsync(0), _ => HexOffset > 0);
            // Rounds the last byte's offset down to a page boundary: with a 4096-byte page and a
            // 10000-byte file, 9999 / 4096 * 4096 = 8192; for an empty file, -1 / 4096 truncates
            // to 0.
            HexLastCommand = new RelayCommand(
                _ => { if (SelectedFile is { } f) _ = LoadHexAsync(Math.Max(0, (f.Model.SizeInBytes - 1) / KeyFileLimit * KeyFileLimit)); },
                _ => SelectedFile is { } f && HexOffset + KeyFileLimit < f.Model.SizeInBytes);

            // ShowPdfPageAsync bounds-checks the index itself, so these predicates only decide
            // whether the buttons are enabled.
            PdfNextCommand = new RelayCommand(async _ => await ShowPdfPageAsync(PdfPageIndex + 1),
                _ => PdfPageIndex + 1 < PdfPageCount);
            PdfPreviousCommand = new RelayCommand(async _ => await ShowPdfPageAsync(PdfPageIndex - 1),
                _ => PdfPageIndex > 0);

            // A row passed as the parameter is selected first; with nothing selected the pane is
            // not maximized.
            MaximizePreviewCommand = new RelayCommand(p =>
            {
                if (p is FoundFileViewModel f) SelectedFile = f;
                if (SelectedFile is not null) IsPreviewMaximized = true;
            });
            RestorePreviewCommand = new RelayCommand(_ => IsPreviewMaximized = false);
            // Going full screen from the docked pane maximizes it first; leaving full screen keeps
            // it maximized.
            ToggleFullScreenPreviewCommand = new RelayCommand(_ =>
            {
                if (!IsPreviewMaximized && SelectedFile is not null) IsPreviewMaximized = true;
                IsPreviewFullScreen = !IsPreviewFullScreen;
            }, _ => SelectedFile is not null);

            TogglePreviewCommand = new RelayCommand(_ => IsPreviewOpen = !IsPreviewOpen);
            // Stepping follows the filtered, sorted view's order, not the order of Files.
            NextFileCommand = new RelayCommand(_ => StepFile(1), _ => CanStepFile(1));
            PreviousFileCommand = new RelayCommand(_ => StepFile(-1), _ => CanStepFile(-1));

            // Each step is a factor of 1.25, so one in and one out returns to the same zoom apart
            // from rounding; Fit restores 1, the value ResetPreview also sets.
            ZoomInCommand = new RelayCommand(_ => PreviewZoom *= 1.25);
            ZoomOutCommand = new RelayCommand(_ => PreviewZoom /= 1.25);
            ZoomFitCommand = new RelayCommand(_ => PreviewZoom = 1);

            // Asking to see the hex opens the preview on it — there is no point pressing the button
            // for a preview the user then has to open.
            ShowHexCommand = new RelayCommand(p =>
            {
                if (p is FoundFileViewModel f) SelectedFile = f;
                PreviewTab = "Hex";
                if (!IsPreviewOpen && !IsPreviewMaximized) IsPreviewOpen = true;
            });

            CopyNameCommand = new RelayCommand(CopyNameFromRow);
            // Trailing backslashes are trimmed so the join uses exactly one: "C:\Photos\" and
            // "a.jpg" give "C:\Photos\a.jpg"; a null or empty folder copies just the name.
            CopyPathCommand = new RelayCommand(p =>
            {
                var f = (p as FoundFileViewModel) ?? SelectedFile;
                if (f is null) return;
                var path = f.Model.OriginalPath?.TrimEnd('\\') ?? "";
                CopyText(path.Length == 0 ? f.Name : path + "\\" + f.Name);
            });

            TickFileCommand = new RelayCommand(p =>
            {
                // Flips the row passed in, or the selected file when the parameter is not a row.
                if (((p as FoundFileViewModel) ?? SelectedFile) is { } f) f.IsSelected = !f.IsSelected;
            });
            // Falls back from the parameter to the selected folder, then to the selected type
            // node; SetFolderSelected ignores null.
            TickFolderCommand = new RelayCommand(p => SetFolderSelected(p as FolderNode ?? SelectedFolder ?? SelectedTypeNode, true));
            UntickFolderCommand = new RelayCommand(p => SetFolderSelected(p as FolderNode ?? SelectedFolder ?? SelectedTypeNode, false));
            // Every tick is cleared quietly first, so only the chosen folder's files are
            // recovered; it stops when MayRecover returns false and moves to the destination step
            // only if something ended up ticked.
            RecoverFolderCommand = new RelayCommand(p =>
            {
                var node = p as FolderNode ?? SelectedFolder ?? SelectedTypeNode;
                if (node is null) return;
                if (!MayRecover()) return;

                foreach (var f in Files) f.SetSelectedQuietly(false);
                SetFolderSelected(node, true);
                if (SelectedCount > 0) EnterDestination();
            }, _ => !IsScanning && !IsRecovering);
            ExpandAllCommand = new RelayCommand(p => SetExpanded(p as FolderNode, true));
            CollapseAllCommand = new RelayCommand(p => SetExpanded(p as FolderNode, false));
        }

        /// <summary>
        /// Empty text is ignored; a COMException from the clipboard, as when another process holds
        /// it open, is swallowed and no toast is shown.
        /// </summary>
        private static void CopyText(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            try { System.Windows.Clipboard.SetText(text); ToastService.Show(Loc.T("Copied."), Tone.Success); }
            catch (System.Runtime.InteropServices.COMException) { }
        }

        /// <summary>
        /// Ticks change through SetSelectedQuietly per file, and OnFileSelectionChanged and
        /// RefreshFilter run once after the loop rather than per file.
        /// </summary>
        private void SetFolderSelected(FolderNode? node, bool selected)
        {
            if (node is null) return;
            foreach (var file in Files)
                if (FileIsUnder(file, node)) file.SetSelectedQuietly(selected);
            OnFileSelectionChanged();
            RefreshFilter();
        }

        /// <summary>
        /// Recurses through the whole subtree, so the call depth equals the tree's depth.
        /// </summary>
        private static void SetExpanded(FolderNode? node, bool expanded)
        {
            if (node is null) return;
            node.IsExpanded = expanded;
            foreach (var child in node.Children) SetExpanded(child, expanded);
        }

        /// <summary>
        /// False when nothing is selected, when the view is not a ListCollectionView, or when the
        /// selected file is filtered out of it (IndexOf gives -1).
        /// </summary>
        private bool CanStepFile(int direction)
        {
            if (SelectedFile is null || FilesView is not ListCollectionView view) return false;
            var index = view.IndexOf(SelectedFile);
            return index >= 0 && index + direction >= 0 && index + direction < view.Count;
        }

        /// <summary>Shows the item next to the one being looked at, in the list's own order.</summary>
        private void StepFile(int direction)
        {
            if (SelectedFile is null || FilesView is not ListCollectionView view) return;
            var index = view.IndexOf(SelectedFile) + direction;
            // At either end of the list the selection stays where it is.
            if (index < 0 || index >= view.Count) return;
            SelectedFile = view.GetItemAt(index) as FoundFileViewModel;
        }

        /// <summary>
        /// The media URL is withdrawn and the PDF disposed before the bindable fields are cleared.
        /// CanOpenWithPassword is raised because it is computed from _lastPreview, and HexOffset
        /// and zoom go back to 0 and 1 so the next file starts on its first page, unscaled.
        /// </summary>
        private void ResetPreview()
        {
            WithdrawMedia();
            _pdf?.Dispose();
            _pdf = null;
            _lastPreview = null;
            Raise(nameof(CanOpenWithPassword));
            CurrentPreviewKind = null;
            PreviewImage = null;
            PreviewThumbnail = null;
            PreviewTextContent = "";
            PreviewTable = null;
            PreviewCaption = "";
            PreviewFacts = "";
            HexText = "";
            HexOffset = 0;
            PdfPageCount = 0;
            PdfPageIndex = 0;
            PreviewZoom = 1;
        }

        /// <summary>Withdraws the URL the media element was being given, so the reader it served stops.</summary>
        private void WithdrawMedia()
        {
            ResetPlayback();
            if (_mediaUri is not null) MediaPreviewServer.Instance.Withdraw(_mediaUri);
            _mediaUri = null;
            PreviewMediaUri = null;
            // Cleared under _mediaLock, the same lock the served range callback takes, so a
            // request in flight either finishes reading before disposal or finds null and returns
            // an empty array.
            lock (_mediaLock) { _mediaOwned?.Dispose(); _mediaOwned = null; _mediaReader = null; }
        }
        private async Task LoadPreviewAsync(FoundFileViewModel? file)
        {
            // Cancelling the earlier load makes it see its token after its await and leave without
            // writing into the pane.
            _previewCancellation?.Cancel();
            _previewCancellation?.Dispose();
            _previewCancellation = null;
            ResetPreview();
            Raise(nameof(HexPositionText));

            // With no file or no volume the pane stays cleared.
            if (file is null || SelectedVolume is not { } volume)
            {
                PreviewNote = "";
                return;
            }

            // A locked preview shows only the name and reads nothing from the drive.
            if (IsPreviewLocked)
            {
                PreviewCaption = file.Name;
                PreviewNote = "";
                Raise(nameof(ShowPreviewLock));
                Raise(nameof(ShowNoPreview));
                return;
            }

            // The source is kept in the field so the next call can cancel it, while the local
            // token keeps this call checking its own cancellation after the field is replaced.
            var cancellation = _previewCancellation = new CancellationTokenSource();
            var token = cancellation.Token;
            IsPreviewLoading = true;
            PreviewNote = Loc.T("Reading…");

            try
            {
                // The drive is opened on a worker thread and its owner disposed once the preview
                // is built; the token passed to Task.Run only stops work that has not yet started.
                var result = await Task.Run(() =>
                {
                    var reader = ScanTargets.Open(volume.Target, out var owned);
                    using (owned)
                        return reader is null
                            ? FilePreview.NotAvailable(Loc.T("The drive could not be opened to read this file."))
                            : _preview.Create(reader, file.Model);
                }, token);

                // A newer load may have begun during the await; returning here keeps its pane from
                // being overwritten by this stale result.
                if (token.IsCancellationRequested) return;
                await ShowPreviewAsync(volume, file, result, token);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                AuditLog.Debug("preview", $"Preview failed for '{file.Name}': {ex.Message}");
                // If ShowPreviewAsync had already filled HexText before failing, the hex stays
                // visible; otherwise the pane shows unavailable.
                CurrentPreviewKind = HexText.Length > 0 ? PreviewKind.Hex : PreviewKind.Unavailable;
                PreviewNote = Loc.T("Preview unavailable — the file may still be partially recoverable.");
            }
            finally
            {
                // When cancelled, the flag belongs to the newer load that has already set it true,
                // so it is left alone.
                if (!token.IsCancellationRequested) IsPreviewLoading = false;
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>Shows what a preview produced and asks what it would take to open the file.</summary>
        private async Task ShowPreviewAsync(VolumeChoice volume, FoundFileViewModel file,
            FilePreview result, CancellationToken token)
        {
            // _lastPreview is kept for CanOpenWithPassword. Empty parts are dropped from the
            // facts, so "1.2 MB" with no CCTV facts gives "1.2 MB" without a dangling separator.
            _lastPreview = result;
            PreviewCaption = result.Caption ?? file.Name;
            PreviewFacts = string.Join(" · ", new[] { result.Facts, CctvFacts(file.Cctv) }.Where(s => !string.IsNullOrEmpty(s)));

            // HexText is filled first from the head bytes so every fallback (ShowAsHex, the catch
            // in LoadPreviewAsync) has hex to show.
            if (result.Head is { Length: > 0 } head)
                HexText = PreviewService.HexDump(head);
            Raise(nameof(HexPositionText));

            switch (result.Kind)
            {
                // The guard sends an image result with no bytes past this case to default, where
                // it shows as unavailable.
                case PreviewKind.Image when result.Bytes is { Length: > 0 } imageBytes:
                    PreviewImage = DecodeImage(imageBytes);
                    var imageNote = result.Note ?? "";

                    // A format Windows cannot decode comes back as the raw bytes — the file itself is
                    // fine. Re-form it from those bytes rather than show it as digits; the bytes are shown otherwise.
                    if (PreviewImage is null
                        && PreviewConverter.IsStillImageFormat(file.Model.Extension))
                    {
                        // The conversion is capped at 2400 pixels wide, and a selection change
                        // during it abandons the result.
                        var converted = await PreviewConverter.StillImageAsync(imageBytes, file.Model.Extension, 2400, token);
                        if (token.IsCancellationRequested) return;
                        if (converted is not null)
                        {
                            var drawn = DecodeImage(converted);
                            if (drawn is not null)
                            {
                                PreviewImage = drawn;
                                imageNote = Loc.F("Windows has no decoder for {0} pictures, so DRE Pro drew this one itself. The file itself is recovered as it is.", file.Model.Extension.ToUpperInvariant());
                            }
                        }
                    }

                    // The listed extensions get the missing-decoder message; any other undecodable
                    // picture is treated as damaged.
                    if (PreviewImage is null)
                        ShowAsHex(result,
                            file.Model.Extension is "heic" or "heif" or "avif" or "webp" or "jxl"
                                ? Loc.F("Windows has no decoder installed for {0} pictures, so the bytes are shown. The file itself is recovered whole.", file.Model.Extension.ToUpperInvariant())
                                : Loc.T("This file could not be decoded as a picture, which usually means its first clusters have been reused. Recovery may still return part of it."));
                    else
                    {
                        CurrentPreviewKind = PreviewKind.Image;
                        PreviewNote = imageNote;
                    }
                    break;

                // Like images, a PDF result without bytes falls to default.
                case PreviewKind.Pdf when result.Bytes is { Length: > 0 } pdfBytes:
                    {
                        var pages = await PdfPages.OpenAsync(pdfBytes, result.PdfPassword);
                        // The pages are disposed here because _pdf never takes ownership of them
                        // on this path.
                        if (token.IsCancellationRequested) { pages?.Dispose(); return; }
                        if (pages is null)
                        {
                            ShowAsHex(result, PdfPages.LastWasProtected
                                ? Loc.T("This PDF is protected with a password, so its pages cannot be drawn. The file itself is recovered whole.")
                                : Loc.T("The PDF's pages could not be drawn, which can mean part of it has been overwritten. Recovery may still return a usable file."));
                            break;
                        }

                    // From here _pdf owns the pages; ResetPreview disposes them.
                    _pdf = pages;
                    CurrentPreviewKind = PreviewKind.Pdf;
                    PdfPageCount = pages.PageCount;
                    // Rebuilds the facts with the page count, replacing the CCTV facts set above:
                    // 1 gives "1 page", 12 gives "12 pages".
                    PreviewFacts = string.Join(" · ", new[] { result.Facts,
                        pages.PageCount == 1 ? Loc.T("1 page") : Loc.F("{0} pages", pages.PageCount) }.Where(s => !string.IsNullOrEmpty(s)));
                    await ShowPdfPageAsync(0);
                    PreviewNote = result.Note ?? "";
                    break;
                }

                // The grid is built only when rows exist, which also keeps ToDataView from seeing
                // an empty list.
                case PreviewKind.Document:
                    CurrentPreviewKind = PreviewKind.Document;
                    PreviewTextContent = result.Text ?? "";
                    PreviewTable = result.Table is { Count: > 0 } rows ? ToDataView(rows) : null;
                    if (result.Thumbnail is { Length: > 0 } preview) PreviewImage = DecodeImage(preview);
                    PreviewNote = result.Note ?? "";
                    break;

                // Media puts its thumbnail in PreviewThumbnail, leaving PreviewImage empty.
                case PreviewKind.Media:
                    CurrentPreviewKind = PreviewKind.Media;
                    PreviewTextContent = result.Text ?? "";
                    if (result.Thumbnail is { Length: > 0 } thumbnailBytes) PreviewThumbnail = DecodeImage(thumbnailBytes);
                    PublishMedia(volume, file, result);
                    PreviewNote = result.Note ?? "";
                    break;

                case PreviewKind.Text:
                case PreviewKind.Details:
                    CurrentPreviewKind = result.Kind;
                    PreviewTextContent = result.Text ?? "";
                    PreviewNote = result.Note ?? "";
                    break;

                case PreviewKind.Hex:
                    ShowAsHex(result, result.Note ?? "");
                    break;

                // Also reached by image and PDF results that carried no bytes.
                default:
                    CurrentPreviewKind = PreviewKind.Unavailable;
                    PreviewNote = result.Note ?? Loc.T("Preview unavailable — the file may still be recoverable.");
                    break;
            }

            // Raised at the end because both _lastPreview and the preview kind have changed.
            Raise(nameof(CanOpenWithPassword));
        }

        /// <summary>Falls back to the bytes a preview asked for — the file is never more than data.</summary>
        private void ShowAsHex(FilePreview result, string note)
        {
            // Hex only when head bytes exist; PreviewImage is cleared so a failed decode leaves no
            // picture beside the bytes.
            CurrentPreviewKind = result.Head is { Length: > 0 } ? PreviewKind.Hex : PreviewKind.Unavailable;
            PreviewImage = null;
            PreviewNote = note;
        }

        /// <summary>
        /// Publishes a video or audio file on a private URL so the element plays it — seeking seeks,
        /// and nothing beyond the clusters the file itself owns is read from the drive.
        /// </summary>
        private void PublishMedia(VolumeChoice volume, FoundFileViewModel file, FilePreview preview)
        {
            // Unlike the other paths, the reader opened here stays open for as long as the URL is
            // published, and WithdrawMedia is what closes it.
            var type = preview.MediaType ?? "application/octet-stream";

            // It serves a part on request, so seeking through a recording reads the clusters each
            // position owns and not the whole file.
            var reader = ScanTargets.Open(volume.Target, out var owned);
            if (reader is null)
            {
                // The owner is disposed here because it will not be stored.
                owned?.Dispose();
                CurrentPreviewKind = HexText.Length > 0 ? PreviewKind.Hex : PreviewKind.Unavailable;
                PreviewNote = Loc.T("The drive could not be opened to read this file.");
                return;
            }
            lock (_mediaLock) { _mediaReader = reader; _mediaOwned = owned; }
            var model = file.Model;
            // Each request reads only the asked range of the file's own clusters; once
            // WithdrawMedia clears the reader, requests get an empty array. An extension-less file
            // is published as "bin".
            _mediaUri = MediaPreviewServer.Instance.Publish(
                (offset, count) => { lock (_mediaLock) return _mediaReader is { } r ? FileContent.ReadRange(r, model, offset, count) : Array.Empty<byte>(); },
                model.SizeInBytes, type, model.Extension.Length > 0 ? model.Extension : "bin");
            PreparePlayback(preview, file);
            PreviewMediaUri = _mediaUri;
        }

        /// <summary>
        /// Out-of-range indexes are ignored. The index is set before rendering so the buttons
        /// update at once, and the render is 1400 wide.
        /// </summary>
        private async Task ShowPdfPageAsync(int index)
        {
            if (_pdf is not { } pages || index < 0 || index >= pages.PageCount) return;
            PdfPageIndex = index;
            var rendered = await pages.RenderAsync(index, 1400);
            // If another file replaced _pdf during the render, this page is discarded.
            if (ReferenceEquals(_pdf, pages)) PreviewImage = rendered;
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Reads one page of HexPageBytes on a worker thread with a freshly opened reader.
        /// HexOffset changes only after the read, so the paging commands work from the page last
        /// shown.
        /// </summary>
        private async Task LoadHexAsync(long offset)
        {
            if (SelectedFile is not { } file || SelectedVolume is not { } volume || IsPreviewLocked) return;
            var model = file.Model;

            var bytes = await Task.Run(() =>
            {
                var reader = ScanTargets.Open(volume.Target, out var owned);
                using (owned)
                    return reader is null ? Array.Empty<byte>() : FileContent.ReadRange(reader, model, offset, HexPageBytes);
            });

            // The user may have moved to another file during the read; its hex must not land on
            // that file.
            if (!ReferenceEquals(SelectedFile, file)) return;
            HexOffset = offset;
            HexText = bytes.Length == 0
                ? Loc.T("This part of the file could not be read.")
                : PreviewService.HexDump(bytes, offset);
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>Spreadsheet cells arrive as rows of text; a <see cref="DataTable"/> gives the grid real columns to bind.</summary>
        private static DataView ToDataView(IReadOnlyList<IReadOnlyList<string>> rows)
        {
            // Rows can be ragged: the grid takes the widest row's count, and shorter rows are
            // padded with "". Max needs at least one row, which the caller guarantees.
            var table = new DataTable();
            var columns = rows.Max(r => r.Count);
            // Spreadsheet-style names: index 0 gives A, 25 gives Z, 26 runs as 27 → 'A', then
            // (26)/26 = 1 → 'A', giving AA; 701 gives ZZ.
            static string ColumnName(int index)
            {
                string name = "";
                for (index++; index > 0; index = (index - 1) / 26)
                    name = (char)('A' + (index - 1) % 26) + name;
                return name;
            }
            // The "#" column holds 1-based row numbers.
            table.Columns.Add("#", typeof(string));
            for (var column = 0; column < columns; column++) table.Columns.Add(ColumnName(column), typeof(string));

            for (var row = 0; row < rows.Count; row++)
            {
                var values = new object[columns + 1];
                values[0] = (row + 1).ToString();
                for (var column = 0; column < columns; column++) values[column + 1] = column < rows[row].Count ? rows[row][column] : "";
                table.Rows.Add(values);
            }
            return table.DefaultView;
        }

        /// <summary>Decodes thumbnail bytes into a resource object that owns nothing, so it outlives the byte array.</summary>
        internal static BitmapSource? DecodeImage(byte[] bytes, int maxWidth = 2400)
        {
            try
            {
                // A thumbnail drawn on screen is small; one a file stores in full is not, and handing
                // display a 50-megapixel frame gains nothing. The decoder scales it down as it reads
                // instead of allocating the whole thing first, and the file itself is untouched — only
                // this on-screen copy is reduced.
                var requestWidth = maxWidth;

                // A first decode with DelayCreation and no caching is used only to learn the pixel
                // width and orientation, before the real decode reads from a second stream.
                using var probe = new MemoryStream(bytes, writable: false);
                var frame = BitmapDecoder.Create(probe,
                    BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.DelayCreation | BitmapCreateOptions.IgnoreColorProfile,
                    BitmapCacheOption.None).Frames[0];

                // The rotation a camera recorded is applied here, on the decoded copy — the file keeps
                // it, and anything opening it elsewhere applies it the same way.
                var orientation = ReadOrientation(frame.Metadata as BitmapMetadata);
                using var stream = new MemoryStream(bytes, writable: false);
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads every pixel during EndInit, so the using stream can close; Freeze
                // then lets the bitmap cross threads.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.CreateOptions = BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile;
                // Setting only the width keeps the aspect ratio: a 6000-pixel-wide photo is
                // decoded at 2400, and narrower ones at their own size.
                if (frame.PixelWidth > requestWidth) image.DecodePixelWidth = requestWidth; // scaled while reading, not after
                image.Rotation = orientation switch { 90 => Rotation.Rotate90, 180 => Rotation.Rotate180, 270 => Rotation.Rotate270, _ => Rotation.Rotate0 };
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                return image;
            }
            catch (Exception ex) when (ex is NotSupportedException or ArgumentException or FileFormatException
                or OverflowException or IOException or InvalidOperationException or COMException)
            {
                return null;
            }
        }

        /// <summary>
        /// The rotation a camera recorded, applied to the decoded copy only — the file keeps it, and
        /// anything opening it elsewhere applies it the same way. Zero when there is none, and none is
        /// assumed, because a phone photo stores it while a scanner one usually does not.
        /// </summary>
        private static int ReadOrientation(BitmapMetadata? metadata)
        {
            try
            {
                // EXIF orientation values 3, 6 and 8 map to 180, 90 and 270 degrees; mirrored
                // values and anything else give 0, as does metadata without the entry.
                return metadata?.GetQuery("/app1/ifd/{ushort=274}") is ushort orientation
                    ? orientation switch { 3 => 180, 6 => 90, 8 => 270, _ => 0 }
                    : 0;
            }
            catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException or ArgumentException or COMException)
            { return 0; }
        }

        /// <summary>
        /// False while loading, so the dialog cannot open over a half-built preview.
        /// </summary>
        public bool CanOpenWithPassword =>
            _lastPreview is { OpensWithPassword: true } && SelectedFile is not null && !IsPreviewLoading;

        public ICommand OpenWithPasswordCommand =>
            _openWithPasswordCommand ??= new RelayCommand(async _ => await OpenWithPasswordAsync(), _ => CanOpenWithPassword);

        /// <summary>Asks for the password a protected file was saved with and shows it opened, in memory only.</summary>
        private async Task OpenWithPasswordAsync()
        {
            // Checked again because the state may change between the button's enablement and this
            // call.
            if (SelectedFile is not { } file || SelectedVolume is not { } volume || !CanOpenWithPassword) return;

            FilePreview? opened = null;
            // Each attempt reopens the drive and tries the password; the callback returns success
            // and a message, and a success is captured in opened for use after the dialog closes.
            var dialog = new EncryptionUnlockDialog(new PasswordScheme(
                "Open A Password-Protected File",
                "Enter the password the file was saved with. DRE Pro opens it here so you can see what it holds.",
                Array.Empty<string>(),
                (password, _, _) =>
                {
                    var reader = ScanTargets.Open(volume.Target, out var owned);
                    using (owned)
                    {
                        if (reader is null) return (false, Loc.T("The drive could not be opened to read this file."));
                        opened = _preview.CreateWithPassword(reader, file.Model, password);
                        return opened is null
                            ? (false, Loc.T("That password does not open this file. Passwords are case-sensitive."))
                            : (true, "");
                    }
                })
            {
                Footer = "The file is decrypted in memory for this preview only. The password is not kept, nothing is written to the drive, and the file is recovered exactly as it is, still protected by its password.",
                ActionText = "Open",
                BusyText = "Checking the password…"
            }, file.Name);
            dialog.Owner = System.Windows.Application.Current?.MainWindow;
            // Nothing changes if the dialog was cancelled, no password worked, or another file was
            // selected while it was open.
            if (dialog.ShowDialog() != true || opened is null || !ReferenceEquals(SelectedFile, file)) return;

            // Cancels any load still in flight so it cannot overwrite this result, and gives
            // ShowPreviewAsync a token that a later selection can cancel.
            _previewCancellation?.Cancel();
            _previewCancellation?.Dispose();
            var cancellation = _previewCancellation = new CancellationTokenSource();
            ResetPreview();
            AuditLog.Info("preview", $"A password-protected {file.Model.Extension} file was opened for preview with the password entered (not kept).");
            await ShowPreviewAsync(volume, file, opened, cancellation.Token);
            CommandManager.InvalidateRequerySuggested();
        }

        public bool IsArranging
        {
            get => _isArranging;
            private set
            {
                // Set returns false when the value is unchanged, so the stage is blanked only when
                // arranging actually ends.
                if (!this.Set(ref _isArranging, value, nameof(IsArranging))) return;
                if (!value) ArrangingStage = "";
            }
        }

        public string ArrangingStage
        {
            get => _arrangingStage;
            private set => this.Set(ref _arrangingStage, value, nameof(ArrangingStage));
        }

        /// <summary>Names the step being worked on and lets the screen draw it before the work goes on.</summary>
        private async Task ArrangeStepAsync(string stage)
        {
            ArrangingStage = Loc.T(stage);
            await Dispatcher.Yield(DispatcherPriority.Background);
        }

        public ObservableCollection<VolumeRow> ScanVolumes { get; }
    }
