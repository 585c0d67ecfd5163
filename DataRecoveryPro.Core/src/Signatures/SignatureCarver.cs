using System.Buffers.Binary;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.FileSystems;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Signatures;

/// <summary>
/// Recovers files by what they contain, wherever they lie on a volume, when the file system
/// has lost, overwritten, or never had a record of them.
/// </summary>
/// <remarks>
/// The drive is read front to back in large windows. Each window overlaps the next by the
/// longest header, so a match that straddles a window boundary is still seen. A signature with
/// no end marker is sized by the start of the next file found after it. See <see cref="Carve"/>.
/// </remarks>
public sealed class SignatureCarver
{
    private const int WindowSize = 4 << 20;

    /// <summary>How far past a file's end the next file of its own kind is looked for.</summary>
    private const int FollowOnReach = 1 << 20;

    /// <summary>How far past the current window a chain of follow-on files is walked before it is deferred.</summary>
    private const int FollowOnAhead = 16 << 20;

    private readonly ISectorReader _reader;
    private readonly IReadOnlyList<FileSignature> _signatures;
    private readonly FileSignature[][] _byFirstByte;
    private readonly (int Anchor, FileSignature[][] Candidates)[] _byAnchor;

    /// <summary>Kinds that are only reported by a deep scan.</summary>
    private static readonly HashSet<string> RawOnly = new(StringComparer.OrdinalIgnoreCase)
    {
        "exe", "dll", "sys", "xml", "html",
    };

    public SignatureCarver(ISectorReader reader, IReadOnlyList<FileSignature>? signatures = null)
    {
        _reader = reader;
        _signatures = signatures ?? SignatureCatalog.All;

        // A signature is filed under the first byte of its header that is not a wildcard: by
        // its first byte when that is fixed, otherwise in a table for that offset into the
        // header.
        var byOffset = new SortedDictionary<int, List<FileSignature>[]>();
        var byFirst = NewTable();
        for (var i = 0; i < _signatures.Count; i++)
        {
            var s = _signatures[i];
            _order[s] = i;        // catalogue order, used to break ties between candidates
            if (s.Header.Length == 0)
            {
                continue;
            }

            var fixedPrefix = 0;
            while (fixedPrefix < s.Header.Length && Array.IndexOf(s.HeaderWildcards, fixedPrefix) >= 0)
            {
                fixedPrefix++;
            }

            if (fixedPrefix >= s.Header.Length)
            {
                // Nothing but wildcards: it may begin at any byte.
                foreach (var b in byFirst)
                {
                    b.Add(s);
                }
                continue;
            }

            if (fixedPrefix == 0)
            {
                byFirst[s.Header[0]].Add(s);
                continue;
            }

            if (!byOffset.TryGetValue(fixedPrefix, out var table))
            {
                byOffset[fixedPrefix] = table = NewTable();
            }
            table[s.Header[fixedPrefix]].Add(s);
        }

        _byFirstByte = byFirst.Select(l => l.ToArray()).ToArray();
        _byAnchor = byOffset.Select(kv => (kv.Key,
            kv.Value.Select(l => l.ToArray()).ToArray())).ToArray();

        List<FileSignature>[] NewTable()
        {
            var t = new List<FileSignature>[256];
            for (var i = 0; i < 256; i++)
            {
                t[i] = [];
            }
            return t;
        }
    }

    /// <summary>
    /// The signatures whose header may begin at this offset, written into a caller-owned array so
    /// the scan does not build one per byte. Candidates found by their first byte and by a later
    /// anchor byte are put back into catalogue order. Returns how many were written.
    /// </summary>
    private int CandidatesAt(byte[] window, int i, FileSignature[] into)
    {
        var byFirst = _byFirstByte[window[i]];
        var n = 0;
        foreach (var s in byFirst)
        {
            into[n++] = s;
        }

        var offsetsWereOut = false;
        for (var a = 0; a < _byAnchor.Length; a++)
        {
            var at = i + _byAnchor[a].Anchor;
            if (at >= window.Length)
            {
                continue;
            }
            var byte_ = _byAnchor[a].Candidates[window[at]];
            if (byte_.Length == 0)
            {
                continue;
            }
            offsetsWereOut |= n > 0;
            foreach (var s in byte_)
            {
                into[n++] = s;
            }
        }

        if (offsetsWereOut && n > 1)
        {
            // Only a mix of first-byte and anchored candidates can be out of catalogue order.
            Array.Sort(into, 0, n, _orderComparer);
        }
        return n;
    }

    /// <summary>Of two candidates the one earlier in the catalogue is tried first.</summary>
    private IComparer<FileSignature> _orderComparer => _catalogueOrder ??= new CatalogueOrder(_order);

