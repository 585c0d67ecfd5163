using System.Diagnostics;
using DataRecoveryPro.Core.Diagnosis;
using DataRecoveryPro.Core.Diagnostics;

namespace DataRecoveryPro.Core.Devices.Volumes;

/// <summary>
/// One button for a RAID array whose layout is in the member data: Auto Build RAID.
/// <para>
/// The steps, in the order a person would try them:
/// </para>
/// <list type="number">
/// <item>Read the members' volume metadata (Linux md, DDF, Intel RST). When it names a layout
/// that can be assembled here, the array is put together from it and checked.</item>
/// <item>Otherwise search the layouts with the RAID detector, and when nothing is settled,
/// try again with one more member assumed missing.</item>
/// <item>Assemble the best layouts and score what was read: a file system that reads
/// correctly picks the layout; one whose records are damaged recommends a Deep Scan, and
/// nothing recognisable recommends a search for lost partitions.</item>
/// <item>When nothing settles, say so and ask for the layout — never a guess presented as
/// certain.</item>
/// </list>
/// <para>
/// Every read goes through a meter that counts the bytes asked of the members and the reads
/// that failed, so the result shows how much each run actually cost.
/// </para>
/// </summary>
public static class RaidAutoBuilder
{
    /// <summary>
    /// How many of the best layouts are assembled and opened for a closer look. The first is the
    /// verdict; the rest are shown beside it, so a guess can be told apart from a layout that
    /// genuinely fits.
    /// </summary>
    private const int LayoutsValidated = 4;

