using System;
using System.Collections.Generic;

namespace DataRecoveryPro.Core.Signatures;

/// <summary>
/// Everything a transfer does alongside moving the bytes — measuring, sinking them, counting what broke.
/// </summary>
public sealed class CarveHooks
{
    /// <summary>Where on the device the transfer starts, for the sector a failure is reported at.</summary>
    public long? Origin { get; init; }

    /// <summary>Read/seek errors already seen this scan, counted against the same device.</summary>
    public int InitialErrors { get; init; }

    /// <summary>Offsets already recovered elsewhere so the raw scan never re-carves them.</summary>
    public IReadOnlyCollection<long> KnownOffsets { get; init; }

    /// <summary>Called before each read with the absolute device offset.</summary>
    public Action<long> BeforeWindow { get; init; }

    /// <summary>Called after each successful read: (absoluteOffset, bytesRead).</summary>
    public Action<long, int> AfterWindow { get; init; }

    /// <summary>Called when a read fails: (absoluteOffset, errorCode).</summary>
    public Action<long, int> OnBadRegion { get; init; }

    /// <summary>
    /// Called per window to relocate signature volumes.
    /// Returns alternate headers inside the window.
    /// </summary>
    public Func<long, IReadOnlyCollection<(long Offset, long Size)>> OnVolumeSignature { get; init; }

    /// <summary>Called per MFT record: (recordOffset, recordIndex, recordSize).</summary>
    public Action<long, uint, int> OnMftRecord { get; init; }

    /// <summary>Called with each window's bytes: (absoluteOffset, buffer).</summary>
    public Action<long, byte[]> OnWindowRead { get; init; }

    /// <summary>Full-device descriptor scan.</summary>
    public bool Deep { get; init; }

    /// <summary>Inspect every window.</summary>
    public bool EveryWindow { get; init; }

    /// <summary>Window stride (bytes).</summary>
    public int Alignment { get; init; } = 1;
}