    private IComparer<FileSignature>? _catalogueOrder;

    private readonly Dictionary<FileSignature, int> _order = new(ReferenceEqualityComparer.Instance);

    private sealed class CatalogueOrder(Dictionary<FileSignature, int> order) : IComparer<FileSignature>
    {
        public int Compare(FileSignature x, FileSignature y) => order[x].CompareTo(order[y]);
    }

    /// <summary>
    /// Recovers every file it can identify between two offsets.
    /// </summary>
    /// <remarks>
    /// Windows overlap by the longest header, so a hit near the end of one window is found again
    /// at the start of the next.
    /// <para>
    /// A window read that returns nothing is an unreadable region of the drive. It is skipped
    /// rather than ended on, so a single bad spot does not truncate the recovery.
    /// </para>
    /// </remarks>
    public IEnumerable<RecoverableFile> Carve(
        Func<int> nextId,
        long startOffset, long endOffset,
        IReadOnlyCollection<(long Start, long End)> skipRegions,
        Action<ScanProgress> onProgress,
        CancellationToken cancellation,
        CarveHooks? hooks = null)
    {
        var baseOffset = Math.Min(hooks?.Origin ?? startOffset, startOffset);
        var searchedBytes = endOffset - baseOffset;
        if (searchedBytes <= 0 || startOffset >= endOffset)
        {
            yield break;
        }

        // The overlap between windows must hold the longest header, so a match that starts in
        // one window is seen whole in the next.
        var maxHeader = SignatureCatalog.LongestHeader + 64 + 2048;

        var step = Math.Max(1, hooks?.Alignment ?? 1);
        var onVolume = step >= 512 ? hooks?.OnVolumeSignature : null;     // volume structures are sector-aligned
        var onMft = step >= 512 ? hooks?.OnMftRecord : null;              // so are MFT records
        var regions = Merge(skipRegions);
        var regionIndex = 0;                       // first region not yet behind the scan
        var nextSkipStart = long.MaxValue;         // start of the region still ahead
        var knownOffsets = hooks?.KnownOffsets is { } known
            ? new HashSet<long>(known) : new HashSet<long>();
        var candidates = new FileSignature[Math.Max(1, _signatures.Count)];

        byte[] window = [];
        var recovered = 0;
        long position = startOffset;
        var read = hooks?.InitialErrors ?? 0;
        long deepest = 0;                          // end of the furthest file recovered so far
        // A deep scan keeps looking inside recovered videos for recordings and photos.
        var deep = hooks?.Deep ?? false;
        FileCategory? deepestCategory = null;

        // The file with no known end that is still being carved; it is closed at the start of
        // the next file found.
        OpenCandidate? open = null;

        // A chain of follow-on files that reached beyond the current window, picked up again
        // once the scan gets there.
        (FileSignature Signature, long From)? pendingChain = null;

        AuditLog.Info("scan", $"Deep scan starting at offset 0x{startOffset:X} over {endOffset - startOffset:N0} bytes "
            + $"with {_signatures.Count} signatures.");

        /// <summary>
        /// The first local index at or after <paramref name="index"/> whose drive offset lies on
        /// the scan's alignment grain.
        /// </summary>
        int Skip(long index, long windowStart)
            => (int)Math.Min(int.MaxValue,
                index + (step - (windowStart + index) % step) % step);

        // Where the scan has got to: the open file's start while one is still being carved.
        long Cursor() => open is not null ? Math.Min(position, open.Start) : position;

        // New regions to step over, merged into those already known.
        void ExtendSearch(IReadOnlyCollection<(long Start, long End)>? added)
        {
            if (added is not { Count: > 0 })
            {
                return;
            }
            var all = new (long Start, long End)[regions.Length + added.Count];
            regions.AsSpan().CopyTo(all);
            var k = regions.Length;
            foreach (var r in added)
            {
                all[k++] = r;
            }
            regions = Merge(all);
            // The merge may move every range, so the index is found again from the position.
            regionIndex = FirstRegionEndingAfter(regions, position);
            nextSkipStart = regionIndex < regions.Length ? regions[regionIndex].Start : long.MaxValue;
        }

        RecoverableFile Closed(OpenCandidate candidate, long nextStart)
        {
            var size = Math.Min(candidate.Size.Length, nextStart - candidate.Start);
            return Make(candidate.Signature, candidate.Start, candidate.Size with { Length = size });
        }

        RecoverableFile Make(FileSignature signature, long absolute, CarvedSize size)
        {
            var extension = size.Extension ?? signature.Extension;
            var structural = size.Exact && size.Complete;
            if (size.Damaged)
            {
                return new RecoverableFile
                {
                    Id = nextId(),
                    Name = $"carved_{absolute:X}.{extension}",
                    OriginalPath = null,
                    SizeInBytes = size.Length,
                    DataOffset = absolute,
                    Modified = null,
                    Method = DiscoveryMethod.Signature,
                    Confidence = RecoveryConfidence.Partial,
                    IsDamaged = true,
                    ConfidenceReasons =
                    [
                        "Damaged: the start of " + signature.DescriptionWithArticle
                            + " is here, but what follows it does not hold together as one.",
                        size.How,
                        "Recovered as it is on the drive. It may not open, or open only in part; "
                            + "a repaired copy is listed beside it where one could be made.",
                    ],
                };
            }
            return new RecoverableFile
            {
                Id = nextId(),
                Name = $"carved_{absolute:X}.{extension}",
                OriginalPath = null,
                SizeInBytes = size.Length,
                DataOffset = absolute,
                Modified = null,
                Method = DiscoveryMethod.Signature,
                Confidence = structural ? RecoveryConfidence.Excellent : RecoveryConfidence.Partial,
                ConfidenceReasons =
                [
                    "Found by its content signature (" + signature.Description + "); the file system no longer holds a record of it.",
                    "The original name, folder, and date are not recoverable this way.",
                    size.How,
                    structural
                        ? "Its internal structure was checked from start to end, so it should open normally."
                        : "If the file was stored in pieces, only the first piece will be recovered.",
                ],
            };
        }

        while (position < endOffset)
        {
            cancellation.ThrowIfCancellationRequested();
            hooks?.BeforeWindow?.Invoke(position);
            cancellation.ThrowIfCancellationRequested();

            // Whatever lies inside files already recovered is not searched again, except for
            // recordings inside a video during a deep scan.
            var jumpTo = Math.Min(endOffset, deepest - deepest % 512);
            if (!deep || deepestCategory != FileCategory.Video)
            if (jumpTo > position + maxHeader)
            {
                if (hooks?.EveryWindow == true)
                {
                    // The skipped stretch is still read, window by window, for those who watch
                    // every window.
                    for (var at = position; at < jumpTo;)
                    {
                        cancellation.ThrowIfCancellationRequested();
                        hooks.BeforeWindow?.Invoke(at);
                        var size = (int)Math.Min(WindowSize, jumpTo - at);
                        var data = _reader.Read(at, size);
                        if (data.Length == 0)
                        {
                            read++;
                            hooks.OnBadRegion?.Invoke(at, size);
                        }
                        else
                        {
                            hooks.OnWindowRead?.Invoke(at, data);
                        }
                        at += size;
                        onProgress(new ScanProgress
                        {
                            Stage = "Searching every sector for file signatures",
                            Fraction = (double)(at - baseOffset) / searchedBytes,
                            BytesRead = at - baseOffset, FilesFound = recovered, ReadErrors = read,
                            CurrentOffset = at - size,
                            BadRegionOffset = data.Length == 0 ? at - size : null,
                            BadRegionLength = data.Length == 0 ? size : 0,
                        });
                    }
                }
                position = jumpTo;
                hooks?.AfterWindow?.Invoke(Cursor(), read);
                continue;
            }
            var toRead = (int)Math.Min(WindowSize, endOffset - position);
            window = _reader.Read(position, toRead);
            if (window.Length == 0)
            {
                // A read error somewhere on the drive is this read, not every read after it:
                // step past the unreadable stretch and carry on.
                read++;
                hooks?.OnBadRegion?.Invoke(position, toRead);
                onProgress(new ScanProgress
                {
                    Stage = "Unreadable region skipped",
                    Fraction = (double)(position + toRead - baseOffset) / searchedBytes,
                    BytesRead = position + toRead - baseOffset, FilesFound = recovered, ReadErrors = read,
                    CurrentOffset = position, BadRegionOffset = position, BadRegionLength = toRead,
                });
                position += toRead;
                hooks?.AfterWindow?.Invoke(Cursor(), read);
                continue;
            }
            hooks?.OnWindowRead?.Invoke(position, window);

            // A deferred chain of follow-on files is taken up again once the scan has reached it.
            if (pendingChain is { } chain && chain.From < position + window.Length)
            {
                pendingChain = null;
                var chainCategory = RecoverableFile.CategoryOf(chain.Signature.Extension);
                var at = chain.From;
                while (at < endOffset)
                {
                    if (at >= position + window.Length + FollowOnAhead)
                    {
                        pendingChain = (chain.Signature, at);
                        break;
                    }
                    var next = FollowOn(chain.Signature, at, endOffset, regions, knownOffsets);
                    if (next is null)
                    {
                        break;
                    }
                    var (start, size) = next.Value;
                    if (open is not null && start > open.Start)
                    {
                        yield return Closed(open, start);
                        open = null;
                    }
                    knownOffsets.Add(start);
                    recovered++;
                    yield return Make(chain.Signature, start, size);
                    at = start + size.Length;
                    if (at > deepest)
                    {
                        deepest = at;
                        deepestCategory = chainCategory;
                    }
                }
            }

            regionIndex = FirstRegionEndingAfter(regions, position);
            nextSkipStart = regionIndex < regions.Length ? regions[regionIndex].Start : long.MaxValue;
            var windowStart = position;
            for (var i = Skip(0, windowStart); i + 4 < window.Length; i += step)
            {
                var absolute = position + i;
                if (absolute < deepest)
                {
                    if (!deep || deepestCategory != FileCategory.Video)
                    {
                        i = Skip(Math.Min(window.Length, deepest - position), windowStart) - step;
                        continue;
                    }
                    // Inside a recovered video a deep scan only looks for recordings and photos.
                    if (!StartsRecordingOrPhoto(window, i))
                    {
                        continue;
                    }
                }

                // A volume structure found here tells where its volume begins.
                if (onVolume is not null)
                {
                    var volume = VolumeStartBack(window, i);
                    if (volume >= 0 && absolute >= volume)
                    {
                        ExtendSearch(onVolume(absolute - volume));
                    }
                }

                // A record in the MFT names its own size.
                if (onMft is not null && window[i] == (byte)'F')
                {
                    var record = NtfsMftRecords.Header(window.AsSpan(i));
                    if (record is not null)
                    {
                        onMft(absolute, record.Value.Number, record.Value.Size);
                    }
                }

                if (absolute >= nextSkipStart)
                {
                    // Regions already known about are stepped over.
                    while (regionIndex < regions.Length
                        && regions[regionIndex].End <= absolute)
                    {
                        regionIndex++;
                    }
                    if (regionIndex < regions.Length && absolute >= regions[regionIndex].Start)
                    {
                        i = Skip(Math.Min(window.Length, regions[regionIndex].End - position), windowStart)
                            - step;
                        continue;
                    }
                    nextSkipStart = regionIndex < regions.Length ? regions[regionIndex].Start : long.MaxValue;
                }

                if (window[i] == 0)
                {
                    // A long run of zeros holds no file start: skip to where the run ends, less
                    // the longest header, so a header that begins with zeros is still seen.
                    var nonZero = window.AsSpan(i).IndexOfAnyExcept((byte)0);
                    var runEnd = nonZero < 0 ? window.Length : i + nonZero;
                    var skipTo = runEnd - SignatureCatalog.LongestHeader;
                    if (skipTo > i)
                    {
                        // A volume whose first kilobyte is zeros keeps its superblock just past
                        // the run, so the sectors at the end of the run are still checked.
                        if (onVolume is not null)
                        {
                            for (var at = Skip(Math.Max(i + 1, runEnd - 1536), windowStart); at <= runEnd - 1024 && at < window.Length; at += step)
                            {
                                var volume = VolumeStartBack(window, at);
                                if (volume >= 0 && position + at >= volume)
                                {
                                    ExtendSearch(onVolume(position + at - volume));
                                }
                            }
                        }
                        i = Skip(skipTo, windowStart) - step;
                        continue;
                    }
                }

                var count = CandidatesAt(window, i, candidates);
                if (count == 0)
                {
                    continue;
                }

                // A header that no signature could size is kept, in a deep scan, as a damaged
                // file when the header itself is genuine.
                FileSignature? damaged = null;
                var matched = false;
                byte[]? within = null;
                for (var k = 0; k < count; k++)
                {
                    var signature = candidates[k];
                    if (!signature.MatchesAt(window, i))
                    {
                        continue;
                    }
                    var start = absolute - signature.HeaderOffset;
                    if (start < startOffset)
                    {
                        continue;
                    }
                    if (signature.Validate is { } check && !check(within ??= window[i..Math.Min(window.Length, i + 64)]))
                    {
                        continue;
                    }
                    var size = DetermineSize(signature, start, window, i, endOffset);
                    if ((size is null || size.Length < signature.MinSize && !size.Complete) && deep)
                    {
                        if (damaged is null || signature.Header.Length > damaged.Header.Length)
                        {
                            if (IsGenuine(signature, window, i))
                            {
                                damaged = signature;
                            }
                        }
                    }
                    if (size is null || size.Length < signature.MinSize)
                    {
                        continue;
                    }
                    matched = true;

                    var wanted = deep || !RawOnly.Contains(size.Extension ?? signature.Extension);
                    if (knownOffsets.Contains(start) || !wanted)
                    {
                        // Already recovered, or not reported by this scan: its bytes are still
                        // stepped over.
                        if (open is not null && start > open.Start)
                        {
                            yield return Closed(open, start);
                            open = null;
                        }
                        if (size.Exact)
                        {
                            var category = RecoverableFile.CategoryOf(size.Extension ?? signature.Extension);
                            if (start + size.Length > deepest)
                            {
                                deepest = start + size.Length;
                                deepestCategory = category;
                            }
                            if (!deep || category != FileCategory.Video)
                            {
                                i = Skip(Math.Clamp(i + size.Length - signature.HeaderOffset, i + 1, window.Length), windowStart) - step;
                            }
                        }
                        break;
                    }

                    if (open is not null)
                    {
                        yield return Closed(open, start > open.Start ? start : absolute);
                        open = null;
                    }
                    knownOffsets.Add(start);
                    recovered++;
                    if (!size.Exact)
                    {
                        // Its end is where the next file begins.
                        open = new OpenCandidate(signature, start, size);
                        if (step == 1)
                        {
                            i += Math.Max(0, signature.Header.Length - 1);
                        }
                        break;
                    }
                    yield return Make(signature, start, size);

                    // Files of a kind that continue one another are followed on from its end.
                    if (signature.FollowOn)
                    {
                        var at = start + size.Length;
                        while (at < endOffset)
                        {
                            if (at >= position + window.Length + FollowOnAhead)
                            {
                                pendingChain = (signature, at);
                                break;
                            }
                            var next = FollowOn(signature, at, endOffset, regions, knownOffsets);
                            if (next is null)
                            {
                                break;
                            }
                            var (nextStart, nextSize) = next.Value;
                            knownOffsets.Add(nextStart);
                            recovered++;
                            yield return Make(signature, nextStart, nextSize);
                            size = size with { Length = nextStart + nextSize.Length - start };
                            at = nextStart + nextSize.Length;
                        }
                    }

                    var found = RecoverableFile.CategoryOf(size.Extension ?? signature.Extension);
                    if (deep && found == FileCategory.Video)
                    {
                        // A deep scan goes on looking inside the video.
                        if (start + size.Length > deepest)
                        {
                            deepest = start + size.Length;
                            deepestCategory = found;
                        }
                        break;
                    }
                    if (start + size.Length > deepest || !deep)
                    {
                        deepest = start + size.Length;
                        deepestCategory = found;
                    }
                    i = Skip(Math.Clamp(i + size.Length - signature.HeaderOffset, i + 1, window.Length), windowStart) - step;
                    break;
                }

                var damagedStart = damaged is null ? absolute : absolute - damaged.HeaderOffset;
                if (!matched && damaged is not null && !knownOffsets.Contains(damagedStart))
                {
                    if (open is not null)
                    {
                        yield return Closed(open, damagedStart > open.Start ? damagedStart : absolute);
                        open = null;
                    }
                    knownOffsets.Add(damagedStart);
                    recovered++;
                    open = new OpenCandidate(damaged, damagedStart, DamagedSize(damaged, window, i, damagedStart, endOffset));
                }

                if (open is not null && absolute >= open.Start + open.Size.Length)
                {
                    yield return Closed(open, long.MaxValue);
                    open = null;
                }
            }

            var reached = Math.Min(position + window.Length, endOffset);
            onProgress(new ScanProgress
            {
                Stage = "Searching every sector for file signatures",
                Fraction = (double)(reached - baseOffset) / searchedBytes,
                BytesRead = reached - baseOffset, FilesFound = recovered, ReadErrors = read,
                CurrentOffset = position,
                HexSample = window.Length >= 16 ? window[..16] : window,
            });
            // The overlap at the end of the window is searched again at the start of the next
            // one, so a hit there is never missed.
            position += Math.Max(window.Length - maxHeader, maxHeader);
            hooks?.AfterWindow?.Invoke(Cursor(), read);
            window = [];
        }

        if (open is not null)
        {
            yield return Closed(open, long.MaxValue);
        }
        AuditLog.Info("scan", $"Deep scan finished. {recovered:N0} candidates, {read:N0} unreadable regions.");
    }

