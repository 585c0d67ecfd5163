namespace DataRecoveryPro.Core.Devices.Volumes;

/// <summary>
/// How the members of an array are combined into one volume.
/// </summary>
public enum RaidLevel
{
    /// <summary>
    /// The members are concatenated, member after member: no striping, no redundancy.
    /// </summary>
    Span,

    /// <summary>
    /// Chunks rotate across the members. No redundancy.
    /// </summary>
    Raid0,

    /// <summary>
    /// Every member holds the same data.
    /// </summary>
    Raid1,

    /// <summary>
    /// One member's worth of parity, rotated.
    /// </summary>
    Raid5,

    /// <summary>
    /// Two members' worth of parity, rotated.
    /// </summary>
    Raid6,

    /// <summary>
    /// Mirrored pairs striped together, md's near-2 layout: chunk <c>c</c> is stored on
    /// members <c>(2c) % n</c> and <c>(2c+1) % n</c>. An even member count pairs members
    /// 0/1, 2/3, and so on; an odd count shifts the mirror by one member every chunk.
    /// </summary>
    Raid10,

    /// <summary>
    /// Every chunk stored twice, the second copy on the next member.
    /// </summary>
    Raid1E,

    /// <summary>
    /// RAID-5 with spare space spread over the members.
    /// </summary>
    Raid5E,

    /// <summary>
    /// RAID-5 with spare chunks spread among the stripes.
    /// </summary>
    Raid5EE,

    /// <summary>
    /// RAID-5 within each group, the groups striped together.
    /// </summary>
    Raid50,

    /// <summary>
    /// RAID-6 within each group, the groups striped together.
    /// </summary>
    Raid60,
}

/// <summary>
/// An array before its members have been assembled: what the members are, in member
/// order, and how they are combined.
/// </summary>
/// <remarks>
/// A member may be missing, which lets a degraded array be rebuilt from the members that
/// remain; a volume put together from fewer members than its data needs reads the parts
/// that are there and returns nothing for the rest.
/// </remarks>
public sealed record RaidDefinition
{
    /// <summary>
    /// The sector the data offset is entered in.
    /// </summary>
    public const long Sector = 512;

    /// <summary>
    /// The smallest stripe accepted.
    /// </summary>
    public const long MinStripe = 512;

    /// <summary>
    /// The largest stripe accepted.
    /// </summary>
    public const long MaxStripe = 16 * 1024 * 1024;

    /// <summary>
    /// How the members are combined.
    /// </summary>
    public required RaidLevel Level { get; init; }

    /// <summary>
    /// The members, in member order, or null where one is missing.
    /// </summary>
    public required IReadOnlyList<RaidMemberSource?> Members { get; init; }

    /// <summary>
    /// The size of a stripe's chunk on one member. Ignored by <see cref="RaidLevel.Span"/>
    /// and by <see cref="RaidLevel.Raid1"/>.
    /// </summary>
    public long StripeBytes { get; init; } = 64 * 1024;

    /// <summary>
    /// Where the rotating parity goes.
    /// </summary>
    public RaidParityRotation Rotation { get; init; }

    /// <summary>
    /// How far into each member its data begins.
    /// </summary>
    public long DataOffset { get; init; }

    /// <summary>
    /// Each member's data length, or zero to derive it from the smallest member.
    /// </summary>
    public long MemberDataLength { get; init; }

    /// <summary>
    /// The volume's name, for display.
    /// </summary>
    public string Name { get; init; } = "";

    /// <summary>
    /// How many RAID-5 or RAID-6 groups the members split into for
    /// <see cref="RaidLevel.Raid50"/> and <see cref="RaidLevel.Raid60"/>. Ignored otherwise.
    /// </summary>
    public int Groups { get; init; } = 2;

    /// <summary>
    /// How much data goes to one group before the next is written to, for the nested
    /// levels. Zero means the full data row of a group.
    /// </summary>
    public long GroupStripeBytes { get; init; }

    /// <summary>
    /// The members of one group, for the nested levels. Members are laid out group by
    /// group, and a group is one member of the outer stripe.
    /// </summary>
    public int GroupSize => Groups <= 0 ? MemberCount : MemberCount / Groups;

    /// <summary>
    /// Whether the levels are nested, one level's volumes striped together.
    /// </summary>
    internal bool IsNested => Level is RaidLevel.Raid50 or RaidLevel.Raid60;

