using System.Globalization;
using System.Text;
using DataRecoveryPro.Core.Diagnosis;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.FileSystems;
using DataRecoveryPro.Core.Sanitization;
using DataRecoveryPro.Core.Safety;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Reporting;

/// <summary>
/// Builds the contents tree of a readable file system: live files in their
/// folders, deleted files in their old folders where those are known, and
/// entries whose folder could not be found under a node of their own.
/// </summary>
/// <remarks>
/// Reading an NTFS volume goes through the file table itself instead of the
/// generic directory walker, because the file table says more than a walk does:
/// which records are in use, which are not, which clusters a deleted file still
/// points at, and whether those clusters still hold what was written there.
/// <para>
/// Every other file system goes through <see cref="IFileSystemReader.Enumerate"/>,
/// and entries it cannot place are shown under <c>Lost And Found</c> rather
/// than dropped.
/// </para>
/// </remarks>
public static class FileTreeBuilder
{
    /// <summary>
    /// What the folder for the entries whose folder could not be found is called.
    /// </summary>
    public const string LostAndFoundName = "Lost And Found";

    // More records than any volume this will open ever holds, so a corrupt record
    // count cannot reserve a table of that size in memory.
    private const long MaxRecords = 200_000_000;

    private const uint RootRecord = 5;

    /// <summary>
    /// What the tree says when the start of the source could not be read.
    /// </summary>
    public const string UnreadableStartDetail =
        "Its first sectors could not be read. The device may have a read error there; a disk image made with retries may get further.";

    /// <summary>
    /// What the tree says when the file system was recognised, but its records
    /// could not be read.
    /// </summary>
    public const string RecordsUnreadableDetail =
        "The file system is recognised, but its records could not be read. A Deep Scan can still find files by their content.";

    /// <summary>
    /// What the tree says when the boot sector names a file system this version
    /// reads but the values in it are damaged, so there are no records to read.
    /// </summary>
    public const string BrokenBootSectorDetail =
        "Its boot sector names a file system this version reads, but the values in it are damaged. A Deep Scan can still find files by their content.";

    /// <summary>
    /// What the tree says when the partition table places a partition past the
    /// end of the source, so there is nothing of it to read.
    /// </summary>
    public const string PastTheEndDetail =
        "The partition table places this partition past the end of the source, so nothing of it can be read. The source may be a partial image or a disk that reports the wrong size.";