    /// <summary>
    /// How far back from <paramref name="i"/> the volume whose structure is found there begins:
    /// 0 when the structure is the volume's first sector, the structure's own offset when it lies
    /// further in, and -1 when nothing here looks like a volume.
    /// </summary>
    internal static long VolumeStartBack(byte[] w, int i)
    {
        // Boot sectors: NTFS, exFAT, FAT32, FAT12/16.
        if (i + 512 <= w.Length && (w[i] == 0xE9 || w[i] == 0xEB) && w[i + 510] == 0x55 && w[i + 511] == 0xAA)
        {
            if (w[i + 3] == 'N' && w[i + 4] == 'T' && w[i + 5] == 'F' && w[i + 6] == 'S')
            {
                return 0;
            }
            if (w[i + 3] == 'E' && w[i + 4] == 'X' && w[i + 5] == 'F' && w[i + 6] == 'A')
            {
                return 0;
            }
            if (w[i + 82] == 'F' && w[i + 83] == 'A' && w[i + 84] == 'T' && w[i + 85] == '3')
            {
                return 0;
            }
            if (w[i + 54] == 'F' && w[i + 55] == 'A' && w[i + 56] == 'T' && w[i + 57] == '1')
            {
                return 0;
            }
        }

        if (i + 512 <= w.Length)
        {
            var sector = w.AsSpan(i, 512);
            if (NtfsBootRebuild.LooksLikeMftZero(sector))
            {
                return 0;
            }
            // ReFS.
            if (sector[3] == 'R' && sector[4] == 'e' && sector[5] == 'F' && sector[6] == 'S'
                && sector[16] == 'F' && sector[17] == 'S' && sector[18] == 'R' && sector[19] == 'S')
            {
                return 0;
            }
            // XFS, with a power-of-two block and sector size.
            if (sector[0] == 'X' && sector[1] == 'F' && sector[2] == 'S' && sector[3] == 'B')
            {
                var blockSize = BinaryPrimitives.ReadUInt32BigEndian(sector[4..]);
                var sectorSize = BinaryPrimitives.ReadUInt16BigEndian(sector[102..]);
                if (blockSize >= 512 && blockSize <= 65536 && (blockSize & (blockSize - 1)) == 0
                    && sectorSize >= 512 && sectorSize <= 32768 && (sectorSize & (sectorSize - 1)) == 0)
                {
                    return 0;
                }
            }
            // Btrfs superblock, which records its own offset into the volume.
            if (sector[64] == '_' && sector[65] == 'B' && sector[66] == 'H' && sector[67] == 'R'
                && sector[68] == 'f' && sector[69] == 'S' && sector[70] == '_' && sector[71] == 'M')
            {
                var self = BinaryPrimitives.ReadInt64LittleEndian(sector[48..]);
                if (self is 65536 or 67108864 or 274877906944)
                {
                    return self;
                }
            }
        }

        // UFS2 and UFS1 superblocks.
        if (i + 1376 <= w.Length)
        {
            var magic = BinaryPrimitives.ReadInt32LittleEndian(w.AsSpan(i + 1372));
            if (magic == 0x19540119)
            {
                var location = BinaryPrimitives.ReadInt64LittleEndian(w.AsSpan(i + 1000));
                if (location is 65536 or 262144)
                {
                    return location;
                }
            }
            else if (magic == 0x011954)
            {
                return 8192;
            }
        }

        // APFS container superblock.
        if (i + 40 <= w.Length && w[i + 32] == 'N' && w[i + 33] == 'X' && w[i + 34] == 'S' && w[i + 35] == 'B'
            && w[i + 24] == 1 && w[i + 25] == 0)
        {
            return 0;
        }

        if (i + 1090 > w.Length)
        {
            return -1;
        }

        // HFS+ and HFSX volume header.
        if (w[i + 1024] == 'H' && (w[i + 1025] == '+' || w[i + 1025] == 'X') && w[i + 1026] == 0
            && (w[i + 1027] == 4 || w[i + 1027] == 5))
        {
            return 0;
        }

        // F2FS superblock.
        if (BinaryPrimitives.ReadUInt32LittleEndian(w.AsSpan(i + 1024)) == 0xF2F52010)
        {
            return 0;
        }

        // ext2/3/4 superblock.
        return i + 1116 <= w.Length && w[i + 1080] == 0x53 && w[i + 1081] == 0xEF
            && w[i + 1024 + 90] == 0 && w[i + 1024 + 91] == 0 && w[i + 1024 + 24] <= 6 ? 0 : -1;
    }

