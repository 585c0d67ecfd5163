/*
 * Runs WriteBlocker's block, unblock and refusal checks against FakeDisk, an in-memory
 * IDiskWriteControl that keeps the read-only attribute and the set of held volumes. Hold marks a
 * volume held or throws VolumeInUseException for a busy one unless forced, and SetReadOnly asserts
 * that every volume is held first. So a Block that changes the attribute before holding every
 * volume fails the test, and an empty Held set afterwards shows that each hold was released.
 */
using DataRecoveryPro.Core.Devices;

namespace DataRecoveryPro.Core.Tests.Foundation;

/// <summary>
/// Write-blocking an evidence disk through <see cref="WriteBlocker"/>, with the system's side
/// played by a disk the test keeps in memory.
/// </summary>
public sealed class WriteBlockTests
{
    /// <summary>One disk with two volumes; a volume named in <see cref="Busy"/> is held by another program.</summary>
    private sealed class FakeDisk : IDiskWriteControl
    {
        /// <summary>
        /// The disk's read-only attribute; the volume read-only check and SetReadOnly both go
        /// through it, so blocking and unblocking are seen only here.
        /// </summary>
        public bool Attribute;
        public bool Writable = true;
        public readonly HashSet<string> Busy = [];
        /// <summary>
        /// Names of volumes held now; each Release removes its own name when disposed.
        /// </summary>
        public readonly HashSet<string> Held = [];
        public readonly List<DiskVolume> Volumes = [new(@"\\?\Volume{a}\", "E:"), new(@"\\?\Volume{b}\", "F:")];

        /// <summary>
        /// Only disk 4, Evidence's number, has volumes; any other disk reports none.
        /// </summary>
        public IReadOnlyList<DiskVolume> VolumesOn(int disk) => disk == 4 ? Volumes : [];
        public bool? ReadOnlyAttribute(int disk) => Attribute;
        public bool? IsWritable(int disk) => Writable;
        // A volume mounts read-only once the disk's attribute is set.
        public bool? VolumeIsReadOnly(DiskVolume volume) => Attribute;

        public void SetReadOnly(int disk, bool readOnly, bool persist)
        {
            Assert.Equal(Volumes.Count, Held.Count);   // never changed while a volume is still mounted
            Attribute = readOnly;
            Writable = !readOnly;
        }

        public IDisposable Hold(DiskVolume volume, bool flush, bool force)
        {
            if (Busy.Contains(volume.Name) && !force) throw new VolumeInUseException($"{volume.Name} is in use.");
            Held.Add(volume.Name);
            // Disposing the returned handle is what empties Held, which the tests check.
            return new Release(() => Held.Remove(volume.Name));
        }

        private sealed class Release(Action action) : IDisposable
        {
            public void Dispose() => action();
        }
    }

    private static readonly PhysicalDisk Evidence = new()
    {
        Number = 4, Model = "USB Disk",
        Volumes = [new VolumeOnDisk { VolumeName = "a", DriveLetter = "E:" }, new VolumeOnDisk { VolumeName = "b", DriveLetter = "F:" }],
    };

    [Fact]
    public void A_blocked_disk_is_confirmed_from_what_it_reports_and_its_volumes_are_released()
    {
        var disk = new FakeDisk();

        var outcome = WriteBlocker.Block(Evidence, persist: false, control: disk);

        Assert.True(outcome.Succeeded);
        Assert.Equal(WriteBlockProblem.None, outcome.Problem);
        Assert.Equal(WriteBlockStatus.On, outcome.State.Status);
        Assert.True(disk.Attribute);
        // Empty because Block released every hold after setting the attribute.
        Assert.Empty(disk.Held);

        var cleared = WriteBlocker.Unblock(Evidence, control: disk);
        Assert.True(cleared.Succeeded);
        Assert.Equal(WriteBlockStatus.Off, cleared.State.Status);
    }

    [Fact]
    public void A_volume_in_use_leaves_the_disk_unchanged_and_is_named()
    {
        var disk = new FakeDisk();
        disk.Busy.Add("F:");

        var outcome = WriteBlocker.Block(Evidence, persist: true, control: disk);

        Assert.False(outcome.Succeeded);
        Assert.Equal(WriteBlockProblem.InUse, outcome.Problem);
        Assert.Equal(["F:"], outcome.InUse!);
        // The attribute is still unset, so Block stopped when F: threw and never reached
        // SetReadOnly; E:'s hold was released too.
        Assert.False(disk.Attribute);
        Assert.Empty(disk.Held);

        // Forcing takes the busy volume anyway.
        Assert.True(WriteBlocker.Block(Evidence, persist: true, force: true, control: disk).Succeeded);
    }

    [Fact]
    public void The_disk_Windows_runs_from_is_never_offered_for_blocking()
    {
        // Evidence holds E:, so a system root on E:\ must give a refusal.
        var environment = new WriteTestEnvironment(@"E:\", [], _ => false);
        Assert.NotNull(WriteBlocker.Refusal(Evidence, environment));

        // Windows runs from C:\, but the predicate returns true only for F:\, a root on Evidence,
        // and the refusal is expected to mention the page file.
        var elsewhere = new WriteTestEnvironment(@"C:\", [@"D:\DRE Pro"], root => root == @"F:\");
        Assert.Contains("page file", WriteBlocker.Refusal(Evidence, elsewhere));

        Assert.Null(WriteBlocker.Refusal(Evidence, new WriteTestEnvironment(@"C:\", [@"D:\DRE Pro"], _ => false)));
    }
}
