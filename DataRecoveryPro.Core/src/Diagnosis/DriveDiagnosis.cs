namespace DataRecoveryPro.Core.Diagnosis;

using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Devices.Health;

/// <summary>
/// The complete reading of one drive: what it seems to be, what that means
/// in plain words, and what to do about it — in that order, because "what to do about it"
/// is the part that sits too close to an irreversible action to be automatic.
///
/// Immutable. This is the program's *interpretation* of what it saw of the drive, which is
/// allowed to be wrong — but only as a reading, never as a licence to modify the drive.
/// </summary>
public sealed record DriveDiagnosis
{
    /// <summary>What the drive seems to be. This is a conclusion, not a fact.</summary>
    public required DriveCondition Condition { get; init; }

    /// <summary>
    /// The conclusion in one short line, fit for a screen and a report. A person standing
    /// over a failing drive needs the verdict in words, not a bare SMART number.
    /// </summary>
    public required string Headline { get; init; }

    /// <summary>Why, in plain words.</summary>
    public required string Explanation { get; init; }

    /// <summary>The steps, in the order a person should take them.</summary>
    public required IReadOnlyList<string> NextSteps { get; init; }

    /// <summary>The individual observations the conclusion rests on.</summary>
    public IReadOnlyList<DiagnosticFinding> Findings { get; init; } = [];

    /// <summary>True when copying what can still be read should come before any repair.</summary>
    public bool RecoverDataFirst { get; init; }

    /// <summary>True when even reading this drive should not come before making a copy of it.</summary>
    public bool ImageFirst { get; init; }

    /// <summary>True when a repair is both offered and dangerous here.</summary>
    public bool RepairWouldDestroyData { get; init; }

    /// <summary>
    /// True when the situation is past what a report of signs can settle and somebody with
    /// the drive in front of them should look at it.
    /// </summary>
    public bool ConsultSpecialist
    {
        // A report marked this way, together with ImageFirst, is where an automatic repair would
        // be most harmful.
        get;
        init;
    }

    /// <summary>The profile the diagnosis was made under.</summary>
    public DiagnosisProfile Profile { get; init; }

    /// <summary>The surface read this diagnosis is based on, if one was made.</summary>
    public SurfaceReport? Surface { get; init; }

    /// <summary>The health reading this diagnosis is based on, if one was available.</summary>
    public DriveHealth? Health { get; init; }

    /// <summary>The condition as a short label for a screen.</summary>
    public string ConditionLabel => Condition switch
    {
        DriveCondition.Healthy => "Working Normally",
        DriveCondition.NoUsableVolume => "No Usable Partition",
        DriveCondition.RawVolume => "File System Unreadable (RAW)",
        DriveCondition.DamagedPartitionTable => "Damaged Partition Table",
        DriveCondition.ReadErrors => "Failing — Read Errors",
        DriveCondition.NotResponding => "Not Responding",
        DriveCondition.WriteProtected => "Write Protected",
        DriveCondition.SuspectCapacity => "Reported Capacity Looks Wrong",
        DriveCondition.Unstable => "Unstable — Reading Stopped",
        DriveCondition.HealthWarning => "Health Warning",
        _ => "Could Not Be Determined"
    };
}
