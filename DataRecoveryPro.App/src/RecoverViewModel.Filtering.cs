/*
 * Decides which found files the results list shows, keeps tick totals and the destination check up
 * to date, and works out the folders that ticked files are recovered into. Tab, folder and filter
 * changes all end in RefreshFilter, which filters a snapshot of the files either inline or on the
 * thread pool. The counters _shownGeneration and _shownAt make sure an older pass never replaces a
 * newer one, while _filterRunning and _filterAgain fold requests that arrive during a pass into
 * one rerun. Destination checks use _destinationCheckVersion the same way, so only the latest
 * result is shown. The rest of the file opens vaults and disk images, formats hex rows and builds
 * the recovery folder layout.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using DataRecoveryPro.App.Controls;
using DataRecoveryPro.App.Services;
using DataRecoveryPro.App.Views;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Licensing;
using DataRecoveryPro.Core.Recovery;
using DataRecoveryPro.Core.Reporting;
using DataRecoveryPro.Core.Safety;
using DataRecoveryPro.Core.Sanitization;
using DataRecoveryPro.Core.Scanning;
using Microsoft.Win32;
using DataRecoveryPro.App.Localization;
namespace DataRecoveryPro.App;

public sealed partial class RecoverViewModel : ObservableObject
{
	public bool ShowFolderTree
	{
		get
		{
			return _showFolderTree;
		}
		set
		{
			// Set returns true only when the value really changed, so the dependent properties are
			// raised and the list is refiltered only on a real tab switch.
			if (Set(ref _showFolderTree, value, "ShowFolderTree"))
			{
				Raise("ShowTypeList");
				Raise("FolderTabChosen");
				Raise("TypeTabChosen");
				Raise("ShowRawEmptyNote");
				Raise("SelectedVolumeRow");
				Raise("HasSelectedVolumeRow");
				RefreshFilter();
			}
		}
	}

	public bool ShowTypeList
	{
		get
		{
			return !ShowFolderTree;
		}
		set
		{
			ShowFolderTree = !value;
		}
	}

	/// <summary>The bar's two tabs.  Files are recovered from one tab at a time, so switching clears every tick
	/// and says so on a toast.</summary>
	public bool FolderTabChosen
	{
		get
		{
			return ShowFolderTree;
		}
		set
		{
			// Choosing the tab that is already shown does nothing, so the ticks are kept.
			if (value == ShowFolderTree)
			{
				return;
			}
			// Ticks are cleared only when some exist, and OnFileSelectionChanged runs once after
			// the loop, so the totals are recounted once for the whole batch.
			if (Files.Any((FoundFileViewModel f) => f.IsSelected))
			{
				foreach (FoundFileViewModel file in Files)
				{
					file.SetSelectedQuietly(false);
				}
				OnFileSelectionChanged();
				ToastService.Show(Loc.T("Ticks cleared. Files are recovered from one tab at a time, laid out as that tab shows them."), Tone.Info);
			}
			// The tab changes only after the ticks are cleared, so the refresh that follows
			// already sees no ticks.
			ShowFolderTree = value;
		}
	}

	public bool TypeTabChosen
	{
		get
		{
			return !ShowFolderTree;
		}
		set
		{
			// This goes through FolderTabChosen so the same tick clearing applies from either tab.
			FolderTabChosen = !value;
		}
	}

	public ObservableCollection<FolderNode> FolderRoots { get; }

	public FolderNode SelectedFolder
	{
		get
		{
			return _selectedFolder;
		}
		set
		{
			// The current node is read before the change so it can be handed to Remember
			// afterwards. Clearing to null remembers nothing.
			FolderNode folderNode = CurrentFolderNode;
			if (!Set(ref _selectedFolder, value, "SelectedFolder"))
			{
				return;
			}
			if (value != null && folderNode != value)
			{
				Remember(folderNode);
			}
			Raise("SelectedVolumeRow");
			Raise("HasSelectedVolumeRow");
			RefreshFilter();
		}
	}

	private bool Matches(FoundFileViewModel f)
	{
		// The tree test runs first, and the other filters run only for rows that pass it.
		if (MatchesTree(f))
		{
			return MatchesFilters(f);
		}
		return false;
	}

	/// <summary>Every filter test except the tree's own.</summary>
	private bool MatchesFilters(FoundFileViewModel f)
	{
		if (!MatchesStatus(f))
		{
			return false;
		}
		if (!MatchesCategory(f) || !MatchesDate(f) || !MatchesSize(f))
		{
			return false;
		}
		// Index 0, or any index not listed, lets every confidence through.
		switch (ConfidenceFilterIndex)
		{
		case 1:
			// "Excellent Or Good".
			if (f.Model.Confidence == RecoveryConfidence.Excellent || f.Model.Confidence == RecoveryConfidence.Good)
			{
				break;
			}
			return false;
		case 2:
			// "Partial Only".
			if (f.Model.Confidence == RecoveryConfidence.Partial)
			{
				break;
			}
			return false;
		}
		// Index 1 keeps file-system records, index 2 keeps signature finds, and any other index
		// keeps both.
		switch (MethodFilterIndex)
		{
		case 1:
			if (f.Model.Method == DiscoveryMethod.FileSystemRecord)
			{
				break;
			}
			return false;
		case 2:
			if (f.Model.Method == DiscoveryMethod.Signature)
			{
				break;
			}
			return false;
		}
		// The search query runs last, against both the shown name and the original path.
		return _search.Matches(f.Name, f.Model.OriginalPath);
	}

	private void RefreshFilter()
	{
		// The pass works on a copy of the list, and every call takes a new generation number, even
		// a call that runs inline.
		FoundFileViewModel[] array = _files.ToArray();
		FileOrder order = new FileOrder(SortIndex, _viewStamp);
		int generation = ++_shownGeneration;
		// Small lists are filtered on the calling thread. Setting _shownAt here makes any older
		// off-thread pass that finishes later be dropped.
		if (array.Length < FilterOffThreadAbove)
		{
			_shownAt = generation;
			_shown.ReplaceAll(Filtered(array, order));
			ApplyTallies(Tally(array));
			AfterFilter();
		}
		else if (_filterRunning)
		{
			// A pass is already running, so this only raises the flag; that pass's finally block
			// queues the rerun.
			_filterAgain = true;
		}
		else
		{
			// The task is not awaited, so the caller returns at once and the pass applies its own
			// result when it finishes.
			RefreshFilterAsync(array, order, generation);
		}
	}

	/// <summary>The filter's full pass over a large list, off the dispatcher.  The snapshot and the order were taken there, so a scan or a
	/// sort that arrives mid-pass queues the next pass instead.  A pass older than one already shown is dropped whole.</summary>
	private async Task RefreshFilterAsync(FoundFileViewModel[] rows, FileOrder order, int generation)
	{
		// Taken before the pass starts, so the log can report time spent off the window separately
		// from time spent on it.
		long queued = Stopwatch.GetTimestamp();
		_filterRunning = true;
		List<FoundFileViewModel> visible;
		Dictionary<FolderNode, (int Found, long Bytes)> tallies;
		try
		{
			(visible, tallies) = await Task.Run(delegate
			{
				List<FoundFileViewModel> visible2 = Filtered(rows, order);
				return (visible: visible2, tallies: Tally(rows));
			});
		}
		catch (Exception ex) when (ex is InvalidOperationException || ex is ArgumentException || ex is NullReferenceException)
		{
			// Only these three exception types are caught: the pass is dropped and a rerun is
			// flagged. Other exception types are not caught here.
			AuditLog.Debug("recover", "A filter pass was dropped: " + ex.Message);
			_filterAgain = true;
			return;
		}
		finally
		{
			// The finally block runs before the result is applied and also on the catch's return,
			// so a failed pass queues its own rerun here.
			_filterRunning = false;
			if (_filterAgain)
			{
				_filterAgain = false;
				QueueFilter();
			}
		}
		// Example: if pass 5 finishes after inline pass 6 set _shownAt to 6, then 5 < 6 and pass 5
		// is thrown away whole.
		if (generation >= _shownAt)
		{
			_shownAt = generation;
			long sorting = Stopwatch.GetTimestamp();
			_shown.ReplaceAll(visible);
			ApplyTallies(tallies);
			AfterFilter();
			TimeSpan show = Stopwatch.GetElapsedTime(sorting);
			// Only slow applies are logged: 200 ms or more spent replacing the rows and tallies.
			if (show.TotalMilliseconds >= 200.0)
			{
				// This measures from when the pass was queued to when it started being applied,
				// which is the time worked out away from the window.
				TimeSpan that = Stopwatch.GetElapsedTime(queued, sorting);
				string message = $"List of {visible.Count:N0} of {rows.Length:N0} files shown: worked out in {that.TotalMilliseconds:N0} ms away from the window, {show.TotalMilliseconds:N0} ms on it.";
				AuditLog.Info("recover", message);
			}
		}
	}

	/// <summary>
	/// Raises every property that depends on the shown rows, once after each pass that is applied.
	/// </summary>
	private void AfterFilter()
	{
		RaisePane();
		Raise("VisibleCountText");
		Raise("HasActiveFilter");
		Raise("HasFilterChoice");
		Raise("AllVisibleChecked");
		Raise("ResultsBreadcrumb");
	}

	/// <summary>On whenever the search box has anything in it or a filter is chosen.</summary>
	public bool HasActiveFilter
	{
		get
		{
			if (!_search.IsEmpty)
			{
				return true;
			}
			return HasFilterChoice;
		}
	}

	/// <summary>On whenever any of the filter choices differs from showing everything.</summary>
	public bool HasFilterChoice
	{
		get
		{
			// When all three drop-downs show everything, the answer depends only on the browse
			// filters.
			if (ConfidenceFilterIndex == 0 && MethodFilterIndex == 0 && StatusFilterIndex == 0)
			{
				return HasBrowseFilter;
			}
			return true;
		}
	}

	/// <summary>Put every filter back the way a new case starts, then refresh the list once.</summary>
	private void ClearFilters()
	{
		// Backing fields are written directly with explicit Raise calls, and RefreshFilter runs
		// once at the end rather than once for each filter.
		ClearBrowseFilters();
		_searchText = "";
		_search = FileSearchQuery.Empty;
		Raise("SearchText");
		_confidenceFilterIndex = 0;
		Raise("ConfidenceFilterIndex");
		_methodFilterIndex = 0;
		Raise("MethodFilterIndex");
		_statusFilterIndex = 0;
		Raise("StatusFilterIndex");
		_selectedCategoryTile = AllTile;
		Raise("SelectedCategoryTile");
		FolderNode selectedFolder = _selectedFolder;
		// The old nodes are unselected before the fields are cleared, so the tree no longer
		// highlights them.
		if (selectedFolder != null)
		{
			selectedFolder.IsSelected = false;
		}
		FolderNode selectedType = _selectedTypeNode;
		if (selectedType != null)
		{
			selectedType.IsSelected = false;
		}
		_selectedFolder = null;
		Raise("SelectedFolder");
		_selectedTypeNode = null;
		Raise("SelectedTypeNode");
		Raise("SelectedVolumeRow");
		Raise("HasSelectedVolumeRow");
		RefreshFilter();
	}

	public string VisibleCountText
	{
		get
		{
			// With no files at all the count text is empty rather than zero.
			if (Files.Count == 0)
			{
				return "";
			}
			// A ListCollectionView gives the filtered count directly; any other view is
			// enumerated. Example: 1,200 found with 300 passing gives the "300 Of … Shown" form.
			int num = ((FilesView is ListCollectionView listCollectionView) ? listCollectionView.Count : FilesView.Cast<object>().Count());
			string text = Loc.F("{0:N0} Recoverable", RecoverableCount);
			if (num != Files.Count)
			{
				return Loc.F("{0:N0} Of {1} Shown · {2}", num, FilesText(Files.Count), text);
			}
			return Loc.F("{0} Found · {1}", FilesText(Files.Count), text);
		}
	}

	/// <summary>
	/// This counts over every found file, not just the shown ones, and recounts on each read.
	/// </summary>
	public int RecoverableCount => Files.Count((FoundFileViewModel f) => f.Model.IsRecoverable);

	public void OpenVault()
	{
		OpenFileDialog openFileDialog = new OpenFileDialog
		{
			Title = "Open A Data Sanitization Pro Recovery Vault",
			Filter = "Recovery Vault (*.dspvault)|*.dspvault|All Files (*.*)|*.*",
			CheckFileExists = true
		};
		// A null result from ShowDialog counts as cancelled.
		if (openFileDialog.ShowDialog().GetValueOrDefault())
		{
			OpenVault(openFileDialog.FileName);
		}
	}

	/// <summary>Opens a scan state, vault or disk image handed to the program from outside.  Anything else is ignored.</summary>
	public async Task OpenFileAsync(string path)
	{
		// A path that does not exist is ignored without any message.
		if (!File.Exists(path))
		{
			return;
		}
		if (path.EndsWith(".drpscan", StringComparison.OrdinalIgnoreCase))
		{
			await OpenScanStateAsync(path);
		}
		else if (path.EndsWith(".dspvault", StringComparison.OrdinalIgnoreCase))
		{
			OpenVault(path);
		}
		else if (IsDiskImagePath(path))
		{
			// Polls every 100 ms until volume loading ends, so the image is added to a settled
			// list. There is no time limit.
			while (IsLoadingVolumes)
			{
				await Task.Delay(100);
			}
			AddImageFile(path);
		}
	}

	/// <summary>The container extensions the file-system engines read directly — .E01, .VHD, .VMDK and the rest — as well as numbered split-image parts such as .001.</summary>
	public static bool IsDiskImagePath(string path)
	{
		// The extension is lower-cased, so .E01 and .e01 both match.
		string extension = Path.GetExtension(path).ToLowerInvariant();
		switch (extension)
		{
		case ".img":
		case ".ima":
		case ".iso":
		case ".raw":
		case ".bin":
		case ".dsk":
		case ".dmg":
		case ".vhd":
		case ".vdi":
		case ".hds":
		case ".cue":
		case ".nrg":
		case ".mds":
		case ".e01":
		case ".s01":
		case ".ofb":
		case ".tar":
		case ".dd":
		case ".vhdx":
		case ".avhd":
		case ".vmdk":
		case ".qcow":
		case ".ufdr":
		case ".avhdx":
		case ".qcow2":
		case ".sparseimage":
			return true;
		default:
			// Numbered split parts: ".001" gives "001", which is all digits, so it is true. ".7"
			// is only two characters, so it falls to false, and so does a path with no extension.
			if (extension.Length >= 3)
			{
				return extension.Skip(1).All(char.IsDigit);
			}
			return false;
		}
	}

	private void OpenVault(string path)
	{
		// The first attempt uses no passphrase. The dialog repeats for as long as the passphrase
		// is wrong, and cancelling returns without any message.
		VaultOpenResult vaultOpenResult = VaultSectorReader.Open(path, null);
		while (vaultOpenResult.Failure == VaultOpenFailure.WrongPassphrase)
		{
			VaultPassphraseDialog vaultPassphraseDialog = new VaultPassphraseDialog(Path.GetFileName(path))
			{
				Owner = global::System.Windows.Application.Current?.MainWindow
			};
			if (!vaultPassphraseDialog.ShowDialog().GetValueOrDefault() || vaultPassphraseDialog.Passphrase == null)
			{
				return;
			}
			vaultOpenResult = VaultSectorReader.Open(path, vaultPassphraseDialog.Passphrase);
		}
		if (!vaultOpenResult.Opened)
		{
			Stage = "That vault could not be opened.";
			ResultSummary = vaultOpenResult.Message;
			AuditLog.Warning("vault", path + ": " + vaultOpenResult.Message);
			return;
		}
		VaultSectorReader reader = vaultOpenResult.Reader;
		// The opened reader is kept in _openVaults.
		_openVaults.Add(reader);
		string text = Path.GetFileName(path);
		IReadOnlyList<VaultVolume> list = VaultVolumes.Enumerate(reader);
		VolumeChoice volumeChoice = null;
		// Each volume in the vault becomes its own scan target in the "Recovery Vaults" group, and
		// the first one added is selected.
		foreach (VaultVolume item in list)
		{
			VolumeChoice volumeChoice2 = new VolumeChoice(new ScanTarget
			{
				Kind = ScanTargetKind.Vault,
				Title = item.Label,
				Detail = item.TypeName,
				SizeInBytes = item.LengthBytes,
				Group = "Recovery Vaults",
				VaultReader = item.Reader,
				Note = Loc.F("From {0}", text)
			});
			RememberVaultFile(volumeChoice2, path);
			Volumes.Add(volumeChoice2);
			volumeChoice = volumeChoice ?? volumeChoice2;
		}
		if (volumeChoice != null)
		{
			SelectedVolume = volumeChoice;
		}
		Stage = "Vault opened. Choose what to scan, then scan it as you would a drive.";
		// DateTime.MinValue in the header is read as "no date given".
		string text2 = ((reader.Header.CreatedAtUtc == DateTime.MinValue) ? "Date Not Stated" : reader.Header.CreatedAtUtc.ToLocalTime().ToString("dd MMM yyyy, HH:mm"));
		// The SourceReadInFull flag chooses the summary. Without it, the summary warns about the
		// header's count of unreadable blocks.
		ResultSummary = (reader.Header.Flags.HasFlag(RecoveryVaultFormat.VaultFlags.SourceReadInFull) ? Loc.F("{0} — taken {1}, {2}, {3} volume(s). The drive was read in full when this copy was made.", text, text2, DestinationGuard.FormatBytes(reader.Length), list.Count) : Loc.F("{0} — taken {1}, {2}, {3} volume(s). Warning: {4:N0} block(s) could not be read from the drive when this copy was made, and are empty here. Anything that lived in them is gone.", text, text2, DestinationGuard.FormatBytes(reader.Length), list.Count, reader.Header.UnreadableBlocks));
		AuditLog.Info("vault", $"Opened {text}: {list.Count} volume(s) offered for scanning.");
	}

	/// <summary>
	/// Builds one dump row: the offset as 10 hex digits, then two groups of eight bytes. Missing
	/// bytes are padded with three spaces so the columns stay aligned. Last comes a text column
	/// where bytes outside 32–126 show as '.'. Only the first 16 bytes are used.
	/// </summary>
	internal static string FormatHex(long offset, byte[] bytes)
	{
		System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
		stringBuilder.Append($"0x{offset:X10}  ");
		for (int i = 0; i < 8; i++)
		{
			stringBuilder.Append((i < bytes.Length) ? $"{bytes[i]:X2} " : "   ");
		}
		stringBuilder.Append(' ');
		for (int j = 8; j < 16; j++)
		{
			stringBuilder.Append((j < bytes.Length) ? $"{bytes[j]:X2} " : "   ");
		}
		stringBuilder.Append(' ');
		for (int k = 0; k < Math.Min(16, bytes.Length); k++)
		{
			byte b = bytes[k];
			stringBuilder.Append((b < 32 || b >= 127) ? '.' : (char)b);
		}
		return stringBuilder.ToString();
	}

	private void SetVisibleSelected(bool selected)
	{
		// Only the rows the view currently shows are ticked or unticked; hidden rows keep their
		// state.
		foreach (FoundFileViewModel item in FilesView.Cast<FoundFileViewModel>())
		{
			item.SetSelectedQuietly(selected);
		}
		OnFileSelectionChanged();
	}

	/// <summary>
	/// Counts and byte totals come from every found file, not just the visible ones.
	/// </summary>
	private void OnFileSelectionChanged()
	{
		int num = 0;
		long num2 = 0L;
		foreach (FoundFileViewModel file in Files)
		{
			if (file.IsSelected)
			{
				num++;
				num2 += file.Model.SizeInBytes;
			}
		}
		_selectedCount = num;
		_selectedBytes = num2;
		Raise("SelectedCountText");
		Raise("SelectedSummaryText");
		Raise("NeededSpaceText");
		Raise("CanRecover");
		RefreshNodeChecks();
		RaiseBrowse();
		// Stop then Start restarts the debounce, so a burst of tick changes ends in a single timer
		// run.
		_destinationDebounce.Stop();
		_destinationDebounce.Start();
		CommandManager.InvalidateRequerySuggested();
	}

	public int SelectedCount => _selectedCount;

	public string SelectedCountText
	{
		get
		{
			if (_selectedCount != 0)
			{
				return Loc.F("{0:N0} Selected — {1}", _selectedCount, DestinationGuard.FormatBytes(_selectedBytes));
			}
			return Loc.T("Nothing selected.");
		}
	}

	private void StartNewCase()
	{
		// Results are reset before ClearFilters, whose refresh then runs over the emptied list.
		ResetFound();
		ResetDashboard();
		ClearFilters();
		_lastReport = null;
		_lastScan = null;
		RaiseResumeNote();
		_lastCheckpoint = null;
		_stateFile = null;
		_resumePath = null;
		_resultsSettled = false;
		_resultsFromExplore = false;
		RaiseStateFile();
		ResultSummary = "";
		RecoverySummary = "";
		ReportSummary = "";
		ProgressFraction = 0.0;
		IsProgressIndeterminate = true;
		Stage = "Choose a drive and start a scan.";
		Raise("HasReport");
		CurrentStep = 1;
		ResetFlow();
		AuditLog.Info("recover", "Case closed on screen. The recovered files and report are unaffected.");
		CommandManager.InvalidateRequerySuggested();
	}

	public string Destination
	{
		get
		{
			return _destination;
		}
		set
		{
			if (Set(ref _destination, value, "Destination"))
			{
				// The check is started without being awaited. Its version counter makes sure only
				// the latest result is shown.
				EvaluateDestinationAsync();
				Raise("CanRecover");
				CommandManager.InvalidateRequerySuggested();
			}
		}
	}

	public string DestinationMessage
	{
		get
		{
			return _destinationMessage;
		}
		private set
		{
			Set(ref _destinationMessage, value, "DestinationMessage");
		}
	}

	public string DestinationBrushKey
	{
		get
		{
			return _destinationBrushKey;
		}
		private set
		{
			Set(ref _destinationBrushKey, value, "DestinationBrushKey");
		}
	}

	public bool DestinationBlocked
	{
		get
		{
			return _destinationBlocked;
		}
		private set
		{
			Set(ref _destinationBlocked, value, "DestinationBlocked");
		}
	}

	private async Task EvaluateDestinationAsync()
	{
		// Each check takes a new version. A result is shown only if no newer check started while
		// it ran.
		int version = ++_destinationCheckVersion;
		VolumeChoice selectedVolume = SelectedVolume;
		// With no volume or a blank destination, recovery stays blocked and the user is asked to
		// pick a folder.
		if (selectedVolume == null || string.IsNullOrWhiteSpace(Destination))
		{
			DestinationMessage = "Choose a folder on a different drive.";
			DestinationBrushKey = "TextSecondaryBrush";
			DestinationBlocked = true;
			Raise("CanRecover");
			return;
		}
		// These values are captured before the await, so the thread-pool check does not read
		// view-model state.
		long needed = _selectedBytes;
		string destination = Destination;
		var source = SourceOf(selectedVolume);
		DestinationCheck check;
		try
		{
			using (BusyService.Begin("Checking the destination drive…", destination, null))
			{
				check = await Task.Run(() => new DestinationGuard().Check(destination, source, needed));
			}
		}
		catch (Exception ex)
		{
			// Any failure during the check becomes a Blocked verdict, which keeps recovery
			// disabled.
			check = new DestinationCheck(DestinationVerdict.Blocked, "The destination could not be checked.", UiError.Text(ex, "app"));
		}
		if (version != _destinationCheckVersion)
		{
			return;
		}
		DestinationMessage = Loc.S(check.Headline) + " " + Loc.S(check.Detail) + (check.ShortOfSpace ? (" " + Loc.T("You can still start: files already copied can be skipped, and the copy stops safely when the drive is full.")) : "");
		DestinationBlocked = check.IsBlockedForFiles;
		// Being short of space always shows the warning colour, whatever the verdict. Otherwise
		// Blocked shows danger, Caution shows warning and anything else shows success.
		DestinationBrushKey = (check.ShortOfSpace ? "WarningBrush" : ((check.Verdict switch
		{
			DestinationVerdict.Blocked => "DangerBrush", 
			DestinationVerdict.Caution => "WarningBrush", 
			_ => "SuccessBrush", 
		})));
		Raise("CanRecover");
		CommandManager.InvalidateRequerySuggested();
	}

	private async Task ChooseDestinationAsync()
	{
		var source = CurrentSource;
		// The picker starts at the current destination if it exists, then at the default recovery
		// folder if that exists, and otherwise with no starting folder.
		string text = ((Directory.Exists(Destination) ? Destination : (Directory.Exists(AppSettings.Current.DefaultRecoveryFolder) ? AppSettings.Current.DefaultRecoveryFolder : null)));
		string text2 = await SafeLocations.PickFolderAsync("Choose Where To Save Recovered Files — Must Be A Different Drive", source, text);
		if (text2 != null)
		{
			Destination = text2;
		}
	}

	public bool IsRecovering
	{
		get
		{
			return _isRecovering;
		}
		private set
		{
			if (Set(ref _isRecovering, value, "IsRecovering"))
			{
				Raise("CanScan");
				Raise("CanRecover");
				CommandManager.InvalidateRequerySuggested();
			}
		}
	}

	public bool CanRecover
	{
		get
		{
			// Recovery needs no scan or recovery running, a destination that is not blocked, and
			// at least one ticked file.
			if (!IsScanning && !IsRecovering && !DestinationBlocked)
			{
				return _selectedCount > 0;
			}
			return false;
		}
	}

	public string RecoverySummary
	{
		get
		{
			return _recoverySummary;
		}
		private set
		{
			Set(ref _recoverySummary, value, "RecoverySummary");
		}
	}

	public bool HasReport => _lastReport != null;

	public string ReportSummary
	{
		get
		{
			return _reportSummary;
		}
		private set
		{
			Set(ref _reportSummary, value, "ReportSummary");
		}
	}

	private string ReportFolder => Path.Combine(Destination, "Reports");

	private async Task ExportReportAsync(ReportFormat format)
	{
		// With no report, or when the demo check refuses the feature, nothing happens.
		if (_lastReport == null || !(await DemoMode.EnsureAsync(ProductFeature.ExportListing)))
		{
			return;
		}
		string text = await ResolveReportFolderAsync();
		if (text == null)
		{
			return;
		}
		try
		{
			string text2 = ReportWriter.Write(_lastReport, format, text);
			ReportSummary = Loc.F("{0} report written to {1}", format, text2);
			// The written report is opened with its default program through the shell.
			Process.Start(new ProcessStartInfo(text2)
			{
				UseShellExecute = true
			});
		}
		catch (Exception ex)
		{
			AuditLog.Error("report", $"The {format} report could not be written: {ex.Message}");
			ReportSummary = Loc.F("The report could not be written: {0}", UiError.Text(ex, "app"));
		}
	}

	/// <summary>The product features a scan of this target asks for: resuming first, then what the kind of source needs.</summary>
	internal static IEnumerable<ProductFeature> FeaturesToScan(ScanTarget target, ScanCheckpoint resumeFrom)
	{
		// Resuming asks first, then the image-file features, then raw-stream imaging.
		if (resumeFrom != null)
		{
			yield return ProductFeature.SaveScanFile;
		}
		if (target.Kind == ScanTargetKind.ImageFile)
		{
			yield return ProductFeature.ScanDiskImage;
			if (Editions.IsForensicImageFormat(target.Detail))
			{
				yield return ProductFeature.ForensicImages;
			}
		}
		if (target.Kind == ScanTargetKind.RawStream)
		{
			yield return ProductFeature.DiskImaging;
		}
	}

	/// <summary>The folders each ticked file goes into, laid out as the chosen tab shows them.</summary>
	/// <returns>
	/// Keyed by <see cref="T:DataRecoveryPro.Core.Scanning.RecoverableFile" />, not by the view that shows it.
	/// </returns>
	internal Dictionary<RecoverableFile, IReadOnlyList<string>> RecoveryLayout()
	{
		bool byType = !ShowFolderTree;
		// Counting uses reference equality, so each node object is counted on its own even if two
		// nodes compare equal.
		Dictionary<FolderNode, int> all = new Dictionary<FolderNode, int>(ReferenceEqualityComparer.Instance);
		Dictionary<FolderNode, int> ticked = new Dictionary<FolderNode, int>(ReferenceEqualityComparer.Instance);
		foreach (FoundFileViewModel file in Files)
		{
			// First pass: walks up from each file's leaf and counts every file, and every ticked
			// file, under each node.
			for (FolderNode folderNode = LeafOf(file, byType); folderNode != null; folderNode = folderNode.Parent)
			{
				all[folderNode] = all.GetValueOrDefault(folderNode) + 1;
				if (file.IsSelected)
				{
					ticked[folderNode] = ticked.GetValueOrDefault(folderNode) + 1;
				}
			}
		}
		Dictionary<RecoverableFile, IReadOnlyList<string>> dictionary = new Dictionary<RecoverableFile, IReadOnlyList<string>>(ReferenceEqualityComparer.Instance);
		foreach (FoundFileViewModel file2 in Files)
		{
			if (file2.IsSelected)
			{
				// If a file has no leaf for this tab, the type tab falls back to CctvLeaf, then
				// TreeLeaf, and the folder tab falls back to TypeLeaf.
				dictionary[file2.Model] = FoldersFrom(LeafOf(file2, byType) ?? (byType ? (file2.CctvLeaf ?? file2.TreeLeaf) : file2.TypeLeaf), all, ticked);
			}
		}
		return dictionary;
	}

	/// <summary>The folder names one ticked file goes into, from the highest wholly ticked ancestor down to its leaf.  That ancestor
	/// is left out when it only stands for the destination.</summary>
	internal static IReadOnlyList<string> FoldersFrom(FolderNode leaf, IReadOnlyDictionary<FolderNode, int> all, IReadOnlyDictionary<FolderNode, int> ticked)
	{
		bool Whole(FolderNode n)
		{
			// A node is whole only when it holds at least one file and every one of them is
			// ticked, so a node with no files is never whole.
			int num = all.GetValueOrDefault(n);
			return num > 0 && ticked.GetValueOrDefault(n) == num;
		}
		if (leaf == null)
		{
			return null;
		}
		FolderNode folderNode = leaf;
		FolderNode parent;
		// Climbs to the highest ancestor whose files are all ticked. Example: Root > Photos >
		// 2020, with every Photos file ticked but not every Root file, stops at Photos and gives
		// ["Photos","2020"].
		while ((parent = folderNode.Parent) != null && Whole(parent))
		{
			folderNode = parent;
		}
		List<string> list = new List<string>();
		FolderNode folderNode2 = leaf;
		while (true)
		{
			bool flag = folderNode2 == folderNode;
			// Only the top node can be left out, and only when it names the source rather than a
			// folder. Names are gathered leaf first and reversed at the end.
			if (folderNode2 != folderNode || !StandsForDestination(folderNode2))
			{
				list.Add(folderNode2.Name);
			}
			if (flag)
			{
				break;
			}
			folderNode2 = folderNode2.Parent;
		}
		list.Reverse();
		return list;
	}

	/// <summary>A device or file-system node, or a raw root outside the folder tree, names the source rather than a folder.</summary>
	private static bool StandsForDestination(FolderNode n)
	{
		switch (n.Kind)
		{
		case ResultNodeKind.Device:
		case ResultNodeKind.Volume:
			return true;
		default:
			// A raw root names the source only when it has no parent and sits outside the folder
			// tree.
			if (n.Kind == ResultNodeKind.RawRoot && n.Parent == null)
			{
				return !n.InFolderTree;
			}
			return false;
		}
	}

	public ObservableCollection<DriveGroup> DriveGroups { get; }

	public DriveGroup SelectedDriveGroup
	{
		get
		{
			return _selectedDriveGroup;
		}
		set
		{
			if (Set(ref _selectedDriveGroup, value, "SelectedDriveGroup") && value != null)
			{
				VolumeChoice selectedVolume = SelectedVolume;
				// The current volume is kept if the new group holds it. Otherwise the pick is the
				// first partition with a drive letter, then the first partition, then the whole
				// disk.
				if (selectedVolume == null || !value.Contains(selectedVolume))
				{
					SelectedVolume = value.Partitions.FirstOrDefault((VolumeChoice p) => p.DriveLetter.Length > 0) ?? value.Partitions.FirstOrDefault() ?? value.WholeDisk;
				}
			}
		}
	}
}