    /// <summary>
    /// RAID-1E, or RAID 10 on an odd member count: the pairs shifted by one every chunk.
    /// </summary>
    internal bool IsOddMirror => Level == RaidLevel.Raid1E || Level == RaidLevel.Raid10 && MemberCount % 2 == 1;

    /// <summary>
    /// What each group stripes by: the group stripe when one is set, or the full data
    /// row of a group otherwise.
    /// </summary>
    internal long GroupChunk =>
        GroupStripeBytes > 0 ? GroupStripeBytes : StripeBytes * Math.Max(1, GroupSize - ParityCount);

    /// <summary>
    /// One group described as the simple level it is made of, so its own mapping can
    /// say where a chunk is within it.
    /// </summary>
    internal RaidDefinition GroupDefinition() =>
        new()
        {
            Level = Level == RaidLevel.Raid50 ? RaidLevel.Raid5 : RaidLevel.Raid6,
            Members = new RaidMemberSource[GroupSize],
            StripeBytes = StripeBytes,
            Rotation = Rotation,
        };

    /// <summary>
    /// How many members the array is made up of.
    /// </summary>
    public int MemberCount => Members.Count;

    /// <summary>
    /// How many member slots are empty.
    /// </summary>
    public int MissingCount => Members.Count(m => m is null);

    /// <summary>
    /// Whether any member is missing.
    /// </summary>
    public bool IsDegraded => MissingCount > 0;

    /// <summary>
    /// Whether what remains cannot be returned in full, more members being missing than
    /// the level's redundancy makes up for.
    /// </summary>
    public bool IsPartial
    {
        get
        {
            // With no member missing nothing is lost. With all of them missing there is nothing to
            // assemble, and Problem already reports that case.
            if (MissingCount == 0 || MissingCount >= MemberCount)
            {
                return false;
            }

            // Only levels that can still be assembled with members lost beyond their redundancy
            // count as partial. The other levels either refuse such a case in Problem or keep a
            // full copy elsewhere.
            return Level switch
            {
                RaidLevel.Raid0 => true,
                RaidLevel.Raid5 => MissingCount > 1,
                RaidLevel.Raid6 => MissingCount > 2,
                _ => false,
            };
        }
    }

    /// <summary>
    /// How much parity the level spreads over each stripe.
    /// </summary>
    internal int ParityCount => Level switch
    {
        RaidLevel.Raid5 => 1,
        RaidLevel.Raid5E => 1,
        RaidLevel.Raid5EE => 2,
        RaidLevel.Raid6 => 2,
        RaidLevel.Raid50 => 1,
        RaidLevel.Raid60 => 2,
        _ => 0,
    };

    /// <summary>
    /// Whether the levels reorder chunks, so a member's chunk and the volume's
    /// chunk in the same stripe are not the same one.
    /// </summary>
    internal bool IsStriped => Level is not RaidLevel.Span and not RaidLevel.Raid1;

    /// <summary>
    /// How many members' worth of data the array holds, where that is not simply the
    /// number of members.
    /// </summary>
    public int DataMembers => Level switch
    {
        RaidLevel.Raid1 => 1,
        RaidLevel.Raid5 => MemberCount - 1,
        RaidLevel.Raid6 => MemberCount - 2,
        RaidLevel.Raid10 => MemberCount / 2,
        RaidLevel.Raid1E => MemberCount / 2,
        RaidLevel.Raid5E => MemberCount - 1,
        RaidLevel.Raid5EE => MemberCount - 2,
        RaidLevel.Raid50 => MemberCount - Groups,
        RaidLevel.Raid60 => MemberCount - 2 * Groups,
        _ => MemberCount,
    };

    /// <summary>
    /// The level's name for display.
    /// </summary>
    public string LevelText => LevelName(Level);

    /// <summary>
    /// The level's name.
    /// </summary>
    public static string LevelName(RaidLevel level) => level switch
    {
        RaidLevel.Span => "Spanned (JBOD)",
        RaidLevel.Raid0 => "Striped (RAID-0)",
        RaidLevel.Raid1 => "Mirrored (RAID-1)",
        RaidLevel.Raid5 => "RAID-5",
        RaidLevel.Raid6 => "RAID-6",
        RaidLevel.Raid10 => "RAID-10",
        RaidLevel.Raid1E => "RAID-1E",
        RaidLevel.Raid5E => "RAID-5E",
        RaidLevel.Raid5EE => "RAID-5EE",
        RaidLevel.Raid50 => "RAID-50",
        RaidLevel.Raid60 => "RAID-60",
        _ => level.ToString(),
    };

