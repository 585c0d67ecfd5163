using System.ComponentModel;
using DataRecoveryPro.Core.Diagnosis;
using DataRecoveryPro.Core.Diagnostics;

namespace DataRecoveryPro.Core.Devices;

/// <summary>
/// Puts an evidence disk into write-blocked mode: Windows will no longer write
/// to it, and the original is never touched.
/// 
/// <para>Every volume on the disk is first taken from Windows
/// (<see cref="IDiskWriteControl.Hold"/>), flushed first when blocking. Only
/// once all of them are held is the disk's read-only attribute changed
/// (<see cref="IDiskWriteControl.SetReadOnly"/>). The volumes are released
/// afterwards, whatever happened.
/// 
/// Only what is read afterwards is reported as applied. Verification asks the
/// disk and each of its volumes, and says which of them did not take.
/// </para>
/// </summary>
public static class WriteBlocker
{
    /// <summary>The way writes are blocked in this OS. Tests substitute a fake.</summary>
    public static IDiskWriteControl Windows { get; } = new WindowsDiskWriteControl();

    /// <summary>Why a disk cannot be write-blocked, or null if it can. Evidence-safety only.</summary>
    public static string? Refusal(PhysicalDisk disk, WriteTestEnvironment environment)
    {
        ArgumentNullException.ThrowIfNull(disk);
        ArgumentNullException.ThrowIfNull(environment);

        // Drive letters are normalised by trimming the trailing backslash and upper-casing them.
        // For example, "e:\" becomes "E", so they can be compared with the system drive and folder
        // roots however those are written. Volumes without a letter are dropped.
        var letters = disk.Volumes
            .Select(v => v.DriveLetter?.TrimEnd('\\').ToUpperInvariant())
            .Where(l => !string.IsNullOrEmpty(l))
            .Select(l => l!)
            .ToList();

        if (letters.Contains(environment.SystemDrive.TrimEnd('\\').ToUpperInvariant()))
            return "Windows runs from this disk, so it cannot be write-blocked.";

        foreach (var folder in environment.ProtectedFolders)
        {
            // A folder with no root, such as a relative path, has a null or empty root and is
            // skipped rather than matched.
            var drive = Path.GetPathRoot(folder)?.TrimEnd('\\').ToUpperInvariant();
            if (!string.IsNullOrEmpty(drive) && letters.Contains(drive))
                return "DRE Pro runs from this disk or keeps its data on it, so it cannot be write-blocked.";
        }

        // The trimmed letter gets its backslash back because the page-file check is given a root
        // path. For example, "E" is passed as "E:\".
        if (letters.Any(l => environment.HasPageFile(l + "\\")))
            return "Windows keeps a page file on this disk, so it cannot be write-blocked.";

        // A volume whose disk list counts more than one disk spans disks. Blocking one of those
        // disks would leave the volume half read-only, so it is refused.
        if (disk.Volumes.Any(v => v.DiskNumbers.Count > 1))
            return "A volume on this disk spans other disks too. Blocking one part of it is not supported.";

        // The refusals are checked in order, and only the first one that applies is returned.
        if (disk.Bus == StorageBus.Spaces)
            return "This is a Storage Spaces disk. Blocking it is not supported.";

        return null;
    }

    /// <summary>
    /// Reads the current state from the disk itself, and from its volumes.
    /// A change that did not take shows up here.
    /// </summary>
    public static WriteBlockState Read(int disk, IDiskWriteControl? control = null)
    {
        // A null control means the real Windows implementation is used.
        control ??= Windows;

        var volumes = control.VolumesOn(disk)
            .Select(v => new VolumeBlockState(v.Name, control.VolumeIsReadOnly(v)))
            .ToList();

        return new WriteBlockState(disk, control.ReadOnlyAttribute(disk), control.IsWritable(disk), volumes);
    }

