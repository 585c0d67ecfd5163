/*
 * Writes sample files into a temporary source folder, then runs the organizer's steps on them in
 * order. ScanAsync inspects each file (collected by Check), Organize copies the inspected files
 * into a destination laid out as the options ask, and FileRepairStage.Repair repairs one inspected
 * file into the destination and reports the stage it reached. The assertions tie each file's
 * condition to the folder it lands in and to its repair stage.
 */
using DataRecoveryPro.Core.Organizing;

namespace DataRecoveryPro.Core.Tests.Repair;

/// <summary>
/// The Damage File Organizer screen's work on a folder of recovered files: each file is checked,
/// the folder is sorted into the layout the options ask for, and damaged files are repaired into
/// copies that are checked again.
/// </summary>
public sealed class FileOrganizerTests
{
    /// <summary>
    /// A YCbCr picture for TestFiles.Jpeg: luma 40 on a diagonal band where |x − 2y| &lt; 12,
    /// otherwise a gradient; Cb is flat and Cr rises with y.
    /// </summary>
    private static (double, double, double) Picture(int x, int y) => (Math.Abs(x - 2 * y) < 12 ? 40 : 60 + x * 0.6 + y * 0.4, 128, 128 + y * 0.2);

    private static List<FileInspection> Check(string root)
    {
        var found = new List<FileInspection>();
        // Each add happens under a lock on the list, so it stays consistent if ScanAsync reports
        // from several threads at once. The call blocks until the scan finishes.
        FileOrganizer.ScanAsync([root], null, f => { lock (found) found.Add(f); }).GetAwaiter().GetResult();
        return found;
    }

    [Fact]
    public void A_folder_is_sorted_by_condition_and_its_damaged_photo_repaired_into_a_checked_copy()
    {
        using var source = new TestFiles.TempFolder();
        using var destination = new TestFiles.TempFolder();
        var png = TestFiles.Png(64, 64, (x, y) => (byte)(x * 3 + y));
        var jpeg = TestFiles.Jpeg(256, 128, Picture);
        source.File("good.png", png);
        // Keeps the first three fifths of the JPEG, losing its end, inside a subfolder so the
        // relative path is exercised.
        source.File("Trip/cut.jpg", jpeg[..(jpeg.Length * 3 / 5)]);
        // PNG content under a .jpg name.
        source.File("renamed.jpg", png);
        source.File("blank.doc", new byte[8192]);

        // Keys use forward slashes so the same keys work on Windows paths.
        var files = Check(source.Path).ToDictionary(f => Path.GetRelativePath(source.Path, f.Path).Replace('\\', '/'));

        Assert.Equal(FileHealth.Healthy, files["good.png"].Status);
        Assert.Equal(DamageKind.EndMissing, files["Trip/cut.jpg"].Damage);
        Assert.Equal(FileHealth.WrongExtension, files["renamed.jpg"].Status);
        Assert.Equal("png", files["renamed.jpg"].SuggestedExtension);
        Assert.Equal(FileHealth.Empty, files["blank.doc"].Status);

        // Move = false copies rather than moves, which the originals' check below relies on.
        var options = new OrganizeOptions { Destination = destination.Path, Move = false, Layout = OrganizeLayout.ByCondition };
        var (organized, report) = FileOrganizer.Organize([.. files.Values], options);

        // On failure, o.Error is shown as the assertion message.
        Assert.All(organized, o => Assert.True(o.Done, o.Error));
        var rootName = Path.GetFileName(source.Path);
        // ByCondition puts each file at destination / condition / source folder name / relative
        // path.
        Assert.True(File.Exists(Path.Combine(destination.Path, "Healthy", rootName, "good.png")));
        Assert.True(File.Exists(Path.Combine(destination.Path, "End Missing", rootName, "Trip", "cut.jpg")));
        Assert.True(File.Exists(Path.Combine(destination.Path, "Wrong Extension", rootName, "renamed.jpg")));
        Assert.True(File.Exists(report));
        // Copies leave the originals where they were.
        Assert.True(File.Exists(files["good.png"].Path));

        // The cut photo's copy runs from its start marker to its end marker, its lost part
        // written grey; checking the copy still finds where its own picture stops, so it is
        // reported repaired, not validated.
        var photo = FileRepairStage.Repair(files["Trip/cut.jpg"], destination.Path);
        Assert.Equal(OrganizerStage.Repaired, photo.Stage);
        Assert.Equal(FileRepairStage.NoteStillDamaged, photo.Note);
        var copy = Assert.Single(photo.Copies);
        // Repaired copies go under RepairedFolder, keeping the source folder name and the
        // subfolder.
        Assert.Equal(Path.Combine(destination.Path, FileRepairStage.RepairedFolder, rootName, "Trip"), Path.GetDirectoryName(copy));
        Assert.True(DataRecoveryPro.Core.Repair.PhotoRepair.Check(File.ReadAllBytes(copy)).Whole);
        // The copy keeps the cut file's bytes; its first 2000 are compared.
        Assert.Equal(File.ReadAllBytes(files["Trip/cut.jpg"].Path)[..2000], File.ReadAllBytes(copy)[..2000]);

        var renamed = FileRepairStage.Repair(files["renamed.jpg"], destination.Path);
        Assert.Equal(OrganizerStage.Validated, renamed.Stage);
        // The misnamed PNG is repaired by renaming, and its copy checks out as validated.
        Assert.Equal("renamed.png", Path.GetFileName(Assert.Single(renamed.Copies)));

        // A healthy file needs no repair and stops at Detected; the all-zero document cannot be
        // repaired.
        Assert.Equal(OrganizerStage.Detected, FileRepairStage.Repair(files["good.png"], destination.Path).Stage);
        Assert.Equal(OrganizerStage.NotRepairable, FileRepairStage.Repair(files["blank.doc"], destination.Path).Stage);
    }

    [Fact]
    public void The_source_tree_layout_keeps_files_out_of_condition_folders()
    {
        using var source = new TestFiles.TempFolder();
        using var destination = new TestFiles.TempFolder();
        source.File("Album/good.png", TestFiles.Png(16, 16, (x, y) => (byte)x));

        var options = new OrganizeOptions { Destination = destination.Path, Move = false, Layout = OrganizeLayout.SourceTree };
        var (organized, _) = FileOrganizer.Organize(Check(source.Path), options);

        // SourceTree drops the condition level: destination / source folder name / relative path.
        Assert.Equal(Path.Combine(destination.Path, Path.GetFileName(source.Path), "Album", "good.png"), Assert.Single(organized).NewPath);
    }
}
