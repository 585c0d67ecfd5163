/*
 * Builds the display rows that a WPF file tree and its hash tables bind to. Each FileTreeRow turns
 * one FileTreeNode, and an optional unread-partition diagnosis, into localized texts, icon keys,
 * brush keys and tones. IsExpanded is the row's only mutable state. FileTreeRowCollection holds
 * the visible rows. It splices spans of rows in or out below an opened folder, using per-item
 * notifications for small spans and a single Reset for large ones. HashValueRow and HashCheckRow
 * wrap hash results for display in the same way, with a name, digits or a verdict, and a brush
 * key.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using DataRecoveryPro.App.Controls;
using DataRecoveryPro.App.Localization;
using DataRecoveryPro.Core.Integrity;
using DataRecoveryPro.Core.Reporting;
using DataRecoveryPro.Core.Safety;

namespace DataRecoveryPro.App.ViewModels;

/// <summary>
/// One visible row of the tree.
/// </summary>
public sealed class FileTreeRow : ObservableObject
{
    /// <summary>
    /// Used only by RecoveryExplanation, which appends the unlock hint when this is true and the
    /// diagnosis reports BitLocker.
    /// </summary>
    private readonly bool _unlockable;
    private bool _isExpanded;

    /// <summary>
    /// The caller supplies hasChildren and expanded, so a row never inspects Node.Children to
    /// decide whether it can open.
    /// </summary>
    public FileTreeRow(FileTreeNode node, int depth, bool expanded, bool isSearchResult,
        bool hasChildren, FileTreeUnreadPartition? unread = null, bool unlockable = false)
    {
        Node = node;
        Depth = depth;
        _isExpanded = expanded;
        IsSearchResult = isSearchResult;
        HasChildren = hasChildren;
        Unread = unread;
        _unlockable = unlockable;
    }

    public FileTreeNode Node { get; }

    /// <summary>The partition this row reports on when it could not be read.</summary>
    public FileTreeUnreadPartition? Unread { get; }

    public bool IsUnread => Unread is not null;

    public int Depth { get; }

    /// <summary>In a search this is a flat list: every match, indented beneath its parent.</summary>
    public bool IsSearchResult { get; }

    public bool HasChildren { get; }

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            // For folders Glyph depends on IsExpanded, so it is re-announced whenever the value
            // actually changes.
            if (Set(ref _isExpanded, value))
            {
                Raise(nameof(Glyph));
            }
        }
    }

    /// <summary>Re-reads every text of the row in the current language.</summary>
    public void RefreshLanguage() => Raise(string.Empty);

    /// <summary>
    /// 18 pixels per level: a row at depth 3 gets a left margin of 54.
    /// </summary>
    public Thickness Indent => new(Depth * 18, 0, 0, 0);

    /// <summary>
    /// Directory names go through DriveDescription.PartitionName. File names are shown as stored.
    /// </summary>
    public string Name => Node.IsDirectory
        ? DriveDescription.PartitionName(Node.Name)
        : Node.Name;

    public bool IsDeleted => Node.IsDeleted;

    public bool IsFolder => Node.IsDirectory;

    /// <summary>
    /// The arms are tested in order, so disks, volumes, lost-and-found and unread partitions never
    /// fall into the folder arm. An unread-partition node with no Unread gets a null reason and
    /// lands on HelpCircleOutline.
    /// </summary>
    public string Glyph => Node.Kind switch
    {
        FileTreeNodeKind.Disk => "Harddisk",
        FileTreeNodeKind.Volume => "Harddisk",
        FileTreeNodeKind.LostAndFound => "FolderAlertOutline",
        FileTreeNodeKind.UnreadPartition => Unread?.Diagnosis.Reason switch
        {
            FileTreeUnreadReason.Encrypted => "LockOutline",
            FileTreeUnreadReason.Damaged => "HarddiskRemove",
            _ => "HelpCircleOutline",
        },
        _ when Node.IsDirectory => IsExpanded ? "FolderOpenOutline" : "FolderOutline",
        _ => "FileOutline",
    };

    /// <summary>
    /// A drive, a warning and a folder each get their own brush. A deleted file keeps its
    /// red, also carried by the name badge.
    /// </summary>
    public string GlyphBrushKey => Node.Kind switch
    {
        FileTreeNodeKind.Disk or FileTreeNodeKind.Volume => "PrimaryBrush",
        FileTreeNodeKind.LostAndFound => "WarningBrush",
        FileTreeNodeKind.UnreadPartition => ToneBrushes.Foreground(BadgeTone),
        _ when Node.IsDeleted => "DangerBrush",
        _ when Node.IsDirectory => "WarningBrush",
        _ => "TextTertiaryBrush",
    };

    /// <summary>
    /// The same condition decides whether BadgeText and BadgeToolTip return anything.
    /// </summary>
    public bool HasBadge => Node.IsDeleted || IsUnread;

    /// <summary>
    /// An unread diagnosis wins over deletion. A live, readable row gets an empty badge.
    /// </summary>
    public string BadgeText => Unread is { } unread
        ? Loc.T(UnreadWord(unread.Diagnosis.Reason))
        : Node.IsDeleted ? Loc.T(RecoveryWord(Node.Recovery)) : "";

    /// <summary>
    /// The diagnosis detail goes through Exact rather than Loc.T. The deletion tooltip pairs
    /// "Deleted" with the recovery word, e.g. "Deleted · Overwritten".
    /// </summary>
    public string BadgeToolTip => Unread is { } unread
        ? Exact(unread.Diagnosis.Detail)
        : Node.IsDeleted ? $"{Loc.T("Deleted")} · {Loc.T(RecoveryWord(Node.Recovery))}" : "";

    /// <summary>
    /// For a readable row the tone follows Node.Recovery even when it is not deleted, so a live
    /// file is Success.
    /// </summary>
    public Tone BadgeTone =>
        Unread is { } unread ? unread.Diagnosis.Reason switch
        {
            FileTreeUnreadReason.Encrypted => Tone.Warning,
            FileTreeUnreadReason.Damaged => Tone.Danger,
            _ => Tone.Neutral,
        } : RecoveryTone(Node.Recovery);

    /// <summary>
    /// Live and Recoverable share Success. Every value not listed is Neutral.
    /// </summary>
    private static Tone RecoveryTone(FileTreeRecovery recovery) => recovery switch
    {
        FileTreeRecovery.Recoverable => Tone.Success,
        FileTreeRecovery.PartlyRecoverable => Tone.Warning,
        FileTreeRecovery.Overwritten => Tone.Danger,
        FileTreeRecovery.Live => Tone.Success,
        _ => Tone.Neutral,
    };

    /// <summary>
    /// Returns English keys, not translated text; callers pass the result through Loc.T.
    /// </summary>
    public static string RecoveryWord(FileTreeRecovery recovery) => recovery switch
    {
        FileTreeRecovery.Live => "Live",
        FileTreeRecovery.Recoverable => "Recoverable",
        FileTreeRecovery.PartlyRecoverable => "Partly Recoverable",
        FileTreeRecovery.Overwritten => "Overwritten",
        _ => "Unknown",
    };

    /// <summary>
    /// Any reason other than Encrypted or Damaged reads as "Unsupported".
    /// </summary>
    public static string UnreadWord(FileTreeUnreadReason reason) => reason switch
    {
        FileTreeUnreadReason.Encrypted => "Encrypted",
        FileTreeUnreadReason.Damaged => "Damaged",
        _ => "Unsupported",
    };

    /// <summary>
    /// Texts from the core diagnosis and type names go through Loc.Instance.TranslateExact instead
    /// of Loc.T.
    /// </summary>
    private static string Exact(string text) => Loc.Instance.TranslateExact(text);

    public string SizeText
    {
        get
        {
            // An unread partition with a positive length shows that length. One with zero length
            // falls through to the next line and shows an empty cell, not its node's size.
            if (Unread is { Length: > 0 } unread)
            {
                return DestinationGuard.FormatBytes(unread.Length);
            }

            return IsUnread ? "" : DestinationGuard.FormatBytes(Node.TotalSize);
        }
    }

    /// <summary>
    /// For a folder with TotalSize 1048576, 12 files, 3 folders and 2 deleted, in an English
    /// culture, this reads "1,048,576 Bytes In 12 Files And 3 Folders · 2 Deleted". Files show
    /// Node.Size, not TotalSize.
    /// </summary>
    public string SizeToolTip => IsUnread
        ? Loc.T("The partition's size; nothing in it was read.")
        : Node.IsDirectory
            ? Loc.F("{0:N0} Bytes In {1:N0} Files And {2:N0} Folders{3}",
                Node.TotalSize, Node.FileCount, Node.FolderCount,
                Node.DeletedCount > 0 ? Loc.F(" · {0:N0} Deleted", Node.DeletedCount) : "")
            : Loc.F("{0:N0} Bytes", Node.Size);

    public string TypeText => Exact(Node.TypeName);

    /// <summary>
    /// The pattern is fixed; the current culture affects only how it is rendered. A missing time
    /// leaves the cell empty.
    /// </summary>
    public string CreatedText => Node.Created is { } created
        ? created.ToString("yyyy-MM-dd HH:mm", CultureInfo.CurrentCulture)
        : "";

    public string ModifiedText => Node.Modified is { } modified
        ? modified.ToString("yyyy-MM-dd HH:mm", CultureInfo.CurrentCulture)
        : "";

    /// <summary>
    /// A negative record number means no record, which shows as an empty cell.
    /// </summary>
    public string RecordText => Node.RecordNumber < 0
        ? "" : Node.RecordNumber.ToString(CultureInfo.CurrentCulture);

    /// <summary>
    /// Counts only direct children. Exactly one child picks the singular key.
    /// </summary>
    public string ItemsText => Node.IsDirectory && !IsUnread
        ? Loc.F(Node.Children.Count == 1 ? "{0:N0} Item" : "{0:N0} Items", Node.Children.Count)
        : "";

    /// <summary>
    /// Flags keep a fixed order and are joined with " · ". "ADS" is not localized. With no flags
    /// set the result is empty.
    /// </summary>
    public string FlagsText
    {
        get
        {
            var flags = new List<string>(4);
            if (Node.IsHidden) flags.Add(Loc.T("Hidden"));
            if (Node.IsSystem) flags.Add(Loc.T("System"));
            if (Node.IsCompressed) flags.Add(Loc.T("Compressed"));
            if (Node.IsEncrypted) flags.Add(Loc.T("Encrypted"));
            if (Node.HasAlternateStreams) flags.Add("ADS");
            return string.Join(" · ", flags);
        }
    }

    /// <summary>
    /// Rebuilds the whole flag string on each read.
    /// </summary>
    public bool HasFlags => FlagsText.Length > 0;

    /// <summary>Where a search result lives. Empty for an ordinary row.</summary>
    public string FolderText => IsSearchResult ? Node.Parent?.Path ?? "\\" : "";

    public string PathText => Node.Path;

    /// <summary>
    /// Unlike SizeText, an unread partition of length zero is still passed on here. The text from
    /// FileTreeBuilder.SizeText is then handed to FileTreeViewModel.ShownSize.
    /// </summary>
    public string SizeDetail => FileTreeViewModel.ShownSize(Unread is { } unread
        ? FileTreeBuilder.SizeText(unread.Length)
        : Node.IsDirectory
            ? FileTreeBuilder.SizeText(Node.TotalSize)
            : FileTreeBuilder.SizeText(Node.Size));

    /// <summary>
    /// Long form for the detail pane. A missing time shows a dash rather than staying blank.
    /// </summary>
    public string CreatedDetail => Node.Created is { } created
        ? created.ToString("d MMMM yyyy, HH:mm:ss", CultureInfo.CurrentCulture)
        : "—";

    public string ModifiedDetail => Node.Modified is { } modified
        ? modified.ToString("d MMMM yyyy, HH:mm:ss", CultureInfo.CurrentCulture)
        : "—";

    /// <summary>
    /// Folders that can be read show a dash, because their status comes from their contents.
    /// </summary>
    public string StatusText => IsUnread ? Loc.T("Not Read")
        : !Node.IsDirectory ? Loc.T(Node.IsDeleted ? "Deleted" : "Live") : "—";

    /// <summary>
    /// A readable folder that is not deleted still gets Success here, even though StatusText shows
    /// a dash for it.
    /// </summary>
    public Tone StatusTone => IsUnread ? BadgeTone
        : Node.IsDeleted ? Tone.Danger : Tone.Success;

    /// <summary>
    /// An unread partition names both the reason and the file system reported by the diagnosis.
    /// </summary>
    public string RecoveryDetail => Unread is { } unread
        ? $"{Loc.T(UnreadWord(unread.Diagnosis.Reason))} · {Exact(unread.Diagnosis.FileSystem)}"
        : !Node.IsDirectory ? Loc.T(RecoveryWord(Node.Recovery))
        : "—";

    /// <summary>The callout under the status, in the badge's tone.</summary>
    public string RecoveryCalloutTag => BadgeTone.ToString();

    /// <summary>
    /// Checked in order: unread diagnosis, then live rows (empty, which hides the callout through
    /// HasRecoveryExplanation), then deleted folders with a fixed sentence, then deleted files by
    /// recovery state.
    /// </summary>
    public string RecoveryExplanation
    {
        get
        {
            if (Unread is { } unread)
            {
                string text = Exact(unread.Diagnosis.Detail);
                return unread is { Diagnosis.IsBitLocker: true } && _unlockable
                    ? $"{text} {Loc.T(UnlockHint)}"
                    : text;
            }

            if (!Node.IsDeleted)
            {
                return "";
            }

            if (Node.IsDirectory)
            {
                // A folder's own badge is the best of what is in it, so say so.
                return Loc.T("A deleted folder shows the best status of the deleted files in it.");
            }

            string text2 = Node.Recovery switch
            {
                FileTreeRecovery.Recoverable => "Nothing has taken the space its content occupied, so it should come back whole.",
                FileTreeRecovery.PartlyRecoverable => "Only part of its content can be expected back: some of its space has been reused, its record is incomplete, or it is encrypted.",
                FileTreeRecovery.Overwritten => "All the space its content occupied now belongs to other files. It is listed so you can see it existed.",
                _ => "Whether its content survives cannot be told from the file system's records.",
            };
            // The English sentences above are themselves the translation keys.
            return Loc.T(text2);
        }
    }

    /// <summary>
    /// Recomputes the whole explanation on each read, including the translation lookups.
    /// </summary>
    public bool HasRecoveryExplanation => RecoveryExplanation.Length > 0;

    public string AttributesDetail
    {
        get
        {
            // Clears the top bit (the value of int.MinValue) before the test, so a node whose only
            // attribute is that bit shows a dash.
            FileTreeAttributes attributes = Node.Attributes & ~unchecked((FileTreeAttributes)int.MinValue);
            if (attributes == 0)
            {
                return "—";
            }

            // Names appear in Enum.GetValues order, skipping zero and the cleared top bit. HasFlag
            // matches a multi-bit member only when all its bits are set. Three members get
            // reworded keys; the rest use their enum names.
            return string.Join(", ", Enum.GetValues<FileTreeAttributes>()
                .Where(f => f != 0 && f != unchecked((FileTreeAttributes)int.MinValue) && attributes.HasFlag(f))
                .Select(f => Loc.T(f switch
                {
                    FileTreeAttributes.ReadOnly => "Read-Only",
                    FileTreeAttributes.ReparsePoint => "Reparse Point",
                    FileTreeAttributes.NotIndexed => "Not Indexed",
                    _ => f.ToString(),
                })));
        }
    }

    /// <summary>
    /// Stream names are shown as stored, without translation.
    /// </summary>
    public string StreamsDetail => Node.Streams.Count == 0 ? "—" : string.Join(", ", Node.Streams);

    /// <summary>
    /// The recoverable count is appended only when something in the folder is deleted, e.g. "40
    /// Files, 5 Folders, 3 Deleted · 2 Recoverable".
    /// </summary>
    public string ContentsDetail => Node.IsDirectory && !IsUnread
        ? Loc.F("{0:N0} Files, {1:N0} Folders, {2:N0} Deleted", Node.FileCount, Node.FolderCount, Node.DeletedCount)
            + (Node.DeletedCount > 0 ? Loc.F(" · {0:N0} Recoverable", Node.RecoverableCount) : "")
        : "—";

    /// <summary>
    /// Also serves as the Loc key for the appended hint.
    /// </summary>
    public const string UnlockHint =
        "The Recover page can unlock a BitLocker partition with its password or recovery key: select the partition there and press Unlock, then read the unlocked volume here.";
}

// A large change ends in one Reset: a deep tree would otherwise re-measure the whole
// list for every single row as it grows or shrinks beneath an opened folder.
public sealed class FileTreeRowCollection : ObservableCollection<FileTreeRow>
{
    /// <summary>
    /// A span of up to 64 rows raises one event per row. A larger span raises a single Reset.
    /// </summary>
    private const int SmallChange = 64;

    /// <summary>
    /// Writes straight into Items so that no per-row events fire. CheckReentrancy stops a
    /// CollectionChanged handler from changing the collection while it is being notified.
    /// </summary>
    public void Reset(IReadOnlyList<FileTreeRow> rows)
    {
        CheckReentrancy();
        Items.Clear();
        foreach (FileTreeRow row in rows)
        {
            Items.Add(row);
        }

        RaiseReset();
    }

    /// <summary>
    /// The rows are inserted in order, starting at index. An empty span raises nothing.
    /// </summary>
    public void InsertSpan(int index, IReadOnlyList<FileTreeRow> rows)
    {
        if (rows.Count == 0)
        {
            return;
        }

        if (rows.Count <= SmallChange)
        {
            for (int i = 0; i < rows.Count; i++)
            {
                InsertItem(index + i, rows[i]);
            }

            return;
        }

        CheckReentrancy();
        // A parameterless ObservableCollection is backed by a List, which allows one InsertRange.
        // The loop covers any other backing list.
        if (Items is List<FileTreeRow> list)
        {
            list.InsertRange(index, rows);
        }
        else
        {
            for (int i = 0; i < rows.Count; i++)
            {
                Items.Insert(index + i, rows[i]);
            }
        }

        RaiseReset();
    }

    /// <summary>
    /// Removes count rows starting at index. Each removal shifts the later rows down, so the loop
    /// always removes at the same index.
    /// </summary>
    public void RemoveSpan(int index, int count)
    {
        if (count <= 0)
        {
            return;
        }

        if (count <= SmallChange)
        {
            for (int i = 0; i < count; i++)
            {
                RemoveItem(index);
            }

            return;
        }

        CheckReentrancy();
        if (Items is List<FileTreeRow> list)
        {
            list.RemoveRange(index, count);
        }
        else
        {
            for (int i = 0; i < count; i++)
            {
                Items.RemoveAt(index);
            }
        }

        RaiseReset();
    }

    /// <summary>
    /// Count and "Item[]" are the names ObservableCollection raises itself, so bindings to the
    /// count and the indexer refresh before the list rebuilds on Reset.
    /// </summary>
    private void RaiseReset()
    {
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}

/// <summary>One row of a hash table: its name and its digits.</summary>
public sealed class HashValueRow : ObservableObject
{
    /// <summary>
    /// The row only exposes the model's name and hex digits. It never raises changes.
    /// </summary>
    public HashValueRow(HashValue value) => Model = value;

    public HashValue Model { get; }

    public string Name => Model.Name;

    public string Hex => Model.Hex;
}

/// <summary>One line of an existing hash table, already worked out.</summary>
public sealed class HashCheckRow : ObservableObject
{
    public HashCheckRow(HashCheck check) => Model = check;

    public HashCheck Model { get; }

    /// <summary>
    /// The hash name is shown as stored. Only the From part is translated.
    /// </summary>
    public string Title => $"{Model.Name} · {Loc.T(Model.From)}";

    public string Expected => Model.Expected;

    /// <summary>
    /// Returns English text with no translation here. Any result other than Match or Mismatch reads
    /// "Not Worked Out".
    /// </summary>
    public string Verdict => Model.Result switch
    {
        HashMatch.Match => "Match",
        HashMatch.Mismatch => "Does Not Match",
        _ => "Not Worked Out",
    };

    /// <summary>
    /// Gives each verdict its colour: green for a match, red for a mismatch, and the secondary text
    /// brush otherwise.
    /// </summary>
    public string BrushKey => Model.Result switch
    {
        HashMatch.Match => "SuccessBrush",
        HashMatch.Mismatch => "DangerBrush",
        _ => "TextSecondaryBrush",
    };
}
