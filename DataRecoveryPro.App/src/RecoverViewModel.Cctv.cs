using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DataRecoveryPro.App.Localization;

namespace DataRecoveryPro.App;

public sealed partial class RecoverViewModel : ObservableObject
{
    /// <summary>
    /// Reads the camera and the recording times from the found recordings, and builds the
    /// CCTV branch of the results tree from them. Nothing on the drive is written or changed.
    /// </summary>
    private async Task OrganizeCctvAsync()
    {
        if (SelectedVolume is not { } volume) return;
        // This prevents a second run from starting while one is still in progress.
        if (IsOrganizingCctv) return;

        var candidates = Files.Where(f => f.LooksLikeHsDavVideo).ToList();
        // When nothing looks like a recording, the method returns before the flag or the status is
        // touched.
        if (candidates.Count == 0) return;

        var cancellation = new CancellationTokenSource();
        // The source is kept so that ResetCctv can cancel this run.
        _cctvCancellation = cancellation;
        var token = cancellation.Token;

        IsOrganizingCctv = true;
        CctvStatus = Localization.Loc.F("Reading recordings… {0:N0} of {1:N0}", 0, candidates.Count);
        var progress = new Progress<int>(
            n => CctvStatus = Localization.Loc.F("Reading recordings… {0:N0} of {1:N0}", n, candidates.Count));
        var indexStatus = new Progress<string>(text => CctvStatus = text);

        DataRecoveryPro.Core.Organizing.Cctv.HikvisionIndex? hikIndex = null;
        try
        {
            // Each recording is opened and decoded in turn. Nothing written, nothing changed.
            var read = await Task.Run(() => ReadCctv(volume, candidates, progress, indexStatus, token, out hikIndex), token);
            // This runs after the await, back on the caller's context, so the view models are
            // updated there.
            foreach (var (file, recording) in read)
            {
                file.Cctv = recording;
            }
            _cctvCatalog = DataRecoveryPro.Core.Organizing.Cctv.CctvCatalog.Organize(
                read.Select(r => new DataRecoveryPro.Core.Organizing.Cctv.CctvItem(
                    r.Item1.Model.Id, r.Item2, r.Item1.Model.SizeInBytes, r.Item1.Model.IsDamaged, r.Item1.Model.VolumeKey ?? "")));

            // "Known" counts recordings with at least one of a start time or a channel.
            var known = read.Count(r => r.Item2.Start is not null || r.Item2.Channel is not null);
            var matched = read.Count(r => r.Item2.ChannelFrom == DataRecoveryPro.Core.Organizing.Cctv.CctvEvidence.RecorderIndex);
            CctvStatus = Localization.Loc.F("{0:N0} of {1:N0} recordings carry a camera or a time.", known, read.Count);
            DataRecoveryPro.Core.Diagnostics.AuditLog.Info("cctv", $"Organized {read.Count:N0} recordings: {known:N0} with a camera or time, "
                               + $"{_cctvCatalog.Duplicates.Count:N0} duplicates, {_cctvCatalog.Damaged.Count:N0} damaged"
                               + (hikIndex is null ? "." : $"; Hikvision index read, {matched:N0} given their camera from it ({hikIndex.RecordingsCounted:N0} recordings counted by the recorder)."));

            // The recordings hang in the folder tree, so it is turned on before the trees are rebuilt.
            ShowFolderTree = true;
            CctvStatus = Localization.Loc.T("Building the recordings tree…");
            await BuildTreesAsync();
            // This restores the summary that the tree-building message replaced.
            CctvStatus = Localization.Loc.F("{0:N0} of {1:N0} recordings carry a camera or a time.", known, read.Count);

            // And shown: the recordings branch is expanded and selected, so the user lands on it.
            var recordings = FolderRoots.SelectMany(r => r.Descendants().Where(n => n.Kind is ResultNodeKind.CctvRoot))
                                        .FirstOrDefault();
            // The branch is absent when no catalog reached the tree build. In that case nothing is
            // selected.
            if (recordings is not null)
            {
                recordings.IsExpanded = true;
                recordings.IsSelected = true;
                SelectedFolder = recordings;
            }
        }
        catch (OperationCanceledException)
        {
            // Only cancellation is caught here. Any other exception still passes through the
            // finally, so the flag is always cleared.
            CctvStatus = Localization.Loc.T("Stopped. Nothing was changed.");
        }
        finally
        {
            IsOrganizingCctv = false;
        }
    }

    /// <summary>
    /// Stops any organizing that is running and forgets the catalog it built.
    /// </summary>
    private void ResetCctv()
    {
        // This cancels a run in flight. Dropping the catalog means the next tree build makes no
        // CCTV branch.
        _cctvCancellation?.Cancel();
        _cctvCatalog = null;
        CctvStatus = "";
        Raise(nameof(CanOrganizeCctv));
    }