    /// <summary>The tree of an NTFS volume, however intact.</summary>
    public static FileTree FromNtfs(NtfsVolume volume, string rootName = "NTFS Volume",
        Action<FileTreeProgress>? progress = null, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(volume);
        var label = Safe(volume.ReadVolumeLabel);
        var version = Safe(volume.ReadNtfsVersion);
        var serial = Safe(volume.ReadVolumeSerial);

        var count = (int)Math.Min(volume.RecordCount, MaxRecords);
        var extensions = new Dictionary<uint, ExtensionInfo>();
        var nodes = new FileTreeNode?[count];
        var parents = new uint[count];
        var parentSequences = new ushort[count];
        var sequences = new ushort[count];
        var nameless = new List<uint>();
        var sizeUnknown = new HashSet<uint>();
        // Deleted files with more than one record — kept until the whole table
        // has been walked, because their extra records can come after the record
        // the file is filed under.
        var ungraded = new Dictionary<uint, List<NtfsAttribute>>();
        long inUse = 0, read = 0;

        progress?.Invoke(new FileTreeProgress(0, count, "Reading the Master File Table"));
        var unreadableRecords = volume.WalkRecords(@record =>
        {
            var number = @record.RecordNumber;
            if (number >= count)
            {
                // Past the end of the table this pass reads.
                return;
            }
            if (@record.BaseRecordNumber != 0 && @record.BaseRecordNumber != number)
            {
                // Another record of a file filed elsewhere.
                if (@record.BaseRecordNumber < count)
                {
                    CollectExtension(@record, extensions);
                }
                return;
            }
            read++;
            if (@record.InUse)
            {
                inUse++;
            }
            sequences[number] = @record.SequenceNumber;

            var described = Describe(@record);
            var name = described.Name;
            var isRoot = number == RootRecord;
            var isDirectory = @record.IsDirectory || isRoot;
            var attributes = described.Attributes;
            if (described.Streams is { Count: > 0 })
            {
                attributes |= FileTreeAttributes.AlternateStreams;
            }
            nodes[number] = new FileTreeNode(isRoot ? label ?? rootName : name?.Name ?? $"Record {number}",
                isDirectory, isRoot ? FileTreeNodeKind.Volume : FileTreeNodeKind.Entry)
            {
                IsDeleted = !@record.InUse,
                Created = described.Created ?? name?.Created,
                Modified = described.Modified ?? name?.Modified,
                Size = isDirectory ? 0 : Math.Max(described.DataSize ?? name?.RealSize ?? 0, 0),
                Attributes = attributes,
                RecordNumber = number,
                Streams = (IReadOnlyList<string>?)described.Streams?.ToArray() ?? Array.Empty<string>()
            };
            parents[number] = name?.ParentRecord ?? uint.MaxValue;
            parentSequences[number] = name?.ParentSequence ?? 0;
            if (name is null && !isRoot)
            {
                nameless.Add(number);
            }
            if (described.DataSize is null && !isDirectory)
            {
                sizeUnknown.Add(number);
            }
            if (!@record.InUse && !isDirectory)
            {
                if (described.ResidentData)
                {
                    // The bytes are in the record itself.
                    nodes[number]!.Recovery = FileTreeRecovery.Recoverable;
                }
                else if (described.HasAttributeList)
                {
                    // The file has records of its own past the first, and the
                    // record the file is filed under cannot say where they are
                    // until the rest of the volume has been read.
                    ungraded[number] = described.DataParts ?? [];
                }
                else
                {
                    nodes[number]!.Recovery = Grade(volume, described.DataParts, nodes[number]!.Size);
                }
            }
        }, done => progress?.Invoke(new FileTreeProgress(Math.Min(done, count), count, "Reading the Master File Table")),
            cancellation);

        progress?.Invoke(new FileTreeProgress(count, count, "Placing files in their folders"));
        // Each extra record of a file may carry the name, the size or the streams
        // that the record the file is filed under left out.
        foreach (var (number, extension) in extensions)
        {
            if (nodes[(int)number] is not { } node)
            {
                continue;
            }
            if (parents[(int)number] == uint.MaxValue && extension.Name is { } found)
            {
                node.Name = found.Name;
                parents[(int)number] = found.ParentRecord;
                parentSequences[(int)number] = found.ParentSequence;
                if (sizeUnknown.Contains(number) && extension.DataSize is null)
                {
                    node.Size = Math.Max(0, found.RealSize);
                }
            }
            if (extension.DataSize is { } size && sizeUnknown.Contains(number))
            {
                node.Size = Math.Max(0, size);
            }
            if (extension.Streams is { Count: > 0 } streams)
            {
                node.Streams = node.Streams.Union(streams).ToArray();
                node.Attributes |= FileTreeAttributes.AlternateStreams;
            }
        }
        // A file split across records is graded by the extents of all of them,
        // not only those of the record the file is filed under.
        foreach (var (number, parts) in ungraded)
        {
            if (nodes[(int)number] is not { } node)
            {
                continue;
            }
            if (extensions.TryGetValue(number, out var extension) && extension.DataParts is { } found)
            {
                parts.AddRange(found);
            }
            node.Recovery = Grade(volume, parts, node.Size);
        }
        ungraded.Clear();
        // Nameless records without a folder that are system records or empty
        // files would only add rows of numbers, so they are dropped.
        foreach (var number in nameless)
        {
            if (parents[(int)number] == uint.MaxValue && nodes[(int)number] is { } node &&
                (number < 16 || !node.IsDirectory && node.Size == 0))
            {
                nodes[(int)number] = null;
            }
        }
        extensions.Clear();
        sizeUnknown.Clear();

        var root = nodes.Length > RootRecord && nodes[RootRecord] is { } rootNode
            ? rootNode
            : new FileTreeNode(label ?? rootName, true, FileTreeNodeKind.Volume);
        var lost = new FileTreeNode(LostAndFoundName, true, FileTreeNodeKind.LostAndFound);
        var orphans = 0;
        for (uint number = 0; number < nodes.Length; number++)
        {
            var node = nodes[number];
            if (node is null || node == root)
            {
                continue;
            }
            if ((number & 0xFFFF) == 0)
            {
                cancellation.ThrowIfCancellationRequested();
            }
            var parent = parents[number];
            if (parent < nodes.Length && parent != number && nodes[parent] is { IsDirectory: true } folder &&
                Matches(parentSequences[number], sequences[parent], folder.IsDeleted))
            {
                folder.Add(node);
            }
            else
            {
                lost.Add(node);
                orphans++;
            }
        }
        // Folders can name each other as parents, and then none of them is
        // reachable from the root.
        orphans += BreakLoops(root, lost, nodes);
        if (lost.HasChildren)
        {
            root.Add(lost);
        }

        var tree = new FileTree(root, version is null ? "NTFS" : "NTFS " + version)
        {
            RecordCount = volume.RecordCount,
            RecordsRead = read,
            Orphans = orphans,
            UnreadableRecords = unreadableRecords
        };
        if (unreadableRecords > 0)
        {
            tree.AddPartialReason("Some records of the file table could not be read, so the files and folders they described are missing from this tree.");
        }
        if (orphans > 0)
        {
            tree.AddPartialReason($"Some entries' folders could not be found, so they are listed under {LostAndFoundName} instead of where they were.");
        }
        if (volume.RecordCount > MaxRecords)
        {
            tree.AddPartialReason("The file table claims more records than this version reads, so the records past that limit are not listed.");
        }
        tree.Complete(cancellation);
        var bytes = volume.TotalSectors * volume.BytesPerSector;
        tree.Details.Add(new FileTreeDetail("File System", tree.FileSystem, false));
        if (label is not null)
        {
            tree.Details.Add(new FileTreeDetail("Volume Label", label, false));
        }
        if (serial is not null)
        {
            tree.Details.Add(new FileTreeDetail("Volume Serial", serial, true));
        }
        tree.Details.Add(new FileTreeDetail("Volume Size", FileTree.SizeWithBytes(bytes), false));
        tree.Details.Add(new FileTreeDetail("Sector Size", FileTree.SizeWithBytes(volume.BytesPerSector), false));
        tree.Details.Add(new FileTreeDetail("Cluster Size", FileTree.SizeWithBytes(volume.ClusterSize), false));
        tree.Details.Add(new FileTreeDetail("File Record Size", FileTree.SizeWithBytes(volume.FileRecordSize), false));
        tree.Details.Add(new FileTreeDetail("MFT Records", volume.RecordCount.ToString("N0", CultureInfo.InvariantCulture), false));
        tree.Details.Add(new FileTreeDetail("Records In Use", inUse.ToString("N0", CultureInfo.InvariantCulture), false));
        if (unreadableRecords > 0)
        {
            tree.Details.Add(new FileTreeDetail("Unreadable Records", unreadableRecords.ToString("N0", CultureInfo.InvariantCulture), false));
        }
        tree.Details.Add(new FileTreeDetail("MFT Start", "Cluster " + volume.MftStartCluster.ToString("N0", CultureInfo.InvariantCulture), false));
        AuditLog.Info("tree", $"Folder tree of {label ?? rootName}: {read:N0} records read of {volume.RecordCount:N0}, " +
            $"{root.FileCount:N0} files, {root.FolderCount:N0} folders, {root.DeletedCount:N0} deleted " +
            $"({root.RecoverableCount:N0} recoverable), {orphans:N0} without their folder{(unreadableRecords > 0 ? $", {unreadableRecords:N0} records unreadable." : ".")}");
        return tree;
    }

