using System.Collections.Generic;
using DataRecoveryPro.App.Localization;
using DataRecoveryPro.Core.Devices;

namespace DataRecoveryPro.App.Services;

/// <summary>
/// How sound a working drive is, read from the disk itself. Higher means
/// healthier — the same direction as every gauge built on this app.
///
/// A verdict is not a number. So when the drive reports a health percentage,
/// THAT is the gauge — the number a user can read and act on — and its band
/// is what the colour shows. The drive's own verdict still decides when no
/// percentage is available.
/// </summary>
public static class DriveHealthScale
{
    /// <summary>
    /// Drive health is the gauge itself — the number a user can act on — not a
    /// label that restates its own verdict. 80–100 Good, 50–79 Fair, 20–49
    /// Poor, under 20 Critical.
    /// </summary>
    public static int? PercentOf(PhysicalDisk? disk) => disk?.HealthDetail.HealthPercent;

    public static Band BandOf(PhysicalDisk? disk)
    {
        if (disk is null)
        {
            return Band.Unknown;
        }
        // The percentage bands are 80 and up Good, 50–79 Fair, 20–49 Poor, under 20 Critical; for
        // example, 65 gives Fair.
        Band band = PercentOf(disk) is { } p
            ? p >= 80 ? Band.Good : p >= 50 ? Band.Fair : p >= 20 ? Band.Poor : Band.Critical
            : Band.Unknown;
        // The drive's own verdict binds whichever gauge it came from: a drive
        // that reports its predicted failure is not rehabilitated by one
        // number, so the worse of the two bands wins.
        Band verdict = disk.Health switch
        {
            DeviceHealthState.Healthy => Band.Good,
            DeviceHealthState.Warning => Band.Fair,
            DeviceHealthState.Critical => Band.Critical,
            _ => Band.Unknown
        };
        // Band values rise with severity, so the larger value is the worse one. For example, 90%
        // with Alarm yields Critical. With no percentage, the verdict alone decides.
        return band == Band.Unknown ? verdict : verdict > band ? verdict : band;
    }

    /// <summary>The pill's words — the number IS what the user knows.</summary>
    public static string Text(PhysicalDisk? disk, string whenNoDisk = "Image") => disk is null
        ? whenNoDisk
        : PercentOf(disk) is { } p
            ? $"{p}% · {Word(BandOf(disk))}"
            : disk.Health switch
            {
                DeviceHealthState.Healthy => "Healthy",
                DeviceHealthState.Warning => "Warning",
                DeviceHealthState.Critical => "Critical",
                _ => "Health N/A"
            };

    /// <summary>
    /// The format and the band word are localised separately, so translated text keeps the number
    /// in front.
    /// </summary>
    public static string DisplayText(PhysicalDisk? disk, string whenNoDisk = "Image") =>
        disk is null
            ? Loc.T(whenNoDisk)
            : PercentOf(disk) is { } p
                ? Loc.F("{0}% · {1}", p, Loc.T(Word(BandOf(disk))))
                : Loc.T(Text(disk));

    public static string Word(Band band) => band switch
    {
        Band.Good => "Good",
        Band.Fair => "Fair",
        Band.Poor => "Poor",
        Band.Critical => "Critical",
        _ => "Unknown"
    };

    public static string BrushKey(PhysicalDisk? disk) => BandOf(disk) switch
    {
        Band.Good => "SuccessBrush",
        Band.Fair => "WarningBrush",
        Band.Poor => "HealthPoorBrush",
        Band.Critical => "DangerBrush",
        _ => "TextTertiaryBrush"
    };

    public static string Detail(PhysicalDisk? disk)
    {
        if (disk is null)
        {
            return "";
        }
        var health = disk.HealthDetail;
        // The sources are appended only when at least one exists, with a leading space to separate
        // them from the sentence before.
        var read = health.Sources.Count > 0
            ? " " + Loc.F("Read from: {0}.", string.Join(", ", health.Sources))
            : "";
        return health.HealthPercent is { } p
            ? Loc.F("Drive health {0}% ({1}). 80–100% Good · 50–79% Fair · 20–49% Poor · Under 20% Critical.",
                p, Loc.T(Word(BandOf(disk)))) + read
            : SummaryText(health) + read;
    }

    /// <summary>
    /// Plain sentences for the drive's own reading. A bare verdict is not a
    /// reading — it asks the user who needs the disk alive to find it alone.
    /// </summary>
    public static string SummaryText(Core.Devices.Health.DriveHealth health)
    {
        string Exact(string english) => Localization.Loc.Instance.TranslateExact(english);
        if (health.Sources.Count == 0)
        {
            // With no sources there is no reading to describe, so the drive's own summary is shown
            // instead.
            return Localization.Loc.S(health.Summary);
        }
        var verdict = health.State switch
        {
            DeviceHealthState.Healthy => "The drive reports itself healthy",
            DeviceHealthState.Warning => "The drive reports problems",
            DeviceHealthState.Critical => "The drive reports that it is failing",
            _ => "The drive gave no overall verdict"
        };
        var first = Exact(verdict);
        var parts = new List<string>();
        if (health.HealthPercent is { } p)
        {
            parts.Add(string.Format(Exact("{0}% health"), p));
        }
        if (health.TemperatureCelsius is { } t)
        {
            parts.Add($"{t} °C");
        }
        // A zero hour count is left out rather than shown as "0 hours".
        if (health.PowerOnHours is { } hours and > 0)
        {
            parts.Add(string.Format(Exact("{0:N0} hours powered on"), hours));
        }
        return parts.Count == 0
            ? string.Format(Exact("{0}."), first)
            : string.Format(Exact("{0}: {1}."), first,
                string.Join(Exact(", "), parts));
    }

    /// <summary>
    /// The order is significant: BandOf treats a higher value as worse, so a new band must be
    /// placed by severity.
    /// </summary>
    public enum Band { Unknown, Good, Fair, Poor, Critical }
}