    /// <summary>Whether the signature's own check accepts the header at <paramref name="i"/> as genuine.</summary>
    private static bool IsGenuine(FileSignature signature, byte[] w, int i)
    {
        var genuine = signature.GenuineHeader;
        if (genuine is null || w.Length - i < 16)
        {
            return false;
        }
        try
        {
            return genuine(w[i..Math.Min(w.Length, i + 512)]);
        }
        catch (Exception error) when (error is ArgumentException or IndexOutOfRangeException)
        {
            return false;
        }
    }

    /// <summary>
    /// The size given to a damaged file: up to the next file found, bounded by what a file of its
    /// kind may reasonably be.
    /// </summary>
    private static CarvedSize DamagedSize(FileSignature signature, byte[] w, int i, long absolute, long endOffset)
    {
        string? extension = null;
        try
        {
            extension = signature.ExtensionFromHeader?.Invoke(w[i..Math.Min(w.Length, i + 512)]);
        }
        catch (Exception error) when (error is ArgumentException or IndexOutOfRangeException)
        {
            extension = null;
        }
        var cap = RecoverableFile.CategoryOf(extension ?? signature.Extension) switch
        {
            FileCategory.Photo => 64L << 20,
            FileCategory.Video => 4L << 30,
            FileCategory.Audio => 512L << 20,
            _ => 256L << 20,
        };
        return new CarvedSize(Math.Min(Math.Min(signature.MaxSize, cap), endOffset - absolute), false, false, extension,
            "Taken up to where the next file found begins.", true);
    }