    /// <summary>
    /// The parity rotation's name for display.
    /// </summary>
    public static string RotationName(RaidParityRotation rotation) => rotation switch
    {
        RaidParityRotation.LeftSymmetric => "Left Symmetric",
        RaidParityRotation.LeftAsymmetric => "Left Asymmetric",
        RaidParityRotation.RightSymmetric => "Right Symmetric",
        RaidParityRotation.RightAsymmetric => "Right Asymmetric",
        RaidParityRotation.ParityFirst => "Parity On First Member",
        RaidParityRotation.ParityLast => "Parity On Last Member",
        RaidParityRotation.DdfParityZeroRestart => "DDF RAID-6, Parity 0 Restart",
        RaidParityRotation.DdfParityNRestart => "DDF RAID-6, Parity N Restart",
        RaidParityRotation.DdfParityNContinue => "DDF RAID-6, Parity N Continue",
        _ => rotation.ToString(),
    };

    /// <summary>
    /// What the array holds, for showing someone what they are about to assemble.
    /// </summary>
    public string Summary
    {
        get
        {
            var parts = new List<string> { LevelText, MemberCount == 1 ? "1 member" : $"{MemberCount} members" };

            if (IsNested)
            {
                parts.Add($"{Groups} groups of {GroupSize}");
            }

            if (IsStriped)
            {
                parts.Add(StripeText(StripeBytes) + " stripe");
            }

            if (ParityCount > 0)
            {
                parts.Add(RotationName(Rotation));
            }

            if (DataOffset > 0)
            {
                parts.Add("data from " + StripeText(DataOffset));
            }

            if (MissingCount > 0)
            {
                parts.Add(MissingCount == 1 ? "1 missing" : $"{MissingCount} missing");
            }

            return string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// A size in binary units: powers of two written "32 KB", not 32 × 1000 bytes, which
    /// is what a member's block size and a stripe are actually measured in.
    /// </summary>
    public static string StripeText(long bytes)
    {
        // A size is shown in the largest unit that divides it exactly, so 1536 bytes reads "1536
        // B" and not a rounded "1.5 KB".
        if (bytes >= 1024 * 1024 && bytes % (1024 * 1024) == 0)
        {
            return $"{bytes / (1024 * 1024)} MB";
        }

        if (bytes >= 1024 && bytes % 1024 == 0)
        {
            return $"{bytes / 1024} KB";
        }

        return $"{bytes} B";
    }

    /// <summary>
    /// A stable name for the definition, so two definitions with the same members,
    /// stripe size and rotation are recognized as the same array.
    /// </summary>
    public string Key
    {
        get
        {
            var builder = new System.Text.StringBuilder();
            // The invariant culture keeps the key the same on every machine. The display name is
            // left out, so renaming does not change the key.
            builder.Append(System.Globalization.CultureInfo.InvariantCulture, $"{Level}|{StripeBytes}|{Rotation}|{DataOffset}|{MemberDataLength}");

            if (IsNested)
            {
                builder.Append(System.Globalization.CultureInfo.InvariantCulture, $"|groups:{Groups}:{GroupStripeBytes}");
            }

            foreach (RaidMemberSource? member in Members)
            {
                // A missing slot still takes its place, so moving a gap to another slot gives a
                // different key.
                builder.Append('|').Append(member?.Identity ?? "missing");
            }

            // Only the first 16 hex digits of the SHA-256, that is 64 bits, are kept, which gives
            // a short key.
            return "raid-" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(builder.ToString()))).Substring(0, 16).ToLowerInvariant();
        }
    }