    /// <summary>
    /// How much of a deleted file's data is still there to recover.
    /// </summary>
    private static FileTreeRecovery Grade(NtfsVolume volume, List<NtfsAttribute>? parts, long size)
    {
        var verdict = parts is { Count: > 0 } ? volume.AssessDeletedData(parts) : NtfsContentVerdict.NoContent;
        return verdict switch
        {
            NtfsContentVerdict.Live or NtfsContentVerdict.Intact => FileTreeRecovery.Recoverable,
            NtfsContentVerdict.Truncated or NtfsContentVerdict.Encrypted or NtfsContentVerdict.BadCompressionUnit or
            NtfsContentVerdict.PartlyReused => FileTreeRecovery.PartlyRecoverable,
            NtfsContentVerdict.AllReused => FileTreeRecovery.Overwritten,
            // A file with nothing in it at all has lost nothing.
            NtfsContentVerdict.NoContent when size == 0 => FileTreeRecovery.Recoverable,
            _ => FileTreeRecovery.Unknown
        };
    }

    /// <summary>
    /// The recovery grade of an entry from <see cref="IFileSystemReader.Enumerate"/>.
    /// </summary>
    public static FileTreeRecovery StatusOf(RecoverableFile file)
    {
        ArgumentNullException.ThrowIfNull(file);
        if (file.Exists)
        {
            return FileTreeRecovery.Live;
        }
        if (file.Condition is FileCondition.ZeroedByDrive or FileCondition.Overwritten ||
            file.Confidence == RecoveryConfidence.None ||
            file.ConfidenceReasons is { Count: >= 1 } reasons && reasons[0].StartsWith("Overwritten:", StringComparison.Ordinal))
        {
            return FileTreeRecovery.Overwritten;
        }
        if (file.Condition is FileCondition.PartlyMissing or FileCondition.Fragment or FileCondition.DamagedRecord)
        {
            return FileTreeRecovery.PartlyRecoverable;
        }
        return file.Confidence switch
        {
            RecoveryConfidence.Excellent or RecoveryConfidence.Good => FileTreeRecovery.Recoverable,
            RecoveryConfidence.Partial => FileTreeRecovery.PartlyRecoverable,
            _ => FileTreeRecovery.Unknown
        };
    }