    /// <summary>Whether an MP4/MOV, an AVI, or an Exif JPEG begins at <paramref name="i"/>.</summary>
    private static bool StartsRecordingOrPhoto(byte[] w, int i)
    {
        if (w.Length - i < 12)
        {
            return false;
        }
        if (w[i + 4] == 'f' && w[i + 5] == 't' && w[i + 6] == 'y' && w[i + 7] == 'p')
        {
            return true;
        }
        if (w[i] == 'R' && w[i + 1] == 'I' && w[i + 2] == 'F' && w[i + 3] == 'F'
            && w[i + 8] == 'A' && w[i + 9] == 'V' && w[i + 10] == 'I')
        {
            return true;
        }
        return w[i] == 0xFF && w[i + 1] == 0xD8 && w[i + 2] == 0xFF && w[i + 3] == 0xE1
            && w[i + 6] == 'E' && w[i + 7] == 'x' && w[i + 8] == 'i' && w[i + 9] == 'f';
    }

    /// <summary>A sized find: its length, whether that is exact and complete, and how it was found.</summary>
    private sealed record CarvedSize(
        long Length, bool Exact, bool Complete, string? Extension, string How,
        bool Damaged = false);

    /// <summary>A file whose end is not yet known: it runs until the next file found begins.</summary>
    private sealed record OpenCandidate(FileSignature Signature, long Start, CarvedSize Size);

