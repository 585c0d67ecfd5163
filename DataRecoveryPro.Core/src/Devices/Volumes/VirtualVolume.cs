using System;
using System.Collections.Generic;
using System.Linq;

namespace DataRecoveryPro.Core.Devices.Volumes;

/// <summary>What the discovered container ultimately is when assembled.</summary>
public sealed record VirtualVolume
{
    /// <summary>Stable identity of the volume.</summary>
    public required string Key { get; init; }

    /// <summary>The volume technology.</summary>
    public required VolumeTechnology Technology { get; init; }

    /// <summary>The layout being recovered.</summary>
    public required VolumeLayout Layout { get; init; }

    /// <summary>Friendly name for display and the device card.</summary>
    public required string Name { get; init; }

    /// <summary>Richer title for display.</summary>
    public required string Title { get; init; }

    /// <summary>Technical one-liner for the detail pane.</summary>
    public required string Detail { get; init; }

    /// <summary>Logical size of the assembled volume, in bytes.</summary>
    public long SizeInBytes { get; init; }

    /// <summary>Real members located in the scan.</summary>
    public int MembersFound { get; init; }

    /// <summary>Members the layout needs for a complete set.</summary>
    public int MembersNeeded { get; init; }

    /// <summary>Whether the set is degraded.</summary>
    public bool IsDegraded { get; init; }

    /// <summary>Whether the volume is only partially backed.</summary>
    public bool IsPartial { get; init; }

    /// <summary>Fraction of the volume that is actually backed by present data.</summary>
    public double PresentFraction { get; init; } = 1.0;

    /// <summary>Reader across the assembled volume, if any.</summary>
    public ISectorReader? Reader { get; init; }

    /// <summary>
    /// True exactly when a reader is set; callers use this instead of a null check, so a volume
    /// without a reader is listed but cannot be opened.
    /// </summary>
    public bool CanAssemble => this.Reader is not null;

    /// <summary>Plain-language caveat for the detail pane.</summary>
    public string Note { get; init; } = string.Empty;

    /// <summary>
    /// Which signals corroborated the grouping.
    /// </summary>
    public IReadOnlyList<string> ConfidenceReasons { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Defaults to an empty list rather than null, so callers can enumerate members without a null
    /// check.
    /// </summary>
    public IReadOnlyList<VolumeMember> Members { get; init; } = Array.Empty<VolumeMember>();

    /// <summary>Key of the parent volume, if any.</summary>
    public string? ParentKey { get; init; }
}

/// <summary>
/// The outcome of grouping scan matches into virtual volumes.
/// </summary>
public sealed class VirtualVolumeSet
{
    /// <summary>
    /// Internal so only the grouping code in this assembly builds sets; the lists are stored as
    /// given, not copied.
    /// </summary>
    internal VirtualVolumeSet(IReadOnlyList<VirtualVolume> volumes, IReadOnlyList<string> notes)
    {
        this.Volumes = volumes;
        Notes = notes;
    }

    /// <summary>
    /// Order is whatever the caller supplied; Find returns the first match, so with duplicate keys
    /// later volumes are never returned.
    /// </summary>
    public IReadOnlyList<VirtualVolume> Volumes { get; }

    /// <summary>
    /// Set-wide notes from grouping, separate from each volume's own Note.
    /// </summary>
    public IReadOnlyList<string> Notes { get; }

    /// <summary>Lookup by key.</summary>
    public VirtualVolume? Find(string key) => this.Volumes.FirstOrDefault(v => v.Key == key);
}