    /// <summary>
    /// The most time the inspection of one assembled layout may take (up to 200 files walked
    /// over the array).
    /// </summary>
    private static readonly TimeSpan PreviewBudget = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Finds the layout and says how to scan the result. <paramref name="members"/> are the
    /// array's members as images or disks, in any order.
    /// </summary>
    public static RaidAutoBuildResult Run(
        IReadOnlyList<RaidMemberInput> members,
        RaidDetectOptions? options = null,
        IProgress<RaidAutoProgress>? progress = null,
        RaidAutoControl? control = null,
        CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(members);
        options ??= new RaidDetectOptions();

        var clock = Stopwatch.StartNew();
        var meter = new ReadMeter(control, cancellation);
        // Every later step reads through these wrappers and never through the callers' readers, so
        // all bytes and errors of the run land in one meter.
        var metered = members.Select(m => new RaidMemberInput(new MeteredReader(m.Reader, m.Source.Name, meter), m.Source)).ToList();
        var findings = new List<string>();
        int tested = 0;
        string? detail = null;

        void Step(string stage, double fraction)
            => progress?.Report(new RaidAutoProgress(stage, Math.Clamp(fraction, 0, 1), meter.Active, meter.Bytes, tested, meter.Errors, detail));

        RaidAutoBuildResult Finished(RaidAutoBuildResult result)
        {
            Step("Done", 1);
            // Findings, bytes and errors are taken at the end, so every result carries the full
            // cost of the run, whichever path returned it.
            var done = result with { Findings = findings.ToArray(), BytesRead = meter.Bytes, ReadErrors = meter.Errors, Elapsed = clock.Elapsed };
            AuditLog.Info("raid", $"Auto Build RAID: {done.Definition?.Summary ?? "no layout"}, accepted {done.Accepted}, advice {done.Advice}, {tested} layout(s) checked, {meter.Bytes:N0} bytes read, {meter.Errors} read error(s), {clock.Elapsed.TotalSeconds:0.0} s.");
            return done;
        }

        // With no members there is nothing to read, and the run ends at once with advice to add
        // them.
        if (metered.Count == 0)
            return Finished(new RaidAutoBuildResult
            {
                Advice = RaidScanAdvice.ReviewLayout,
                AdviceText = "Add the members of the array, as disks or images."
            });

        Step("Reading RAID metadata", 0.02);

        // Step 1: the volume metadata the discovery recognises on the members, reported as
        // findings.
        var sources = metered.Select(m => new VolumeSource(m.Reader, m.Source.Name, m.Source.Length, -1)
        {
            Serial = m.Source.Serial
        }).ToList();
        IReadOnlyList<VirtualVolume> metadataVolumes = Array.Empty<VirtualVolume>();
        try
        {
            // A discovery failure is a finding, not the end of the run. The per-format readers and
            // the detector still run on the members.
            metadataVolumes = VirtualVolumeDiscovery.Discover(sources, cancellation).Volumes;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or ArgumentException or InvalidOperationException)
        {
            findings.Add("The members' metadata could not be read: " + PlainError.For(ex));
        }
        foreach (var volume in metadataVolumes)
            findings.Add($"Metadata: {volume.Title} ({volume.Detail}).");

        // The members' own md, DDF and Intel RST metadata: when one of them names a layout that
        // can be assembled here, that layout is checked and used.
        var mdDefinition = FromMdMetadata(metered, findings);
        // md, DDF and Intel RST are tried in that order, and the first one to give an assemblable
        // definition ends the run. A metadata layout is accepted at High confidence whatever its
        // preview shows, and the preview only chooses the advice.
        if (mdDefinition != null)
        {
            detail = "md metadata: " + mdDefinition.Summary;
            Step("Checking the layout from md metadata", 0.60);
            var mdValidated = Validate([new RaidCandidate(mdDefinition, 1, 1,
                new[] { "Read from the members' md superblocks." })], metered, ref tested, cancellation);
            return Finished(Decide(mdValidated[0].Candidate.Definition, mdValidated[0].Preview,
                accepted: true, fromMetadata: true, RaidConfidence.High, null, mdValidated, metadataVolumes) with { MetadataKind = "md" });
        }
        var ddfDefinition = FromDdfMetadata(metered, findings);
        if (ddfDefinition != null)
        {
            detail = "DDF metadata: " + ddfDefinition.Summary;
            Step("Checking the layout from DDF metadata", 0.60);
            var ddfValidated = Validate([new RaidCandidate(ddfDefinition, 1, 1,
                new[] { "Read from the hardware RAID controller's DDF metadata on the members." })], metered, ref tested, cancellation);
            return Finished(Decide(ddfValidated[0].Candidate.Definition, ddfValidated[0].Preview,
                accepted: true, fromMetadata: true, RaidConfidence.High, null, ddfValidated, metadataVolumes) with { MetadataKind = "DDF" });
        }
        var imsmDefinition = FromImsmMetadata(metered, findings);
        if (imsmDefinition != null)
        {
            detail = "Intel RST metadata: " + imsmDefinition.Summary;
            Step("Checking the layout from Intel RST metadata", 0.60);
            var imsmValidated = Validate([new RaidCandidate(imsmDefinition, 1, 1,
                new[] { "Read from the Intel RST (IMSM) metadata on the members." })], metered, ref tested, cancellation);
            return Finished(Decide(imsmValidated[0].Candidate.Definition, imsmValidated[0].Preview,
                accepted: true, fromMetadata: true, RaidConfidence.High, null, imsmValidated, metadataVolumes) with { MetadataKind = "Intel RST" });
        }

        // Volumes the discovery can put together itself, but that none of the three readers turned
        // into a layout, are sent to the metadata volume view instead of the detector.
        var assembled = metadataVolumes.Where(v => v.CanAssemble).ToList();
        if (assembled.Count > 0)
        {
            var names = string.Join("; ", assembled.Select(v => v.Title));
            return Finished(new RaidAutoBuildResult
            {
                Accepted = true,
                FromMetadata = true,
                Confidence = RaidConfidence.High,
                MetadataVolumes = metadataVolumes,
                Advice = RaidScanAdvice.OpenMembersIndividually,
                AdviceText = $"The members carry their own volume metadata ({names}). The volume is put together from that metadata: " +
                             "open the member images in Recover (disks are found by themselves), then scan it under RAID And Volume Sets."
            });
        }

        // Step 2: the layouts.
        var detection = RaidDetector.Detect(metered, options, new SynchronousProgress<RaidDetectProgress>(p => Step(p.Stage, 0.08 + p.Fraction * 0.62)), cancellation);
        findings.AddRange(detection.Findings);

        // When nothing is settled and neither the level nor the member count was given, try
        // again with one more member assumed missing.
        if (detection.Confidence <= RaidConfidence.Low
            && !options.TotalMembers.HasValue
            && !options.Level.HasValue
            && metered.Count >= 2
            && metered.Count < options.MaxMembersForOrderSearch)
        {
            findings.Add($"Nothing was settled from {metered.Count} members; trying {metered.Count + 1}, with one missing.");
            var extended = RaidDetector.Detect(metered,
                options with { TotalMembers = metered.Count + 1 },
                new SynchronousProgress<RaidDetectProgress>(p => Step("Trying with one member missing", 0.70 + p.Fraction * 0.10)), cancellation);
            // The retry replaces the first result only if it is more confident, or equally
            // confident with a better-scored best layout. The findings of both runs are kept,
            // first run first.
            if (extended.Confidence > detection.Confidence
                || (extended.Confidence == detection.Confidence && extended.Best is not null
                    && (detection.Best is null || extended.Best.Score > detection.Best.Score)))
                detection = extended with { Findings = detection.Findings.Concat(extended.Findings).ToArray() };
        }

        if (detection.Candidates.Count == 0)
            return Finished(new RaidAutoBuildResult
            {
                Detection = detection,
                Confidence = RaidConfidence.None,
                MetadataVolumes = metadataVolumes,
                Advice = RaidScanAdvice.ReviewLayout,
                AdviceText = "No layout could be settled from the members' metadata or contents. Enter the level, order and stripe size if they are known, then use Preview to check them; " +
                             "or scan each member on its own with a RAW scan."
            });

        Step("Assembling and checking the best layouts", 0.80);
        var validated = Validate(detection.Candidates.Take(LayoutsValidated).ToList(), metered, ref tested, cancellation,
            f => Step("Assembling and checking the best layouts", 0.80 + f * 0.19));
        var best = validated[0];
        // A layout is accepted in three cases: the preview read file names; or the detector was
        // sure and the preview found something other than garbage or nothing; or the detector was
        // sure of a RAID 1. A mirror is accepted even when the preview found nothing, since any
        // one copy holds the whole volume.
        var accepted = best.Preview.Kind == RaidPreviewVerdict.NamesRead
            || (detection.Confidence == RaidConfidence.High && best.Preview.Kind != RaidPreviewVerdict.NamesGarbled && best.Preview.Kind != RaidPreviewVerdict.NothingFound)
            || (detection.Confidence == RaidConfidence.High && best.Candidate.Definition.Level == RaidLevel.Raid1);
        // A tie withdraws acceptance. When the runner-up's preview lands in the same rank and its
        // detector score is at least as high, the verdict cannot tell them apart. A preview that
        // read names is never overruled this way.
        if (accepted && validated.Count > 1
            && best.Preview.Kind != RaidPreviewVerdict.NamesRead
            && Rank(validated[1].Preview.Kind) == Rank(best.Preview.Kind)
            && validated[1].Candidate.Score >= best.Candidate.Score)
        {
            findings.Add("Two layouts fit equally well; choose between them.");
            accepted = false;
        }
        return Finished(Decide(best.Candidate.Definition, best.Preview, accepted, false, detection.Confidence, detection, validated, metadataVolumes));
    }