    /// <summary>
    /// Blocks the disk: its volumes are flushed and taken, then the read-only
    /// attribute is set. If any volume cannot be taken, nothing is changed.
    /// <paramref name="persist"/> keeps the block after a restart; without it
    /// the attribute lasts until the PC restarts.
    /// </summary>
    public static WriteBlockOutcome Block(PhysicalDisk disk, bool persist, bool force = false, IDiskWriteControl? control = null)
    {
        ArgumentNullException.ThrowIfNull(disk);
        control ??= Windows;

        var steps = new List<string>();

        // Volumes are flushed before the hold, so data Windows has cached is written out before
        // the disk starts refusing writes.
        var halt = WithVolumesHeld(disk.Number, control, flush: true, force: force, steps, change: () =>
        {
            control.SetReadOnly(disk.Number, true, persist);
            steps.Add(persist
                ? "Read-only attribute set, kept after a restart."
                : "Read-only attribute set until the PC restarts.");
        });
        // A stop before the change is still logged, and the state read back is returned, so the
        // caller sees the disk as it actually is and not as it was assumed to be.
        if (halt is { } refused)
        {
            AuditLog.Warning("write-block", $"Disk {disk.Number}: {refused.Failure}{(refused.Detail is null ? "" : " (" + refused.Detail + ")")}");
            return new WriteBlockOutcome(false, Read(disk.Number, control), steps, refused.Failure, refused.Problem, refused.Volumes, refused.Detail);
        }

        // Whether the change took: the attribute itself, and what every volume
        // reports now. It is read once and reported for what it is, so what
        // this says matches what the caller and the log both see.
        var state = Read(disk.Number, control);
        // Only volumes that explicitly report false are listed; a volume whose state is unknown is
        // left out of the message.
        var mounted = state.Volumes.Where(v => v.ReadOnly == false).Select(v => v.Name).ToList();

        var (problem, failure) = state.Status switch
        {
            WriteBlockStatus.On => (WriteBlockProblem.None, null),
            WriteBlockStatus.Off => (WriteBlockProblem.DiskStillWritable,
                "Windows accepted the setting, but the disk does not report it. "
                + "Its driver may not support it."),
            _ when state.Writable != false => (WriteBlockProblem.DiskStillWritable,
                "Windows accepted the setting, but the disk still reports itself writable. "
                + "Its driver may not support it, so do not rely on the block."),
            _ => (WriteBlockProblem.VolumeStillWritable,
                $"The disk refuses writes, but {string.Join(", ", mounted)} is still mounted writable. "
                + "Do not rely on the block until it shows read-only."),
        };

        steps.Add(failure is null
            ? "Confirmed: the disk refuses writes and every volume on it is read-only."
            : "Not confirmed.");

        AuditLog.Info("write-block",
            $"Disk {disk.Number} ({disk.Model}, {disk.SerialNumber}) blocked{(persist ? ", kept after restart" : "")}{(force ? ", forced" : "")}: {state.Status}.");

        return new WriteBlockOutcome(
            failure is null,
            state,
            steps,
            failure,
            problem,
            problem is WriteBlockProblem.VolumeStillWritable ? mounted : null,
            Detail: null);
    }

    /// <summary>
    /// Clears the block, taking the volumes first for the same reason as
    /// <see cref="Block"/>.
    /// </summary>
    public static WriteBlockOutcome Unblock(PhysicalDisk disk, IDiskWriteControl? control = null)
    {
        ArgumentNullException.ThrowIfNull(disk);
        control ??= Windows;

        var steps = new List<string>();

        // Unblocking forces the hold and skips the flush: a blocked disk cannot accept a flush,
        // and a busy volume should not keep the block in place.
        var halt = WithVolumesHeld(disk.Number, control, flush: false, force: true, steps, change: () =>
        {
            // Clearing always uses the persistent form, so a block that was kept after a restart
            // is removed too.
            control.SetReadOnly(disk.Number, false, persist: true);
            steps.Add("Read-only attribute cleared.");
        });
        if (halt is { } refused)
        {
            AuditLog.Warning("write-block", $"Disk {disk.Number}: {refused.Failure}{(refused.Detail is null ? "" : " (" + refused.Detail + ")")}");
            return new WriteBlockOutcome(false, Read(disk.Number, control), steps, refused.Failure, refused.Problem, refused.Volumes, refused.Detail);
        }

        // Whether the change took, on that disk and nothing else's.
        var state = Read(disk.Number, control);
        var (problem, failure) = state.Status switch
        {
            WriteBlockStatus.Off => state.ProtectedByTheDrive
                ? (WriteBlockProblem.DriveRefusesWrites,
                    "The block is off, but the drive itself refuses writes. A memory card's lock switch does this.")
                : (WriteBlockProblem.None, null),
            _ => (WriteBlockProblem.StillBlocked,
                "Windows accepted the change, but the disk still reports the read-only attribute."),
        };

        steps.Add(failure is null
            ? "Confirmed: the disk accepts writes again."
            : "Not confirmed.");

        AuditLog.Info("write-block",
            $"Disk {disk.Number} ({disk.Model}, {disk.SerialNumber}) unblocked: {state.Status}.");

        return new WriteBlockOutcome(failure is null, state, steps, failure, problem);
    }