    /// <summary>
    /// Whether the definition can be assembled, and if not what is wrong with it. Done
    /// before anything opens the member images, so that adding a second copy of a member
    /// says that rather than failing several steps later.
    /// </summary>
    public string? Problem()
    {
        int members = MemberCount;
        int missing = MissingCount;

        if (members == 0)
        {
            return "Add the members of the array.";
        }

        // A power of two n has no bits shared with n - 1; this check keeps chunks aligned to
        // sectors.
        if (IsStriped && (StripeBytes < MinStripe || StripeBytes > MaxStripe || (StripeBytes & (StripeBytes - 1)) != 0))
        {
            return $"The stripe size must be a power of two from {StripeText(MinStripe)} to {StripeText(MaxStripe)}.";
        }

        if (DataOffset < 0 || DataOffset % MinStripe != 0)
        {
            return "The data offset must be a whole number of 512-byte sectors.";
        }

        if (MemberDataLength < 0)
        {
            return "The member data length cannot be negative.";
        }

        // Members are compared by identity, so the same image added twice is caught even under
        // another name.
        IGrouping<string, RaidMemberSource>? duplicate = Members
            .Where(m => m is not null)
            .GroupBy(m => m!.Identity)
            .FirstOrDefault(g => g.Count() > 1);
        if (duplicate is not null)
        {
            return $"{duplicate.First()!.Name} is listed more than once.";
        }

        switch (Level)
        {
            case RaidLevel.Span:
                if (missing > 0)
                {
                    return "A spanned volume cannot be put together with a member missing: where each member's data starts depends on the size of the ones before it.";
                }

                break;

            case RaidLevel.Raid0:
                if (members < 2)
                {
                    return "RAID-0 needs at least 2 members.";
                }

                if (missing == members)
                {
                    return "Every member is missing.";
                }

                break;

            case RaidLevel.Raid1:
                if (missing == members)
                {
                    return "A mirror needs at least one of its members.";
                }

                break;

            case RaidLevel.Raid5:
                if (members < 3)
                {
                    return "RAID-5 needs at least 3 members.";
                }

                // The DDF rotations come after the RAID-5 ones in the enum, so any value from the
                // first DDF rotation onwards belongs to RAID-6.
                if (Rotation >= RaidParityRotation.DdfParityZeroRestart)
                {
                    return "The DDF rotations are RAID-6 layouts; choose a RAID-5 rotation.";
                }

                if (missing == members)
                {
                    return "Every member is missing.";
                }

                break;

            case RaidLevel.Raid6:
                if (members < 4)
                {
                    return "RAID-6 needs at least 4 members.";
                }

                if (missing == members)
                {
                    return "Every member is missing.";
                }

                break;

            // An even count gives fixed mirrored pairs 0/1, 2/3 and so on. Odd counts fall through
            // to the shifted layout below.
            case RaidLevel.Raid10 when members % 2 == 0:
                if (members < 4)
                {
                    return "RAID-10 needs at least 4 members in mirrored pairs, or 3 or more for md's near-2 layout.";
                }

                for (int pair = 0; pair < members; pair += 2)
                {
                    if (Members[pair] is null && Members[pair + 1] is null)
                    {
                        return $"Both members of mirrored pair {pair / 2 + 1} are missing, so half of every stripe that pair held is gone.";
                    }
                }

                break;

            case RaidLevel.Raid10:
            case RaidLevel.Raid1E:
                if (members < 3)
                {
                    return $"{LevelText} needs at least 3 members.";
                }

                // In the shifted layout each member shares chunks with the next, wrapping round,
                // so any two neighbouring gaps lose data.
                for (int chunk = 0; chunk < members; chunk++)
                {
                    if (Members[chunk] is null && Members[(chunk + 1) % members] is null)
                    {
                        return $"Members {chunk + 1} and {(chunk + 1) % members + 1} are both missing; they hold the two copies of the same chunks.";
                    }
                }

                break;

            case RaidLevel.Raid5E:
                if (members < 4)
                {
                    return "RAID-5E needs at least 4 members.";
                }

                if (Rotation >= RaidParityRotation.DdfParityZeroRestart)
                {
                    return "The DDF rotations are RAID-6 layouts; choose a RAID-5 rotation.";
                }

                if (missing > 1)
                {
                    return "RAID-5E can be put together with one member missing, not more.";
                }

                break;

            case RaidLevel.Raid5EE:
                if (members < 4)
                {
                    return "RAID-5EE needs at least 4 members.";
                }

                if (missing > 1)
                {
                    return "RAID-5EE can be put together with one member missing, not more: the spare chunks hold no parity.";
                }

                break;

            case RaidLevel.Raid50:
            case RaidLevel.Raid60:
                {
                    // A group must be big enough for its own level: 3 members for RAID-5 and 4 for
                    // RAID-6.
                    int inner = Level == RaidLevel.Raid50 ? 3 : 4;
                    int innerParity = ParityCount;
                    if (Groups < 2)
                    {
                        return $"{LevelText} needs at least 2 groups.";
                    }

                    if (members % Groups != 0)
                    {
                        return $"{members} members do not split into {Groups} groups of the same size.";
                    }

                    if (GroupSize < inner)
                    {
                        return $"Each {LevelText} group needs at least {inner} members.";
                    }

                    if (GroupStripeBytes != 0 && (GroupStripeBytes < MinStripe || (GroupStripeBytes & (GroupStripeBytes - 1)) != 0))
                    {
                        return "The group stripe must be a power of two of " + StripeText(MinStripe) + " or more, or a full row of the group.";
                    }

                    if (Level == RaidLevel.Raid50 && Rotation >= RaidParityRotation.DdfParityZeroRestart)
                    {
                        return "The DDF rotations are RAID-6 layouts; choose a RAID-5 rotation.";
                    }

                    for (int group = 0; group < Groups; group++)
                    {
                        // Members are grouped in consecutive runs, so group g is the slots from g
                        // × GroupSize onwards.
                        int gone = Members.Skip(group * GroupSize).Take(GroupSize).Count(m => m is null);
                        if (gone > innerParity)
                        {
                            return $"Group {group + 1} has {gone} members missing; a {(innerParity == 1 ? "RAID-5" : "RAID-6")} group can lose {innerParity}.";
                        }
                    }

                    break;
                }

            default:
                return null;
        }

        return null;
    }