    private static RaidAutoBuildResult Decide(RaidDefinition definition, RaidPreviewResult preview, bool accepted, bool fromMetadata, RaidConfidence confidence, RaidDetection? detection, IReadOnlyList<RaidAutoValidation> validations, IReadOnlyList<VirtualVolume> metadataVolumes)
    {
        RaidScanAdvice advice;
        string text;
        // A result that is not accepted always gets ReviewLayout, whatever its preview showed.
        if (!accepted)
        {
            advice = RaidScanAdvice.ReviewLayout;
            text = "The best layout found is filled in, but the evidence for it is weak. Look at the other layouts found, use Preview on the one that fits what you know of the array, and only then scan it.";
        }
        else
            (advice, text) = preview.Kind switch
            {
                RaidPreviewVerdict.NamesRead =>
                    (RaidScanAdvice.QuickScan, $"The {preview.FileSystem} file system on {preview.FilesFrom} reads correctly. " +
                                                    "Run a Quick Scan to open its folder tree; use a Deep Scan if files are missing from it."),
                RaidPreviewVerdict.NoNames or RaidPreviewVerdict.NamesGarbled =>
                    (RaidScanAdvice.DeepScan, "A " + preview.FileSystem + " file system is there, but its records do not read cleanly. Run a Deep Scan: it rebuilds what it can of the folder tree and finds the rest of the files by their content."),
                RaidPreviewVerdict.NotListable =>
                    (RaidScanAdvice.RawSearch, "A volume was recognised that this version cannot list. Run a RAW scan to find files by their content."),
                _ =>
                    (RaidScanAdvice.FindLostPartitions, "The layout fits, but no partition table or file system is at the start of the array. Run a Deep Scan: it searches the whole array for lost partitions and finds files by their content.")
            };

        return new RaidAutoBuildResult
        {
            Definition = definition,
            Accepted = accepted,
            FromMetadata = fromMetadata,
            Confidence = confidence,
            Detection = detection,
            Validations = validations,
            Preview = preview,
            MetadataVolumes = metadataVolumes,
            Advice = advice,
            AdviceText = text
        };
    }