    /// <summary>Whether a tree node belongs to the CCTV branch.</summary>
    private static bool IsCctvNode(FolderNode node) => node.Kind is ResultNodeKind.CctvRoot
        or ResultNodeKind.CctvGroup or ResultNodeKind.CctvDay or ResultNodeKind.CctvCamera
        or ResultNodeKind.CctvSession;

    private bool MatchesCctvNode(FoundFileViewModel f, FolderNode node)
    {
        var leaf = f.CctvLeaf;
        // A file with no leaf is outside the CCTV branch and never matches. With IncludeSubfolders
        // set, a leaf anywhere below the node also matches.
        return leaf is not null && (ReferenceEquals(leaf, node) || (IncludeSubfolders && leaf.IsWithin(node)));
    }

    /// <summary>
    /// Hangs the recordings under the device's branch, by camera, day and recording session,
    /// with one group per volume when the catalog holds more than one, and groups for the
    /// damaged, unclassified and duplicate recordings.
    /// </summary>
    private static void ComposeCctvBranch(TreeInput input, ComposedTrees trees)
    {
        var catalog = input.Catalog;
        // Without a catalog, no CCTV branch is added and no leaves are assigned.
        if (catalog is null) return;

        // Each file id maps to its index in the input list; the leaf node for that index
        // goes into the parallel array of leaves.
        var byId = new Dictionary<int, int>();
        for (var i = 0; i < input.Files.Count; i++)
            byId.TryAdd(input.Files[i].Model.Id, i);

        // The device's branch, where there is one, else the branch becomes a root of its own.
        var device = trees.FolderRoots.FirstOrDefault(n => n.Kind == ResultNodeKind.Device);

        void Place(IEnumerable<int> ids, FolderNode node)
        {
            foreach (var id in ids)
            {
                // Later calls overwrite earlier ones for the same index. Damaged, unclassified and
                // duplicate groups are placed after the sessions, so a file listed in both ends up
                // in the group. Ids that are not in the input list are skipped.
                if (byId.TryGetValue(id, out var i)) trees.CctvLeaves[i] = node;
            }
        }

        var root = new FolderNode("CCTV Recordings", "cctv", ResultNodeKind.CctvRoot)
        {
            Parent = device,
            IsExpanded = true,
            SubLabel = Loc.T("By camera, day and recording session"),
        };

        // With a single volume, the cameras hang directly under the root and no per-volume group
        // is made.
        var many = catalog.Volumes.Count > 1;
        foreach (var volume in catalog.Volumes)
        {
            var parent = root;
            if (many)
            {
                var key = volume.VolumeKey;
                var scanned = key is null
                    ? null
                    : input.Volumes.FirstOrDefault(v => v.Key == key);
                var label = scanned is not null
                    // Only the part of the volume's title before the dash names the partition.
                    ? DriveDescription.PartitionName(scanned.Title.Split(" — ")[0])
                    : "Found By Content";
                parent = Child(root, label, "cctv/" + volume.VolumeKey, ResultNodeKind.CctvGroup);
                parent.IsExpanded = true;
            }

            foreach (var camera in volume.Cameras)
            {
                var cameraPath = $"{parent.Path}/{camera.Recorder}/"
                                 + $"{camera.Channel?.ToString(CultureInfo.InvariantCulture) ?? "-"}{(camera.SubStream ? "/sub" : "")}";
                var cameraNode = Child(parent, CameraName(camera), cameraPath, ResultNodeKind.CctvCamera,
                    CameraSubLabel(camera));
                foreach (var day in camera.Days)
                {
                    var dayName = day.Day is { } d ? d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "Unknown Date";
                    var dayNode = Child(cameraNode, dayName, cameraPath + "/" + dayName, ResultNodeKind.CctvDay);
                    foreach (var session in day.Sessions)
                    {
                        // A session whose end is not after its start shows only its start time.
                        var span = session.End > session.Start
                            ? $"{session.Start:HH:mm:ss} – {session.End:HH:mm:ss}"
                            : session.Start.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
                        // The path carries milliseconds, so two sessions that start in the same
                        // second still get distinct paths, such as ".../2024-03-01/142501120" and
                        // ".../2024-03-01/142501870".
                        var node = Child(dayNode, span, $"{dayNode.Path}/{session.Start:HHmmssfff}",
                                         ResultNodeKind.CctvSession,
                                         session.TimesFromNames ? Loc.T("Times from file names")
                                                                : Loc.T("Recorder clock"),
                                         SessionToolTip(session));
                        Place(session.FileIds, node);
                    }
                    // Recordings of this day that have no times hang on the day node itself.
                    Place(day.Untimed, dayNode);
                }
            }
        }

        // Each special group is created only when it holds at least one recording.
        if (catalog.Damaged.Count > 0)
        {
            var node = Child(root, "Corrupted Or Partial", "cctv/damaged", ResultNodeKind.CctvGroup,
                             Loc.T("Damaged or cut short when found"));
            Place(catalog.Damaged, node);
        }
        if (catalog.Unclassified.Count > 0)
        {
            var node = Child(root, "Unclassified Fragments", "cctv/unclassified", ResultNodeKind.CctvGroup,
                             Loc.T("No camera or time in the recording or its name"));
            Place(catalog.Unclassified, node);
        }
        if (catalog.Duplicates.Count > 0)
        {
            var node = Child(root, "Duplicate Copies", "cctv/duplicates", ResultNodeKind.CctvGroup,
                             Loc.T("Same camera, times and size as a recording listed above"));
            // Duplicates are keyed by file id, so only the keys are placed.
            Place(catalog.Duplicates.Keys, node);
        }

        // The root is attached only after the whole branch is built, so the device never shows a
        // half-filled branch.
        if (device is not null)
        {
            device.Children.Add(root);
            return;
        }
        trees.FolderRoots.Add(root);
    }