    /// <summary>
    /// Whether a file's reference to its folder still names that folder: a
    /// record number may have been reused, but a reference names the number and
    /// the reuse count together. A folder's own reuse count is one ahead once
    /// the folder itself has been deleted.
    /// </summary>
    private static bool Matches(ushort reference, ushort current, bool folderDeleted) =>
        reference == 0 || reference == current || folderDeleted && (ushort)(reference + 1) == current;

    /// <summary>
    /// A folder that names itself as its own parent, or two folders that name
    /// each other, can never be reached from the root; without this both would
    /// be counted in the tree and never shown.
    /// </summary>
    private static int BreakLoops(FileTreeNode root, FileTreeNode lost, FileTreeNode?[] nodes)
    {
        static void Mark(FileTreeNode start, HashSet<FileTreeNode> reached)
        {
            var pending = new Stack<FileTreeNode>();
            pending.Push(start);
            while (pending.Count > 0)
            {
                var node = pending.Pop();
                if (reached.Add(node))
                {
                    foreach (var child in node.Children)
                    {
                        pending.Push(child);
                    }
                }
            }
        }

        var reached = new HashSet<FileTreeNode>(ReferenceEqualityComparer.Instance);
        Mark(root, reached);
        Mark(lost, reached);
        var moved = 0;
        foreach (var node in nodes)
        {
            if (node is not null && !reached.Contains(node))
            {
                node.Parent?.Remove(node);
                lost.Add(node);
                Mark(node, reached);
                moved++;
            }
        }
        return moved;
    }

    /// <summary>Everything one record says, before the file's other records are known.</summary>
    private sealed class PendingRecord
    {

        public NtfsFileName? Name;

        public bool InUse;

        public bool IsDirectory;

        public long? DataSize;

        public DateTime? Created, Modified;

        public FileTreeAttributes Attributes;

        public List<string>? Streams;

        /// <summary>
        /// The non-resident extents of the file's (unnamed) data carried by
        /// this record, for grading once the whole file's extents are known.
        /// </summary>
        public List<NtfsAttribute>? DataParts;

        /// <summary>
        /// The file's (unnamed) data is in this record itself, whatever else
        /// its records say, so it is graded without their extents.
        /// </summary>
        public bool ResidentData;

        /// <summary>
        /// The file has records of its own past the first, so its extent
        /// records must all be found before it can be graded.
        /// </summary>
        public bool HasAttributeList;
    }