    /// <summary>
    /// The order of preference among preview verdicts. Validate sorts by it and the tie check
    /// compares it; any verdict not listed ranks 0 with NothingFound.
    /// </summary>
    private static int Rank(RaidPreviewVerdict kind) => kind switch
    {
        RaidPreviewVerdict.NamesRead => 4,
        RaidPreviewVerdict.NotListable => 3,
        RaidPreviewVerdict.NoNames => 2,
        RaidPreviewVerdict.NamesGarbled => 1,
        _ => 0
    };

    private static List<RaidAutoValidation> Validate(
        IReadOnlyList<RaidCandidate> candidates,
        IReadOnlyList<RaidMemberInput> members,
        ref int tested,
        CancellationToken cancellation,
        Action<double>? step = null)
    {
        // Readers are looked up by the member's Identity, so each input must have a distinct
        // Identity; ToDictionary throws on a duplicate.
        var byIdentity = members.ToDictionary(m => m.Source.Identity, m => m.Reader);
        var rows = new List<(RaidAutoValidation Row, int Order)>();
        for (int i = 0; i < candidates.Count; i++)
        {
            cancellation.ThrowIfCancellationRequested();
            var definition = candidates[i].Definition;
            RaidPreviewResult preview;
            try
            {
                // A null slot in the definition (a missing member) stays null in the ordered list,
                // and so does a member identity not among the inputs. Build receives it as absent.
                var ordered = definition.Members.Select(m => m is null ? null : byIdentity.GetValueOrDefault(m.Identity)).ToList();
                var candidateReader = definition.Build(ordered);
                preview = RaidPreview.Inspect(candidateReader, budget: PreviewBudget, cancellation: cancellation);
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or IOException or InvalidDataException)
            {
                // A candidate that cannot even be assembled is reported as what was found:
                // nothing. The reason is logged.
                AuditLog.Debug("raid", $"Auto Build RAID: {definition.Summary} could not be assembled: {ex.Message}");
                // A layout that fails to assemble gets an empty preview ranked 0, the same as one
                // where nothing was found. It sorts to the bottom but still counts as tested.
                preview = new RaidPreviewResult(Array.Empty<RaidPreviewVolume>(), Array.Empty<RaidPreviewFile>(), "", "", false, RaidPreviewVerdict.NothingFound);
            }
            tested++;
            rows.Add((new RaidAutoValidation(candidates[i], preview), i));
            step?.Invoke((i + 1) / (double)candidates.Count);
        }
        // Sorting is by preview rank first; within a rank the detector's order is kept. So a
        // lower-scored layout that reads names moves ahead of a higher-scored one that does not,
        // and validated[0] is the verdict.
        return rows.OrderByDescending(r => Rank(r.Row.Preview.Kind)).ThenBy(r => r.Order).Select(r => r.Row).ToList();
    }