    private static FolderNode Child(FolderNode parent, string name, string path, ResultNodeKind kind,
                                    string subLabel = "", string toolTip = "")
    {
        var node = new FolderNode(name, path, kind)
        {
            Parent = parent,
            SubLabel = subLabel,
            ToolTipText = toolTip,
        };
        parent.Children.Add(node);
        return node;
    }

    /// <summary>The camera's display name: its channel, marked when it is the sub-stream,
    /// or "Unknown Camera" when the recordings carry no channel.</summary>
    private static string CameraName(DataRecoveryPro.Core.Organizing.Cctv.CctvCamera camera) =>
        camera.Channel is not { } channel
            ? "Unknown Camera"
            : camera.SubStream
                ? Loc.F("Channel {0} (Sub-Stream)", channel)
                : Loc.F("Channel {0}", channel);

    /// <summary>The recorder's make, and where the camera's channel number came from.</summary>
    private static string CameraSubLabel(DataRecoveryPro.Core.Organizing.Cctv.CctvCamera camera)
    {
        var maker = camera.Recorder switch
        {
            DataRecoveryPro.Core.Organizing.Cctv.CctvRecorder.Hikvision => "Hikvision",
            DataRecoveryPro.Core.Organizing.Cctv.CctvRecorder.Dahua => "Dahua",
            _ => "",
        };
        var from = camera.ChannelFrom switch
        {
            DataRecoveryPro.Core.Organizing.Cctv.CctvEvidence.RecorderStream => Loc.T("Channel from the recording"),
            DataRecoveryPro.Core.Organizing.Cctv.CctvEvidence.RecorderIndex => Loc.T("Channel from the recorder's index"),
            DataRecoveryPro.Core.Organizing.Cctv.CctvEvidence.FileName => Loc.T("Channel from file names"),
            _ => Loc.T("No camera number in the recordings"),
        };
        // When the maker is unknown, only the channel source is shown.
        return maker.Length > 0 ? maker + " · " + from : from;
    }

    /// <summary>A session's full times, how many recordings it holds, and where its times came from.</summary>
    private static string SessionToolTip(DataRecoveryPro.Core.Organizing.Cctv.CctvSession session)
    {
        var when = Loc.T(session.TimesFromNames
            ? "Times from file names, which may have been changed since the recorder wrote them."
            : "Times are the recorder's own clock, as it was set. The time zone is not recorded.");
        return $"{session.Start:yyyy-MM-dd HH:mm:ss.fff} – {session.End:yyyy-MM-dd HH:mm:ss.fff}\n"
               + (session.FileIds.Count == 1
                   ? Loc.T("1 recording")
                   : Loc.F("{0:N0} recordings, one after another", session.FileIds.Count)) + "\n\n" + when;
    }

    /// <summary>What a decoded recording says about itself: recorder, channel and times, or
    /// nothing when it carries neither a camera nor a time.</summary>
    internal static string CctvFacts(DataRecoveryPro.Core.Organizing.Cctv.CctvRecording? r)
    {
        // A recording with neither a start time nor a channel yields an empty string, even if its
        // recorder is known.
        if (r is null || (r.Start is null && r.Channel is null)) return "";
        var parts = new List<string>();
        if (r.Recorder != DataRecoveryPro.Core.Organizing.Cctv.CctvRecorder.Unknown)
            parts.Add(r.Recorder.ToString());
        if (r.Channel is { } channel)
            parts.Add(r.SubStream ? Loc.F("Channel {0} (Sub-Stream)", channel) : Loc.F("Channel {0}", channel));
        if (r.Start is { } start)
        {
            // For a start of 2024-03-01 14:25:01 and an end of 14:40:00, this gives "2024-03-01
            // 14:25:01 – 14:40:00". An end that is not after the start is left out.
            parts.Add(r.End is { } end && end > start
                ? $"{start:yyyy-MM-dd HH:mm:ss} – {end:HH:mm:ss}"
                : $"{start:yyyy-MM-dd HH:mm:ss}");
            parts.Add(r.TimeFrom == DataRecoveryPro.Core.Organizing.Cctv.CctvEvidence.FileName
                ? Loc.T("Times from file names")
                : Loc.T("Recorder clock"));
        }
        return string.Join(" · ", parts);
    }
}