    /// <summary>
    /// The regions to step over, sorted by start, with empty ones dropped and overlapping ones
    /// merged.
    /// </summary>
    private static (long Start, long End)[] Merge(IReadOnlyCollection<(long Start, long End)> regions)
    {
        if (regions.Count == 0)
        {
            return [];
        }
        var sorted = regions.Where(r => r.End > r.Start).OrderBy(r => r.Start).ToList();
        var merged = new List<(long Start, long End)>(sorted.Count);
        foreach (var r in sorted)
        {
            if (merged.Count > 0 && r.Start <= merged[^1].End)
            {
                merged[^1] = (merged[^1].Start, Math.Max(merged[^1].End, r.End));
            }
            else
            {
                merged.Add(r);
            }
        }
        return [.. merged];
    }

    /// <summary>First region whose end lies beyond <paramref name="offset"/>, the scan's cursor.</summary>
    private static int FirstRegionEndingAfter((long Start, long End)[] regions, long offset)
    {
        var lo = 0;
        var hi = regions.Length;
        while (lo < hi)
        {
            var mid = (lo + hi) / 2;
            if (regions[mid].End <= offset)
            {
                lo = mid + 1;
            }
            else
            {
                hi = mid;
            }
        }
        return lo;
    }

    /// <summary>
    /// The next file of this signature's own kind: one that begins at <paramref name="at"/>, else
    /// the first valid header of the signature within reach after it. <c>null</c> when a known
    /// region or an already recovered file comes first, or nothing is found.
    /// </summary>
    private (long Start, CarvedSize Size)? FollowOn(
        FileSignature signature, long at,
        long endOffset, (long Start, long End)[] regions, HashSet<long> known)
    {
        var head = _reader.Read(at, (int)Math.Min(64, endOffset - at));
        if (head.AsSpan().StartsWith(signature.Header) && !known.Contains(at))
        {
            var lw = FirstRegionEndingAfter(regions, at);
            if ((lw >= regions.Length || at < regions[lw].Start)
                && (signature.Validate is not { } c0 || c0(head)))
            {
                var size = DetermineSize(signature, at, head, 0, endOffset);
                if (size is not null && size.Length >= signature.MinSize)
                {
                    return (at, size);
                }
            }
        }

        var through = Math.Min(endOffset, at + FollowOnReach);
        var span = (int)(through - at);
        var window = _reader.Read(at, span);
        for (var i = 0; i >= 0 && i < window.Length;)
        {
            var position = at + i;
            var inside = FirstRegionEndingAfter(regions, position);
            if (inside < regions.Length && position >= regions[inside].Start || known.Contains(position))
            {
                return null;
            }
            if (window.AsSpan(i).StartsWith(signature.Header)
                && (signature.Validate is not { } check
                    || check(window[i..Math.Min(window.Length, i + 64)])))
            {
                var size = DetermineSize(signature, position, window, i, endOffset);
                if (size is not null && size.Length >= signature.MinSize)
                {
                    return (position, size);
                }
            }

            var next = window.AsSpan(i + 1).IndexOf(signature.Header);
            i = next < 0 ? -1 : i + 1 + next;
        }
        return null;
    }