    // ----- metadata: Linux md -----------------------------------------------------------

    /// <summary>
    /// A definition read from the members' Linux md superblocks, or <c>null</c> when there is
    /// no consistent reading of one. A member's superblock is looked for on the whole device
    /// and inside its partitions; each hit is attributed to the member it came from.
    /// A member out of date (fewer updates than the newest reading) is left out rather than
    /// poisoning the assembly, and members are grouped by array uuid so two arrays on the same
    /// disks are not mixed.
    /// </summary>
    internal static RaidDefinition? FromMdMetadata(IReadOnlyList<RaidMemberInput> members, List<string> findings)
    {
        var hits = new List<(MdSuperblock Sb, long At, RaidMemberSource Source)>();
        foreach (var member in members)
        {
            var reader = member.Reader;
            var regions = new List<ProbeRegion> { new(reader, 0, reader.Length, member.Source.Name, "", null) };
            try
            {
                var table = PartitionTable.Read(reader);
                // At most 16 partitions per member are probed. Each partition is clipped to the
                // member's length when that is known: a partition declared at 10 GB, starting 2 GB
                // into an 8 GB image, is probed as 6 GB.
                foreach (var partition in table.Partitions.Where(p => p.LooksValid && p.StartOffset > 0 && p.LengthBytes > 0).Take(16))
                    regions.Add(new ProbeRegion(reader, partition.StartOffset,
                        reader.Length > 0 ? Math.Min(partition.LengthBytes, reader.Length - partition.StartOffset) : partition.LengthBytes,
                        member.Source.Name, $"Partition {partition.Index}", null, 0));
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or ArgumentException or OverflowException) { }

            foreach (var region in regions)
            {
                IReadOnlyList<MdSuperblock> found;
                try { found = MdRaid.Probe(region); }
                catch (Exception ex) when (ex is IOException or InvalidDataException or ArgumentException or OverflowException) { continue; }
                foreach (var sb in found)
                    hits.Add((sb, region.Start, member.Source));
            }
        }
        if (hits.Count == 0)
            return null;

        // Hits are grouped by array uuid, and the group seen on the most distinct members wins. A
        // second array sharing the disks does not contribute members to this one.
        var byArray = hits.GroupBy(h => h.Sb.SetUuid).OrderByDescending(g => g.Select(h => h.Source.Identity).Distinct().Count()).First();
        var newest = byArray.Max(h => h.Sb.Events);
        // The reference superblock is one with the highest event count; among those, one whose
        // checksum matches is preferred. Its level, disk count, chunk and layout describe the
        // whole array.
        var sb0 = byArray.Where(h => h.Sb.Events == newest).OrderBy(h => h.Sb.ChecksumOk ? 0 : 1).First().Sb;
        int n = sb0.RaidDisks;
        // A member count outside 1 to 64, or an array in the middle of a reshape, gives no
        // definition here.
        if (n is < 1 or > 64 || sb0.Reshaping)
            return null;

        var members1 = new RaidMemberSource?[n];
        var dataOffsets = new HashSet<long>();
        long dataLength = long.MaxValue;
        // Newest hits are seen first, so for each role the most up-to-date superblock claims the
        // slot. The two checks below keep one member per role and one role per member.
        foreach (var (sb, at, source) in byArray.Where(h => h.Sb.Role >= 0 && h.Sb.Role < n).OrderByDescending(h => h.Sb.Events))
        {
            if (members1[sb.Role] is not null)
                continue;
            if (members1.Any(m => m?.Identity == source.Identity))
                continue;
            // A member that fell out of the array (fewer updates) holds data of an earlier
            // state; using it would mix generations into the rebuild.
            if (sb.Events + 1 < newest && sb0.Level is 1 or 4 or 5 or 6 or 10)
            {
                findings.Add($"{source.Name} is out of date (fewer updates than the other members) and is left out.");
                continue;
            }
            members1[sb.Role] = source;
            // The data offset is made absolute on the device, so a superblock found inside a
            // partition adds the partition's start.
            dataOffsets.Add(at + sb.DataOffset);
            // The usable length per member is the array's used size when the reference gives one;
            // otherwise it is the smallest data size seen.
            dataLength = Math.Min(dataLength, sb0.UsedSize > 0 ? sb0.UsedSize : sb.DataSize);
        }
        // One definition has one data offset for all members. Differing offsets, or no member
        // placed at all (count 0), hand the array back to its metadata.
        if (dataOffsets.Count != 1)
        {
            if (dataOffsets.Count > 1)
                findings.Add("The md members start their data at different places; the array is read through its metadata instead.");
            return null;
        }

        RaidLevel? level = sb0.Level switch
        {
            -1 => RaidLevel.Span,
            0 => RaidLevel.Raid0,
            1 => RaidLevel.Raid1,
            4 or 5 => RaidLevel.Raid5,
            6 => RaidLevel.Raid6,
            10 when sb0.Layout == 0x102 && n % 2 == 0 => RaidLevel.Raid10,
            _ => null
        };
        // For levels 5 and 6, only md layouts 0 to 5 are mapped; others are left to the metadata
        // reader.
        if (level is null || (sb0.Level is 5 or 6 && (sb0.Layout is < 0 or > 5)))
        {
            findings.Add($"The md array's layout (level {sb0.Level}, layout {sb0.Layout}) is read through its metadata, not as a layout here.");
            return null;
        }

        // RAID 4 always has its parity on the last member. For 5 and 6, md layouts 0 to 4 map one
        // to one, and 5 falls to ParityLast through the default arm.
        var rotation = sb0.Level == 4 ? RaidParityRotation.ParityLast : sb0.Layout switch
        {
            0 => RaidParityRotation.LeftAsymmetric,
            1 => RaidParityRotation.RightAsymmetric,
            2 => RaidParityRotation.LeftSymmetric,
            3 => RaidParityRotation.RightSymmetric,
            4 => RaidParityRotation.ParityFirst,
            _ => RaidParityRotation.ParityLast
        };

        var definition = new RaidDefinition
        {
            Level = level.Value,
            Members = members1,
            StripeBytes = sb0.ChunkBytes is >= 512 and <= 16_777_216 ? sb0.ChunkBytes : 64 * 1024,
            Rotation = rotation,
            DataOffset = dataOffsets.Single(),
            MemberDataLength = level == RaidLevel.Span || dataLength == long.MaxValue ? 0 : dataLength,
            Name = sb0.Name
        };
        var problem = definition.Problem();
        if (problem is not null)
        {
            findings.Add("The md metadata describes an array that cannot be put together here: " + problem);
            return null;
        }
        findings.Add($"md superblock {sb0.Format} names the array: {definition.Summary}, {members1.Count(s => s is not null)} of {n} members here.");
        return definition;
    }