    /// <summary>
    /// How long each member's data is: the declared length where the definition has one,
    /// otherwise the length every member has in common past the data offset.
    /// </summary>
    public long PerMemberLength(IReadOnlyList<long?> memberLengths)
    {
        long length = MemberDataLength;

        if (length <= 0)
        {
            // Missing members, those of unknown or zero length, and those no longer than the data
            // offset are left out. The smallest remaining length is used, so every member can
            // supply it.
            List<long> sound = memberLengths.Where(l => l.HasValue && l.Value > 0).Select(l => l!.Value - DataOffset).Where(l => l > 0).ToList();
            length = sound.Count == 0 ? 0 : sound.Min();
        }

        // An odd mirror is rounded to two chunks per member.
        long chunk = IsOddMirror ? StripeBytes * 2 : StripeBytes;
        if (IsStriped && chunk > 0)
        {
            // For example, 1000 KB with a 64 KB stripe becomes 960 KB; on an odd mirror it is
            // trimmed to 128 KB steps instead.
            length -= length % chunk;
        }

        return Math.Max(0, length);
    }

    /// <summary>
    /// How long the volume they assemble is.
    /// </summary>
    public long VolumeLength(IReadOnlyList<long?> memberLengths)
    {
        if (Level == RaidLevel.Span)
        {
            // A span keeps every member's full length past the offset; unknown or missing lengths
            // count as zero.
            return memberLengths.Sum(l => Math.Max(0, (l ?? 0) - DataOffset));
        }

        if (IsOddMirror)
        {
            // On an odd mirror every chunk is written twice, so the volume holds half of all the
            // member space: 3 members of 960 KB give 1440 KB.
            return PerMemberLength(memberLengths) * MemberCount / 2;
        }

        return PerMemberLength(memberLengths) * DataMembers;
    }