    private CarvedSize? DetermineSize(FileSignature signature, long absolute, byte[] window, int index, long endOffset)
    {
        var limit = Math.Min(endOffset, absolute + signature.MaxSize);

        // The format's own structure, where the signature knows how to walk it.
        if (signature.Measure is { } measure)
        {
            MeasuredFile? measured;
            try
            {
                measured = measure(new FormatWalkers.Cursor(_reader, absolute, limit));
            }
            catch (Exception error) when (error is ArgumentException or IndexOutOfRangeException
                or OverflowException or OutOfMemoryException or InvalidOperationException
                or DivideByZeroException)
            {
                measured = null;
            }
            if (measured is not null && measured.Length > 0)
            {
                return new CarvedSize(Math.Min(measured.Length, endOffset - absolute), true, measured.Complete,
                    measured.Extension, measured.Complete
                        ? "Its exact length was read from the file's own internal structure."
                        : "Its structure was followed until it broke off; the file is incomplete.");
            }
            // A format whose structure must be found, and was not, is not a file.
            if (signature.RequireStructure)
            {
                return null;
            }
        }

        // A length the header declares.
        if (signature.LengthFromHeader is not null)
        {
            var take = Math.Min(64, window.Length - index);
            if (signature.LengthFromHeader(window[index..(index + take)]) is { } declared && declared >= signature.MinSize
                && declared <= signature.MaxSize)
            {
                return new CarvedSize(Math.Min(declared, endOffset - absolute), true, absolute + declared <= endOffset, null,
                    "Its length was read from the file's own header.");
            }
        }

        // An end marker.
        if (signature.End == EndStrategy.Footer && signature.Footer is { Length: > 0 } footer)
        {
            var end = FindFooter(absolute, footer, signature, endOffset);
            if (end > 0)
            {
                return new CarvedSize(end, true, true, null,
                    "Its end was located by the format's own end marker.");
            }
        }

        return new CarvedSize(Math.Min(signature.MaxSize, endOffset - absolute), false, false, null,
            "The format has no end marker, so it was taken up to where the next file begins and may include trailing data.");
    }