    // ----- metadata: DDF ----------------------------------------------------------------

    /// <summary>
    /// A definition read from the members' DDF virtual-disk metadata, or <c>null</c> when there
    /// is none or the virtual disk cannot be assembled as a layout here. Every virtual disk on
    /// the members is considered, and the one with the most members present is used.
    /// </summary>
    internal static RaidDefinition? FromDdfMetadata(IReadOnlyList<RaidMemberInput> members, List<string> findings)
    {
        var available = new List<(DdfMember Member, RaidMemberSource Source)>();
        foreach (var member in members)
        {
            try
            {
                var ddf = DdfRaid.Probe(new ProbeRegion(member.Reader, 0, member.Reader.Length, member.Source.Name, "", null));
                if (ddf is not null)
                    available.Add((ddf, member.Source));
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or ArgumentException or OverflowException) { }
        }
        if (available.Count == 0)
            return null;
        // Sources are keyed by the probed member object, so each slot the layout names maps back
        // to the member it came from.
        var sources = available.ToDictionary(f => f.Member, f => f.Source);
        if (available.Any(f => !f.Member.ChecksumOk))
            findings.Add("A DDF header's checksum does not match; its fields passed every range check and were used.");

        var assembly = new List<DdfMember>();
        assembly.AddRange(available.Select(f => f.Member));
        // Among the virtual disks, the one with the most slots filled by members present is used;
        // ties keep the reader's order.
        var layout = DdfRaid.Layouts(assembly)
            .OrderByDescending(l => l.Slots.Count(s => s.Item1 is not null))
            .FirstOrDefault();
        if (layout is null)
            return null;

        findings.Add($"DDF metadata names {(layout.Name.Length > 0 ? $"virtual disk \"{layout.Name}\"" : "a virtual disk")}: {layout.LevelText}, {layout.Slots.Count(s => s.Item1 is not null)} of {layout.Slots.Count} members here.");
        // A layout without a level, with an unsupported reason, or a span is left to the metadata.
        if (layout.Unsupported is not null || layout.Level is null or RaidLevel.Span)
        {
            findings.Add(layout.Level == RaidLevel.Span
                ? "A concatenated DDF volume is put together from its metadata, not as a layout here."
                : "The DDF virtual disk is not assembled here: " + layout.Unsupported);
            return null;
        }