    /// <summary>
    /// Assembles the volume: a reader over the caller-supplied members, one per member
    /// slot, null exactly where a member is missing.
    /// </summary>
    public ISectorReader Build(IReadOnlyList<ISectorReader?> readers, string? label = null)
    {
        ArgumentNullException.ThrowIfNull(readers);

        if (readers.Count != MemberCount)
        {
            throw new ArgumentException("One reader per member slot is needed.", nameof(readers));
        }

        // The definition is checked again here, because it may have been built without going
        // through the caller's check.
        string? problem = Problem();
        if (problem is not null)
        {
            throw new InvalidOperationException(problem);
        }

        for (int i = 0; i < MemberCount; i++)
        {
            // A null reader has to match an empty member slot exactly, so slot numbers line up
            // with the definition.
            if ((Members[i] is null) != (readers[i] is null))
            {
                throw new ArgumentException($"Slot {i + 1}: a reader must be given exactly for the members that are present.", nameof(readers));
            }
        }

        string name = label ?? (Name.Length > 0 ? Name : LevelText);
        List<long?> lengths = readers.Select(r => r?.Length).ToList();

        if (Level == RaidLevel.Span)
        {
            var extents = new List<VolumeExtent>();
            long offset = 0;
            for (int i = 0; i < MemberCount; i++)
            {
                // Each member is sliced at its own length, so the extents follow each other with
                // no gaps.
                long memberLength = Math.Max(0, readers[i]!.Length - DataOffset);
                extents.Add(new VolumeExtent(offset, memberLength, new Sanitization.SlicedSectorReader(readers[i]!, DataOffset, memberLength, $"{name} member {i + 1}")));
                offset += memberLength;
            }

            return new ConcatenatedReader(name, extents, offset);
        }

        long perMember = PerMemberLength(lengths);
        if (perMember <= 0)
        {
            throw new InvalidOperationException("The members hold no data past the data offset.");
        }

        ISectorReader?[] sliced = new ISectorReader?[MemberCount];
        for (int i = 0; i < MemberCount; i++)
        {
            // Every member is cut to the same data window, so stripe rows line up across members.
            sliced[i] = readers[i] is { } source ? new Sanitization.SlicedSectorReader(source, DataOffset, perMember, $"{name} member {i + 1}") : null;
        }

        long length = IsOddMirror ? perMember * MemberCount / 2 : perMember * DataMembers;

        if (IsNested)
        {
            int per = GroupSize;
            int parity = ParityCount;
            var groups = new ISectorReader[Groups];
            for (int g = 0; g < Groups; g++)
            {
                // Each group is read as its own RAID-5 or RAID-6 volume over its slice of members,
                // and those groups are then striped together as whole chunks.
                groups[g] = new ParityReader($"{name} group {g + 1}", sliced[(g * per)..((g + 1) * per)], StripeBytes, ToParityLayout(Rotation), parity, perMember * (per - parity));
            }

            return new StripedReader(name, groups, GroupChunk, length);
        }

        // Partial arrays are built from the stripe reader wrapped so that unrecoverable stripes
        // come back empty instead of failing the whole read.
        if (IsPartial)
        {
            ISectorReader stripes = Level == RaidLevel.Raid0
                ? new StripedReader(name, sliced, StripeBytes, length)
                : new ParityReader(name, sliced, StripeBytes, ToParityLayout(Rotation), ParityCount, length);
            return PartialArrayReader.ForStripes(stripes, sliced, StripeBytes, ParityCount, ToParityLayout(Rotation), LevelText);
        }

        ISectorReader volume = Level switch
        {
            RaidLevel.Raid0 => new StripedReader(name, sliced, StripeBytes, length),
            RaidLevel.Raid1 => new MirroredReader(name, sliced, length),
            RaidLevel.Raid5 => new ParityReader(name, sliced, StripeBytes, ToParityLayout(Rotation), 1, length),
            RaidLevel.Raid6 => new ParityReader(name, sliced, StripeBytes, ToParityLayout(Rotation), 2, length),
            RaidLevel.Raid10 => new Raid10NearReader(name, sliced, StripeBytes, 2, length),
            RaidLevel.Raid1E => new Raid1EShiftedReader(name, sliced, StripeBytes, length),
            RaidLevel.Raid5E => new ParityReader(name, sliced, StripeBytes, ToParityLayout(Rotation), 1, length),
            RaidLevel.Raid5EE => new ParityReader(name, sliced, StripeBytes, ToParityLayout(Rotation), 2, length),
            _ => throw new InvalidOperationException($"{Level} is not supported."),
        };
        return volume;
    }

