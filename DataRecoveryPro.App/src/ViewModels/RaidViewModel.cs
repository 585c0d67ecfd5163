using DataRecoveryPro.App.Controls;
using DataRecoveryPro.App.Localization;
using DataRecoveryPro.App.Services;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Devices.Images;
using DataRecoveryPro.Core.Devices.Volumes;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Reporting;
using DataRecoveryPro.Core.Safety;
using Microsoft.Win32;

namespace DataRecoveryPro.App.ViewModels;

/// <summary>One member disk or image on the RAID page.</summary>
public sealed class RaidMemberRow(RaidMemberSource? source, int slot)
{
    /// <summary>Null for a member the build left empty. The row stays, so the slot order is visible.</summary>
    public RaidMemberSource? Source { get; } = source;
    public int Slot { get; } = slot;
    public bool IsMissing => Source is null;

    public string SlotText => Loc.F("Slot {0}", Slot);
    public string Name => Source?.Name ?? Loc.T("Missing Member");
    /// <summary>
    /// A missing member explains how it is rebuilt; an image shows its path, and a drive its size
    /// and masked serial.
    /// </summary>
    public string Detail => Source switch
    {
        null => Loc.T("Its data is rebuilt from parity or its mirror where the level allows."),
        { IsImage: true, SingleFile: true } image => Loc.F("{0} (This File Only)", image.ImagePath) + Sectors(image),
        { IsImage: true } image => (SegmentNames.SetOf(image.ImagePath) is { Count: > 1 } segments
            ? Loc.F("{0} (Split Image, {1} Pieces)", image.ImagePath, segments.Count)
            : image.ImagePath) + Sectors(image),
        { } drive => string.Join(" · ", new[]
        {
            drive.Length > 0 ? DestinationGuard.FormatBytes(drive.Length) : "",
            drive.Serial is { Length: > 0 } serial
                ? Loc.F("Serial {0}", ScreenshotPrivacy.Identifier(serial)) : "",
        }.Where(p => p.Length > 0)),
    };

    public DriveIconKind IconKind => Source?.IsImage == true ? DriveIconKind.Image : DriveIconKind.Hdd;

    /// <summary>What a sector of this image is. A SAS image is not always what its extension says.</summary>
    private static string Sectors(RaidMemberSource image)
    {
        var layout = SasSectorLayout.FromId(image.SectorFormat);
        // An unknown or plain sector format adds nothing to the detail.
        if (layout is null || layout.IsPlain)
        {
            return "";
        }
        return " · " + Loc.F("{0} Sectors, Protection Bytes Skipped",
            layout.PhysicalBytes.ToString("N0", System.Globalization.CultureInfo.CurrentCulture));
    }
    public double IconOpacity => IsMissing ? 0.35 : 1;
}

/// <summary>One way to read the set, and its score.</summary>
public sealed class RaidCandidateRow(RaidCandidate candidate, int rank)
{
    public RaidCandidate Model { get; } = candidate;
    public int Rank { get; } = rank;

    public string Layout => Model.Definition.Summary;
    public string Order => string.Join(" → ", Model.Definition.Members
        .Select((m, i) => m?.Name ?? Loc.F("Slot {0} Missing", i + 1)));

    public string ScoreText => Model.ScoreText;

    /// <summary>The evidence for this reading, one item per line.</summary>
    public string Evidence => string.Join("\n", Model.Evidence);
}

/// <summary>A file system this array holds, for the list under the candidates.</summary>
public sealed class RaidPreviewVolumeRow(RaidPreviewVolume volume)
{
    public string Title => Translate(volume.Title);

    /// <summary>
    /// A partition's number is in its name. The catalogue translates whole names, and it has no
    /// formatting, so the number is kept out of the key.
    /// </summary>
    public static string Translate(string title)
    {
        if (!title.StartsWith("Partition ", StringComparison.Ordinal))
        {
            return Loc.T(title);
        }
        // "Partition 2" is looked up as "Partition {0}" with "2" filled in, so one catalogue entry
        // serves every number.
        return Loc.F("Partition {0}", title["Partition ".Length..]);
    }
    public string FileSystem => volume.FileSystem;
    public string SizeText => DestinationGuard.FormatBytes(volume.Length);
    public string Label => volume.Label ?? "";

    public Tone Tone => volume.Readable ? Tone.Success : Tone.Neutral;
    public string StateText => Loc.T(volume.Readable ? "Readable" : "Not Read");
}

/// <summary>One array the user has opened before, for the "use it again" list.</summary>
public sealed class SavedRaidRow(SavedRaid saved)
{
    public SavedRaid Model { get; } = saved;
    /// <summary>
    /// An unnamed array is titled by its level instead.
    /// </summary>
    public string Title => Model.Definition.Name.Length > 0
        ? Model.Definition.Name
        : Loc.F("{0} Array", Model.Definition.LevelText);
    public string Summary => Model.Definition.Summary;
    public string Members => string.Join(", ",
        Model.Definition.Members.Select(m => m?.Name ?? Loc.T("Missing Member")));
    public string SavedText => Loc.F("Saved {0}", Model.SavedUtc.ToLocalTime()
        .ToString("g", System.Globalization.CultureInfo.CurrentCulture));
}