        try
        {
            var definition = DdfRaid.Definition(layout, (m, _) => sources[m], true);
            var problem = definition.Problem();
            if (problem is not null)
            {
                findings.Add("The DDF metadata describes an array that cannot be put together here: " + problem);
                return null;
            }
            return definition;
        }
        catch (InvalidOperationException ex)
        {
            findings.Add("The DDF virtual disk is read through its metadata instead: " + PlainError.For(ex));
            return null;
        }
    }

    // ----- metadata: Intel RST ----------------------------------------------------------

    /// <summary>
    /// A definition read from the members' Intel RST metadata, or <c>null</c> when no volume is
    /// found or it cannot be assembled here. The volume with the most members present is used.
    /// A volume the reader does not assemble is left to its metadata, with what it said —
    /// never assembled with a guess.
    /// </summary>
    internal static RaidDefinition? FromImsmMetadata(IReadOnlyList<RaidMemberInput> members, List<string> findings)
    {
        var available = new List<(ImsmMember Member, RaidMemberSource Source)>();
        foreach (var member in members)
        {
            try
            {
                var imsm = IntelRaid.Probe(new ProbeRegion(member.Reader, 0, member.Reader.Length, member.Source.Name, "", null), member.Source.Serial);
                if (imsm is not null)
                    available.Add((imsm, member.Source));
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or ArgumentException or OverflowException) { }
        }
        if (available.Count == 0)
            return null;
        var sources = available.ToDictionary(f => f.Member, f => f.Source);

        var assembly = new List<ImsmMember>();
        assembly.AddRange(available.Select(f => f.Member));
        // As for DDF: the volume with the most members present is used.
        var layout = IntelRaid.Layouts(assembly)
            .OrderByDescending(l => l.Slots.Count(s => s is not null))
            .FirstOrDefault();
        if (layout is null)
            return null;

        findings.Add($"Intel RST metadata names volume \"{layout.Name}\": {layout.LevelText}, {layout.Slots.Count(s => s is not null)} of {layout.Slots.Count} members here.");
        // The reader's own notes on the volume are passed on as findings before any refusal.
        findings.AddRange(layout.Notes);
        var reason = layout.Unsupported;
        if (reason is not null)
        {
            findings.Add("The Intel RST volume is not put together from its metadata: " + reason);
            return null;
        }

        var definition = IntelRaid.Definition(layout, (m, _) => sources[m]);
        var problem = definition.Problem();
        if (problem is not null)
        {
            findings.Add("The Intel RST metadata describes an array that cannot be put together here: " + problem);
            return null;
        }
        return definition;
    }

    /// <summary>Forwards a synchronous progress report (the builder runs on one thread).</summary>
    private sealed class SynchronousProgress<T> : IProgress<T>
    {
        private readonly Action<T> report;
        public SynchronousProgress(Action<T> report) => this.report = report;
        public void Report(T value) => report(value);
    }

    /// <summary>
    /// Where the run counter gets its numbers: the total of the bytes read from the members,
    /// the reads inside a member that came back empty, and the member being read. Shared by
    /// every read step; each read honours the pause control.
    /// </summary>
    private sealed class ReadMeter
    {
        private readonly RaidAutoControl? control;
        private readonly CancellationToken cancellation;
        private long _bytes;
        private int _errors;
        private volatile string _active;

        public ReadMeter(RaidAutoControl? control, CancellationToken cancellation)
        {
            this.control = control;
            this.cancellation = cancellation;
        }

        /// <summary>
        /// The meter is read from progress reports while reads update it, so the counters use
        /// interlocked and volatile reads.
        /// </summary>
        public long Bytes => Interlocked.Read(ref _bytes);
        public int Errors => Volatile.Read(ref _errors);
        public string Active => _active;

        public void Before(string member)
        {
            // The pause is honoured before every single read, so a paused run stops between member
            // reads, including inside the detector and the preview.
            control?.WaitWhilePaused(cancellation);
            _active = member;
        }

        public void After(int asked, int got, bool inside)
        {
            // The meter adds the bytes received, not the bytes asked. So BytesRead is what the
            // members actually delivered: a read asking 4096 that returns 512 adds 512.
            Interlocked.Add(ref _bytes, got);
            // Only a read that asked for bytes, got none, and was inside the member counts as an
            // error. A short but non-empty read adds its bytes and no error.
            if (got == 0 && asked > 0 && inside)
                Interlocked.Increment(ref _errors);
        }
    }

    /// <summary>
    /// One member of the array, or an image of one, read through the meter. Position and
    /// length are the member's own; nothing is kept and nothing is written.
    /// </summary>
    private sealed class MeteredReader : ISectorReader
    {
        private readonly ISectorReader inner;
        private readonly string name;
        private readonly ReadMeter meter;

        public MeteredReader(ISectorReader inner, string name, ReadMeter meter)
        {
            this.inner = inner;
            this.name = name;
            this.meter = meter;
        }

        public int SectorSize => inner.SectorSize;
        public long Length => inner.Length;
        public string DevicePath => inner.DevicePath;

        public byte[] Read(long offset, int count)
        {
            meter.Before(name);
            var bytes = inner.Read(offset, count);
            // A read counts as inside the member when the member reports no length (0 or less) or
            // the offset lies before its end. An empty read past the end is then not an error, so
            // probing a partition table's tail or a short image does not raise the error count.
            meter.After(count, bytes.Length, inner.Length <= 0 || offset < inner.Length);
            return bytes;
        }
    }
}