    /// <summary>
    /// How the definition's rotation reads as the parity layout the readers take.
    /// </summary>
    internal static ParityLayout ToParityLayout(RaidParityRotation rotation) => rotation switch
    {
        RaidParityRotation.LeftAsymmetric => ParityLayout.LeftAsymmetric,
        RaidParityRotation.RightAsymmetric => ParityLayout.RightAsymmetric,
        RaidParityRotation.LeftSymmetric => ParityLayout.LeftSymmetric,
        RaidParityRotation.RightSymmetric => ParityLayout.RightSymmetric,
        RaidParityRotation.ParityFirst => ParityLayout.ParityFirst,
        RaidParityRotation.DdfParityZeroRestart => ParityLayout.RotatingZeroRestart,
        RaidParityRotation.DdfParityNRestart => ParityLayout.RotatingNRestart,
        RaidParityRotation.DdfParityNContinue => ParityLayout.RotatingNContinue,
        _ => ParityLayout.ParityLast,
    };

    /// <summary>
    /// Maps a volume offset onto the member holding it and the offset on that member,
    /// counted from where the member's data begins.
    /// </summary>
    public (int Member, long Offset) Locate(long logical)
    {
        if (logical < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(logical));
        }

        int n = MemberCount;
        long c = StripeBytes;