    /// <summary>
    /// Takes every volume on the disk, calls <paramref name="change"/> once they
    /// are all held, then releases them whatever happens, so no hold
    /// outlives the operation that needed it. Returns why it stopped, or null
    /// if the change was made.
    /// </summary>
    private static Stopped? WithVolumesHeld(int disk, IDiskWriteControl control, bool flush,
        bool force, List<string> steps, Action change)
    {
        var held = new List<IDisposable>();
        var locked = new List<string>();

        try
        {
            foreach (var v in control.VolumesOn(disk))
            {
                try
                {
                    held.Add(control.Hold(v, flush, force));
                    steps.Add(flush
                        ? $"{v.Name} written out and taken from Windows."
                        : $"{v.Name} taken from Windows.");
                }
                catch (VolumeInUseException)
                {
                    // An in-use volume does not stop the loop, so every busy volume is collected
                    // and named together in one message instead of the user finding them one at a
                    // time.
                    locked.Add(v.Name);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    // Any other failure stops at once. Volumes already held are still released by
                    // the finally block, and the attribute has not been touched yet.
                    return new Stopped(WriteBlockProblem.VolumeNotPrepared,
                        $"{v.Name} could not be prepared ({e.Message}). Nothing was changed.",
                        [v.Name], e.Message);
                }
            }

            // The change runs only when every volume on the disk is held, so a partly prepared
            // disk is never write-blocked.
            if (locked.Count > 0)
            {
                return new Stopped(WriteBlockProblem.InUse,
                    $"{string.Join(", ", locked)} is in use by another program (an open File Explorer window counts). "
                    + "Nothing was changed: close it, then try again.",
                    locked);
            }

            try
            {
                change();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // The system message is used both as the failure and as the detail, so the audit
                // log keeps the exact reason the attribute change was refused.
                return new Stopped(WriteBlockProblem.Refused, e.Message, Detail: e.Message);
            }

            return null;
        }
        finally
        {
            // Released on any path out of this method, a refusal above included,
            // so the volumes are never left held.
            foreach (var h in held)
                h.Dispose();
        }
    }

    /// <summary>
    /// The way the disk's read-only flag can be cleared by hand if <see cref="Unblock"/> fails,
    /// because the attribute lives on the disk and survives closing the program.
    /// </summary>
    public static IReadOnlyList<string> ManualRemoval(int disk) =>
    [
        "diskpart",
        $"select disk {disk}",
        "attributes disk clear readonly",
        "exit",
    ];

    /// <summary>
    /// Why an attempt stopped before its result could be read back, and which
    /// volumes it concerned.
    /// </summary>
    private readonly record struct Stopped(WriteBlockProblem Problem, string Failure, IReadOnlyList<string>? Volumes = null, string? Detail = null);
}

/// <summary>
/// The outcome of an attempt to block or unblock a disk.
/// </summary>
public sealed record WriteBlockOutcome(
    bool Succeeded,
    WriteBlockState State,
    IReadOnlyList<string> Steps,
    string? Failure,
    WriteBlockProblem Problem = WriteBlockProblem.None,
    IReadOnlyList<string>? Volumes = null,
    string? Detail = null)
{
    /// <summary>
    /// The volumes that were in use by another program, or null if that is
    /// not why the attempt failed.
    /// </summary>
    public IReadOnlyList<string>? InUse => Problem == WriteBlockProblem.InUse ? Volumes : null;
}

/// <summary>
/// Raised when a volume cannot be taken because something else is using it.
/// </summary>
public sealed class VolumeInUseException(string message) : IOException(message);
