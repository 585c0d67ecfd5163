/*
 * Builds two summaries from flat scan results: a folder tree and per-category extension groups.
 * BuildFolders first merges entries that share a path, ignoring case. It then walks each
 * backslash-separated path and makes one node per segment, sharing nodes across paths. Finally it
 * sorts each level and rolls totals up from the leaves. GroupByType counts by category and
 * normalised extension and orders the output without regard to input order.
 */
using System.Runtime.InteropServices;

namespace DataRecoveryPro.Core.Scanning;

public static class ResultTree
{
    /// <summary>
    /// The counts for a path land on the node for its last segment, so a null or empty path counts
    /// toward the root itself. Example: 'C\Docs' given twice, with 10 and 5 bytes, makes nodes 'C'
    /// and 'C\Docs', and Docs holds OwnFiles 2 and Bytes 15.
    /// </summary>
    public static ResultTreeNode BuildFolders(IEnumerable<(string Path, long Length)> files)
    {
        ArgumentNullException.ThrowIfNull(files);
        var batched = new Dictionary<string, (int Files, long Bytes)>(StringComparer.OrdinalIgnoreCase);
        foreach (var (filePath, length) in files)
        {
            // The ref points straight into the dictionary slot, so the tuple is updated in place
            // with one lookup; a new path starts from (0, 0).
            ref var slot = ref CollectionsMarshal.GetValueRefOrAddDefault(batched, filePath ?? "", out _);
            slot.Files++;
            slot.Bytes += length;
        }

        var root = new ResultTreeNode("", "");
        var byPath = new Dictionary<string, ResultTreeNode>(StringComparer.OrdinalIgnoreCase);

        foreach (var (whole, (count, bytes)) in batched)
        {
            var parent = root;
            int from = 0;
            while (from < whole.Length)
            {
                int s = whole.IndexOf('\\', from);
                if (s < 0)
                {
                    s = whole.Length;
                }

                // Skipping empty segments means doubled, leading or trailing backslashes add no
                // empty-named nodes, and the rebuilt key always uses single separators.
                if (s > from)
                {
                    var name = whole[from..s];
                    var path = parent == root ? name : parent.Path + "\\" + name;
                    // byPath is keyed on the full rebuilt path, ignoring case, so the first casing
                    // met names a folder that later paths share.
                    if (!byPath.TryGetValue(path, out var folder))
                    {
                        folder = new ResultTreeNode(name, path);
                        byPath[path] = folder;
                        parent.Children.Add(folder);
                    }

                    parent = folder;
                }

                from = s + 1;
            }

            parent.OwnFiles += count;
            // Files holds only this node's own count here; Total later adds every descendant's
            // totals on top.
            parent.Files += count;
            parent.Bytes += bytes;
        }

        // Lost entries last, otherwise in name order.
        void Total(ResultTreeNode node)
        {
            // Sorting happens before recursing, so every level ends up ordered. The rollup is
            // post-order: each child is fully totalled before its sums are added to the parent.
            if (node.Children.Count > 1)
            {
                node.Children.Sort((a, b) => a.IsLost == b.IsLost
                    ? StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name)
                    : a.IsLost.CompareTo(b.IsLost));
            }

            foreach (var child in node.Children)
            {
                Total(child);
                node.Files += child.Files;
                node.Bytes += child.Bytes;
            }
        }

        Total(root);
        return root;
    }

    // Extensions are grouped dotless and lower-cased, so case never changes identity.
    public static IReadOnlyList<TypeGroup> GroupByType(IEnumerable<(FileCategory Category, string Extension, long Length)> files)
    {
        ArgumentNullException.ThrowIfNull(files);
        var batched = new Dictionary<FileCategory, Dictionary<string, (int Files, long Bytes)>>();
        foreach (var (category, extension, length) in files)
        {
            if (!batched.TryGetValue(category, out var byExtension))
            {
                batched[category] = byExtension = new Dictionary<string, (int Files, long Bytes)>(StringComparer.OrdinalIgnoreCase);
            }

            // Example: '.JPG' and 'jpg' both become the key 'jpg'.
            var key = extension.TrimStart('.').ToLowerInvariant();
            var slot = byExtension.GetValueOrDefault(key);
            // GetValueOrDefault yields (0, 0) for an unseen key, so the first hit stores (1,
            // length).
            byExtension[key] = (slot.Files + 1, slot.Bytes + length);
        }

        // Categories come out ordered by the enum's underlying value.
        return batched.OrderBy(t => t.Key)
            .Select(t =>
            {
                // Most files first; equal counts fall back to extension, so display never follows
                // whatever order the walk met them in.
                var kinds = t.Value.Select(e => new ExtensionGroup(e.Key, e.Value.Files, e.Value.Bytes))
                    .OrderByDescending(e => e.Files)
                    .ThenBy(e => e.Extension, StringComparer.Ordinal)
                    .ToList();
                // Category totals are summed from its extension groups, so they always match the
                // listed kinds.
                return new TypeGroup(t.Key, kinds.Sum(e => e.Files), kinds.Sum(e => e.Bytes), kinds);
            })
            .ToList();
    }
}