        switch (Level)
        {
            case RaidLevel.Raid1:
                // Every member holds the volume unchanged, so member 0 stands for all of them.
                return (0, logical);

            case RaidLevel.Raid0:
            {
                long stripe = logical / c;
                // Chunks go round-robin, so chunk 5 of 3 members is member 2, row 1, and the
                // member offset is one stripe plus the offset within the chunk.
                return ((int)(stripe % n), stripe / n * c + logical % c);
            }

            case RaidLevel.Raid10:
            {
                // Each chunk is written to two neighbouring members; the first copy is
                // returned.
                long stripe = logical / c * 2;
                // Consecutive copies go to members 2s and 2s+1, so with 4 members and a 64 KB
                // stripe, offset 200 KB is chunk 3, slot 6, member 2, offset 64 KB + 8 KB.
                return ((int)(stripe % n), stripe / n * c + logical % c);
            }

            case RaidLevel.Raid1E:
            {
                // A chunk is written to both of its members, so each row of chunks takes
                // two chunks on every member.
                long chunk = logical / c;
                // With 3 members and a 64 KB stripe, chunk 4 is on member 1 at row 1, which is
                // member offset 128 KB; the second copy sits in the odd row after it.
                return ((int)(chunk % n), chunk / n * 2 * c + logical % c);
            }

            case RaidLevel.Raid50:
            case RaidLevel.Raid60:
            {
                long chunk = GroupChunk;
                long outer = logical / chunk;
                (int inGroup, long within) = GroupDefinition().Locate(outer / Groups * chunk + logical % chunk);
                // Members are laid out group by group, so the group index times the group size
                // gives the first member of that group.
                return ((int)(outer % Groups) * GroupSize + inGroup, within);
            }

            case RaidLevel.Raid5:
            case RaidLevel.Raid6:
            case RaidLevel.Raid5E:
            case RaidLevel.Raid5EE:
            {
                long chunk = logical / c;
                // Each row holds this many data chunks; for example, 5 RAID-6 members give 3, so
                // chunk 7 is row 2, slot 1.
                int slots = n - ParityCount;
                long row = chunk / slots;
                // Only the member comes from the parity map. The member offset is the row times
                // the stripe, since each row takes one chunk on every member.
                return (ParityReader.Map(row, (int)(chunk % slots), n, ParityCount, ToParityLayout(Rotation)).Member, row * c + logical % c);
            }

            default:
                // A span has no fixed mapping; the Mapper handles it when it is given the member
                // lengths.
                throw new InvalidOperationException("A span's layout depends on its members' sizes.");
        }
    }

    /// <summary>
    /// Maps a member and an offset on it back to the volume, or null where that member
    /// sector holds no data, such as parity.
    /// </summary>
    public long? LogicalOf(int member, long offset)
    {
        return new Mapper(this).LogicalOf(member, offset);
    }

    /// <summary>
    /// The member map, built once so that many lookups against the same definition
    /// don't rebuild the parity rows each time.
    /// </summary>
    internal sealed class Mapper
    {
        private readonly RaidLevel _level;
        private readonly int _n;
        private readonly long _c;
        private readonly int _dataDisks;
        private readonly int[][]? _rows;
        private readonly long[]? _spanStarts;
        private readonly Mapper? _group;
        private readonly int _groups;
        private readonly int _groupSize;
        private readonly long _groupChunk;

        /// <summary>
        /// Spans map off the members' own lengths, which are not constants of the
        /// layout, so the lengths are given here rather than on each call.
        /// </summary>
        public Mapper(RaidDefinition definition, IReadOnlyList<long>? memberLengths = null)
        {
            _level = definition.Level;
            _n = definition.MemberCount;
            _c = definition.StripeBytes;
            _dataDisks = Math.Max(1, definition.DataMembers);
            if (definition.IsNested)
            {
                _group = new Mapper(definition.GroupDefinition());
                _groups = definition.Groups;
                _groupSize = definition.GroupSize;
                _groupChunk = definition.GroupChunk;
            }
            else if (definition.ParityCount > 0)
            {
                ParityLayout layout = ToParityLayout(definition.Rotation);
                _rows = new int[_n][];
                // One row for each rotation position is built, since the layout repeats every
                // member-count rows.
                for (int row = 0; row < _n; row++)
                {
                    // Slots left at -1 hold parity, or nothing, in that row.
                    var slots = Enumerable.Repeat(-1, _n).ToArray();
                    for (int index = 0; index < _n - definition.ParityCount; index++)
                    {
                        slots[ParityReader.Map(row, index, _n, definition.ParityCount, layout).Member] = index;
                    }

                    _rows[row] = slots;
                }
            }

            if (_level == RaidLevel.Span && memberLengths is not null)
            {
                _spanStarts = new long[_n];
                long offset = 0;
                // Start offsets add up each member's data past the offset; only as many lengths as
                // given are used.
                for (int i = 0; i < _n && i < memberLengths.Count; i++)
                {
                    _spanStarts[i] = offset;
                    offset += Math.Max(0, memberLengths[i] - definition.DataOffset);
                }
            }
        }

        public long? LogicalOf(int member, long offset)
        {
            if (member < 0 || member >= _n || offset < 0)
            {
                return null;
            }

            switch (_level)
            {
                case RaidLevel.Raid1:
                    return offset;

                case RaidLevel.Raid0:
                    return (offset / _c * _n + member) * _c + offset % _c;

                case RaidLevel.Raid10:
                    // Counting member slots across rows and halving gives the chunk, since each
                    // chunk takes two consecutive slots; both copies of a chunk map to the same
                    // volume offset.
                    return (offset / _c * _n + member) / 2 * _c + offset % _c;

                case RaidLevel.Raid1E:
                {
                    // A chunk is stored twice, the second copy one member on: even rows on
                    // a member hold its own chunks, odd rows the previous member's copies.
                    long stripe = offset / _c;
                    // On an odd row this member holds the copy of the chunk whose first copy is on
                    // the member before it, wrapping from member 0 to the last member.
                    int primary = stripe % 2 == 0 ? member : (member - 1 + _n) % _n;
                    return (stripe / 2 * _n + primary) * _c + offset % _c;
                }

                case RaidLevel.Raid50:
                case RaidLevel.Raid60:
                {
                    // The offset is resolved inside the group first, and parity there stays null.
                    // The group's volume offset is then spread back across the outer stripe.
                    long? inGroup = _group!.LogicalOf(member % _groupSize, offset);
                    if (inGroup is not { } g)
                    {
                        return null;
                    }

                    int groupIndex = member / _groupSize;
                    long chunk = _groupChunk;
                    // This reverses the outer striping: group chunk q of group g is volume chunk q
                    // × Groups + g.
                    return (g / chunk * _groups + groupIndex) * chunk + g % chunk;
                }

                case RaidLevel.Raid5:
                case RaidLevel.Raid6:
                case RaidLevel.Raid5E:
                case RaidLevel.Raid5EE:
                {
                    long stripe = offset / _c;
                    // The parity pattern repeats every member-count rows, so the row table is
                    // indexed by the stripe modulo the member count; -1 marks a parity or unused
                    // slot.
                    int slot = _rows![stripe % _n][member];
                    // The data members are taken from the level's count and held to at least one,
                    // so the multiplication stays positive on very small arrays.
                    return slot < 0 ? null : (stripe * _dataDisks + slot) * _c + offset % _c;
                }

                case RaidLevel.Span:
                    // A spanned volume's members are not the same size, so where a member
                    // begins in the volume depends on the members before it.
                    return _spanStarts is { } starts ? starts[member] + offset : null;

                default:
                    return null;
            }
        }
    }
}