    /// <summary>The length of the file that ends at the first footer after its header, or 0 when none is found.</summary>
    /// <remarks>
    /// The search begins past the header, so a footer that shares the header's first bytes is not
    /// mistaken for the end of a file.
    /// </remarks>
    private long FindFooter(long start, byte[] footer, FileSignature signature, long endOffset)
    {
        var pos = start;
        var limit = Math.Min(start + signature.MaxSize, endOffset);
        while (pos < limit)
        {
            var size = (int)Math.Min(1 << 20, limit - pos);
            var data = _reader.Read(pos, size);
            if (data.Length == 0)
            {
                // An unreadable stretch ends the search.
                return 0;
            }

            for (var begin = pos == start ? signature.Header.Length : 0; begin + footer.Length <= data.Length; begin++)
            {
                var matches = true;
                for (var j = 0; j < footer.Length; j++)
                {
                    if (data[begin + j] != footer[j])
                    {
                        matches = false;
                        break;
                    }
                }
                if (matches)
                {
                    return pos + begin + (signature.FooterIsPartOfFile ? footer.Length : 0) - start;
                }
            }

            // Overlap so a footer split across a read boundary is still found.
            var advance = Math.Max(data.Length - footer.Length, footer.Length);
            pos += advance;
        }

        return 0;
    }
}