    private static PendingRecord Describe(NtfsFileRecord record)
    {
        var result = new PendingRecord { InUse = record.InUse, IsDirectory = record.IsDirectory };
        foreach (var attribute in record.Attributes)
        {
            switch (attribute.Type)
            {
                case NtfsAttributeType.FileName when NtfsRecord.ParseFileName(attribute.Value) is { } name:
                    if (result.Name is null || name.Rank > result.Name.Rank)
                    {
                        result.Name = name;
                    }
                    break;
                case NtfsAttributeType.StandardInformation when attribute.IsResident:
                    var si = attribute.Value;
                    if (si.Length >= 16)
                    {
                        result.Created = NtfsRecord.ToDateTime(BitConverter.ToInt64(si, 0));
                        result.Modified = NtfsRecord.ToDateTime(BitConverter.ToInt64(si, 8));
                    }
                    if (si.Length >= 36)
                    {
                        result.Attributes |= (FileTreeAttributes)(BitConverter.ToUInt32(si, 32) & 0x7FFF);
                    }
                    break;
                case NtfsAttributeType.AttributeList:
                    result.HasAttributeList = true;
                    break;
                case NtfsAttributeType.Data when attribute.Name.Length == 0:
                    if (attribute.IsResident || attribute.StartingVcn == 0)
                    {
                        result.DataSize = attribute.RealSize;
                    }
                    if (attribute.IsCompressed)
                    {
                        result.Attributes |= FileTreeAttributes.Compressed;
                    }
                    if (attribute.IsEncrypted)
                    {
                        result.Attributes |= FileTreeAttributes.Encrypted;
                    }
                    if (attribute.IsSparse)
                    {
                        result.Attributes |= FileTreeAttributes.Sparse;
                    }
                    // Only a deleted file is graded, so only its data is kept.
                    if (!record.InUse)
                    {
                        if (attribute.IsResident)
                        {
                            result.ResidentData = true;
                        }
                        else
                        {
                            (result.DataParts ??= []).Add(attribute);
                        }
                    }
                    break;
                case NtfsAttributeType.Data when attribute.Name.Length > 0 &&
                    (attribute.IsResident || attribute.StartingVcn == 0):
                    (result.Streams ??= []).Add(attribute.Name);
                    break;
            }
        }
        return result;
    }

    /// <summary>One file's name, size, streams and extents, gathered from its extra records.</summary>
    private sealed class ExtensionInfo
    {

        public NtfsFileName? Name;

        public long? DataSize;

        public List<string>? Streams;

        public List<NtfsAttribute>? DataParts;
    }

    /// <summary>
    /// Takes what another record of a file says about its name and size, for
    /// when the record the file is filed under could not say them.
    /// </summary>
    private static void CollectExtension(NtfsFileRecord record, Dictionary<uint, ExtensionInfo> extensions)
    {
        ExtensionInfo? info = null;
        ExtensionInfo Get() => info ??= extensions.TryGetValue(record.BaseRecordNumber, out var existing)
            ? existing : extensions[record.BaseRecordNumber] = new ExtensionInfo();
        foreach (var attribute in record.Attributes)
        {
            if (attribute.Type == NtfsAttributeType.FileName &&
                NtfsRecord.ParseFileName(attribute.Value) is { } name && (Get().Name is null || name.Rank > info!.Name!.Rank))
            {
                info!.Name = name;
            }
            if (attribute.Type == NtfsAttributeType.Data && (attribute.IsResident || attribute.StartingVcn == 0))
            {
                if (attribute.Name.Length == 0)
                {
                    Get().DataSize = attribute.RealSize;
                }
                else
                {
                    (Get().Streams ??= []).Add(attribute.Name);
                }
            }
            // The extents of a deleted file's unnamed data held in this record,
            // for grading the file once all of its records are known.
            if (attribute.Type == NtfsAttributeType.Data && attribute.Name.Length == 0 && !attribute.IsResident && !record.InUse)
            {
                (Get().DataParts ??= []).Add(attribute);
            }
        }
    }

    private static string? Safe(Func<string> read)
    {
        try
        {
            return read();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>The tree of any readable file system, deleted entries included.</summary>
    public static FileTree FromFileSystem(IFileSystemReader fileSystem, ISectorReader reader, string rootName,
        Action<FileTreeProgress>? progress = null, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(fileSystem);
        ArgumentNullException.ThrowIfNull(reader);

        var root = new FileTreeNode(rootName, true, FileTreeNodeKind.Volume);
        var lost = new FileTreeNode(LostAndFoundName, true, FileTreeNodeKind.LostAndFound);
        var folders = new Dictionary<string, FileTreeNode>(StringComparer.OrdinalIgnoreCase);
        var identifier = 0;
        var read = 0;
        var orphans = 0;
        var total = Math.Max(reader.Length, 0);

        progress?.Invoke(new FileTreeProgress(0, total, "Reading the " + fileSystem.Name + " records"));
        foreach (var file in fileSystem.Enumerate(() => ++identifier,
            (offset, _) => progress?.Invoke(new FileTreeProgress(Math.Min(offset, total), total, "Reading the " + fileSystem.Name + " records")),
            cancellation, true))
        {
            cancellation.ThrowIfCancellationRequested();
            var parts = (file.OriginalPath ?? "").Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries).ToList();
            var directory = root;
            var path = "";
            if (parts.Count > 0 && parts[0].StartsWith('[') && parts[0].EndsWith(']'))
            {
                // A leading "[...]" segment marks an entry whose folder is no
                // longer known.
                parts.RemoveAt(0);
                directory = lost;
                path = "\x1";
                orphans++;
            }
            foreach (var part in parts)
            {
                path += "\\" + part;
                if (!folders.TryGetValue(path, out var folder))
                {
                    folder = new FileTreeNode(part, true, FileTreeNodeKind.Entry);
                    directory.Add(folder);
                    folders[path] = folder;
                }
                directory = folder;
            }
            directory.Add(new FileTreeNode(file.Name, false, FileTreeNodeKind.Entry)
            {
                IsDeleted = !file.Exists,
                Modified = file.Modified,
                Size = Math.Max(0, file.SizeInBytes),
                Recovery = StatusOf(file)
            });
            read++;
        }
        if (lost.HasChildren)
        {
            root.Add(lost);
        }

        var tree = new FileTree(root, fileSystem.Name)
        {
            RecordsRead = read,
            Orphans = orphans
        };
        if (orphans > 0)
        {
            tree.AddPartialReason($"Some entries' folders could not be found, so they are listed under {LostAndFoundName} instead of where they were.");
        }
        tree.Complete(cancellation);
        tree.Details.Add(new FileTreeDetail("File System", fileSystem.Name, false));
        if (reader.Length > 0)
        {
            tree.Details.Add(new FileTreeDetail("Volume Size", FileTree.SizeWithBytes(reader.Length), false));
        }
        tree.Details.Add(new FileTreeDetail("Sector Size", FileTree.SizeWithBytes(reader.SectorSize), false));
        return tree;
    }

    /// <summary>
    /// Reads whatever the source holds: an NTFS volume, the partitions a
    /// partition table cuts it into, or another readable file system. Returns
    /// <see langword="null"/> when nothing in it reads as a file system and
    /// there is no partition table to report on.
    /// </summary>
    public static FileTree? Read(ISectorReader reader, string rootName, Action<FileTreeProgress>? progress = null,
        CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(reader);
        if (NtfsVolume.TryOpen(reader) is { } volume)
        {
            return FromNtfs(volume, rootName, progress, cancellation);
        }
        var table = PartitionTable.Read(reader);
        var byPartition = table.Scheme != PartitionScheme.None
            ? ReadPartitions(reader, table, rootName, progress, cancellation)
            : null;
        if (byPartition is { Item2: true })
        {
            return byPartition.Value.Item1;
        }
        if (FileSystemReaders.TryOpen(reader) is { } fileSystem)
        {
            return FromFileSystem(fileSystem, reader, rootName, progress, cancellation);
        }
        return byPartition?.Item1;
    }

    /// <summary>
    /// Why <paramref name="reader"/> could not be opened as a file system, for
    /// the node in the tree that says so.
    /// </summary>
    public static FileTreeDiagnosis Diagnose(ISectorReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        byte[] head;
        VolumeIdentity identity;
        try
        {
            head = reader.Read(0, 512);
            if (head.Length < 512)
            {
                return new FileTreeDiagnosis(FileTreeUnreadReason.Damaged, "Unreadable", UnreadableStartDetail);
            }
            identity = VolumeProbe.Identify(reader);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            AuditLog.Warning("tree", $"The start of {reader.DevicePath} could not be read: {exception.Message}");
            return new FileTreeDiagnosis(FileTreeUnreadReason.Damaged, "Unreadable", UnreadableStartDetail);
        }
        if (identity.IsEncrypted && identity.Encryption != EncryptionScheme.RandomData)
        {
            return new FileTreeDiagnosis(FileTreeUnreadReason.Encrypted, identity.FileSystem, identity.Detail)
            {
                Encryption = identity.Encryption
            };
        }
        if (identity.FileSystem.EndsWith("(Damaged)", StringComparison.Ordinal))
        {
            return new FileTreeDiagnosis(FileTreeUnreadReason.Damaged, identity.FileSystem, identity.Detail);
        }
        if (identity.Readable)
        {
            return new FileTreeDiagnosis(FileTreeUnreadReason.Damaged, identity.FileSystem, RecordsUnreadableDetail);
        }
        if (BrokenBootSector(head) is { } named)
        {
            return new FileTreeDiagnosis(FileTreeUnreadReason.Damaged, named + " (Damaged)", BrokenBootSectorDetail);
        }
        return new FileTreeDiagnosis(FileTreeUnreadReason.Unsupported, identity.FileSystem, identity.Detail);
    }

    /// <summary>
    /// The file system a boot sector names: exFAT by its name alone, FAT by its
    /// name together with the boot signature; otherwise <see langword="null"/>.
    /// </summary>
    private static string? BrokenBootSector(byte[] head)
    {
        if (head.Length < 512)
        {
            return null;
        }
        if (Encoding.ASCII.GetString(head, 3, 8) == "EXFAT   ")
        {
            return "exFAT";
        }
        var signed = head[510] == 0x55 && head[511] == 0xAA;
        var fat = Encoding.ASCII.GetString(head, 54, 5);
        var fat32 = Encoding.ASCII.GetString(head, 82, 5);
        return signed && (fat is "FAT12" or "FAT16" || fat32 == "FAT32") ? "FAT" : null;
    }

    /// <summary>
    /// What the source holds, cut into the partitions the partition table
    /// names, each read with its own file system or diagnosed where it cannot
    /// be. Returns <see langword="null"/> when there are no partitions to
    /// report on; otherwise the tree, with whether any partition was read.
    /// </summary>
    private static (FileTree, bool)? ReadPartitions(ISectorReader reader, PartitionTable.Result table,
        string rootName, Action<FileTreeProgress>? progress, CancellationToken cancellation)
    {
        var style = table.Scheme == PartitionScheme.Gpt ? "GPT" : "MBR";
        var fileSystems = new List<(PartitionEntry Partition, FileTree Tree)>();
        var unreadableOnes = new List<(PartitionEntry Partition, long Length, FileTreeDiagnosis Fault)>();
        foreach (var partition in table.Partitions.Where(p => p.LooksValid && p.LengthBytes > 0).OrderBy(p => p.StartOffset))
        {
            cancellation.ThrowIfCancellationRequested();
            var length = reader.Length > 0 ? Math.Min(partition.LengthBytes, reader.Length - partition.StartOffset) : partition.LengthBytes;
            if (length <= 0)
            {
                // The partition table can place a partition past the end of the
                // source — a partial image, or a disk that reports a different
                // size than it has — and then there is nothing of the partition
                // to read, and the tree says so.
                unreadableOnes.Add((partition, 0, new FileTreeDiagnosis(FileTreeUnreadReason.Damaged, "Unreadable", PastTheEndDetail)));
                continue;
            }
            var slice = new SlicedSectorReader(reader, partition.StartOffset, length,
                reader.DevicePath + " partition " + partition.Index);
            var prefix = "Partition " + partition.Index;
            try
            {
                // Named "Partition N" until it turns out to hold a label of its
                // own, so the tree does not read as if the whole drive were one
                // volume.
                if (ReadVolume(slice, prefix, progress, cancellation) is { } named)
                {
                    fileSystems.Add((partition, named));
                }
                else
                {
                    unreadableOnes.Add((partition, length, Diagnose(slice)));
                }
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException)
            {
                AuditLog.Warning("tree", $"{prefix} on {reader.DevicePath} could not be read: {exception.Message}");
                var fault = Diagnose(slice);
                unreadableOnes.Add((partition, length, fault.Reason == FileTreeUnreadReason.Damaged
                    ? fault : new FileTreeDiagnosis(FileTreeUnreadReason.Damaged, fault.FileSystem, RecordsUnreadableDetail)));
            }
        }
        if (fileSystems.Count == 0 && unreadableOnes.Count == 0)
        {
            return null;
        }
        if (fileSystems.Count == 1 && unreadableOnes.Count == 0)
        {
            fileSystems[0].Tree.Details.Insert(0, new FileTreeDetail("Partition Style", style, false));
            return (fileSystems[0].Tree, true);
        }
        var root = new FileTreeNode(rootName, true, FileTreeNodeKind.Disk);
        var tree = new FileTree(root, fileSystems.Count == 0 ? "No Readable File System" : string.Join(", ", fileSystems.Select(p => p.Tree.FileSystem).Distinct()))
        {
            RecordCount = fileSystems.Sum(p => p.Tree.RecordCount),
            RecordsRead = fileSystems.Sum(p => p.Tree.RecordsRead),
            Orphans = fileSystems.Sum(p => p.Tree.Orphans),
            UnreadableRecords = fileSystems.Sum(p => p.Tree.UnreadableRecords)
        };
        tree.Details.Add(new FileTreeDetail("Partition Style", style, false));
        tree.Details.Add(new FileTreeDetail("Partitions Read", fileSystems.Count.ToString(CultureInfo.InvariantCulture), false));
        if (unreadableOnes.Count > 0)
        {
            tree.Details.Add(new FileTreeDetail("Partitions Not Read", unreadableOnes.Count.ToString(CultureInfo.InvariantCulture), false));
        }
        foreach (var (partition, read) in fileSystems)
        {
            if (read.Root.Kind == FileTreeNodeKind.Volume && !read.Root.Name.StartsWith("Partition ", StringComparison.Ordinal))
            {
                read.Root.Name = "Partition " + partition.Index + " · " + read.Root.Name;
            }
            root.Add(read.Root);
            foreach (var reason in read.PartialReasons)
            {
                tree.AddPartialReason(reason);
            }
            foreach (var detail in read.Details)
            {
                tree.Details.Add(detail with { Label = "Partition " + partition.Index + " · " + detail.Label });
            }
        }
        foreach (var (partition, length, diagnosis) in unreadableOnes)
        {
            var node = new FileTreeNode("Partition " + partition.Index + " · " + diagnosis.FileSystem, true, FileTreeNodeKind.UnreadPartition);
            root.Add(node);
            tree.AddUnread(new FileTreeUnreadPartition(node, partition.Index, partition.StartOffset, length, partition.TypeName, diagnosis));
            AuditLog.Info("tree", $"Partition {partition.Index} on {reader.DevicePath} not read ({diagnosis.Reason}): {diagnosis.FileSystem}.");
        }
        tree.Complete(cancellation);
        return (tree, fileSystems.Count > 0);
    }

    /// <summary>One volume — what the start of <paramref name="reader"/> holds — opened and read, or <see langword="null"/>.</summary>
    private static FileTree? ReadVolume(ISectorReader reader, string rootName, Action<FileTreeProgress>? progress, CancellationToken cancellation)
    {
        if (NtfsVolume.TryOpen(reader) is { } volume)
        {
            return FromNtfs(volume, rootName, progress, cancellation);
        }
        return FileSystemReaders.TryOpen(reader) is { } fileSystem ? FromFileSystem(fileSystem, reader, rootName, progress, cancellation) : null;
    }

    /// <summary>A number of bytes, the way the tree gives a size.</summary>
    public static string SizeText(long bytes) => FileTree.SizeWithBytes(bytes);

    /// <summary>A number of bytes with a power-of-two unit, also the way the tree gives a size.</summary>
    public static string ShortSize(long bytes) => DestinationGuard.FormatBytes(bytes);
}
