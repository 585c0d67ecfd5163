namespace DataRecoveryPro.Core.Repair;

using System;
using System.Collections.Generic;
using System.Threading;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Scanning;

/// <summary>
/// A format repairer. Given a carved file and the device it came from, produce zero or more properly
/// reconstructed <see cref="RecoverableFile"/>s. Each repairer is responsible for its own container
/// format's structure (MP4 box tree, Matroska EBML, etc.), so they are deliberately not interchangeable.
/// </summary>
public interface IFileRepairer
{
    string Name { get; }
    IReadOnlySet<string> Extensions { get; }

    /// <summary>
    /// Lower numbers are tried first.
    /// </summary>
    int Order => 100;

    bool Applies(RecoverableFile file);

    /// <summary>
    /// An empty list means the repairer made nothing from this file.
    /// </summary>
    IReadOnlyList<RecoverableFile> Repair(ISectorReader reader, RecoverableFile file, Func<int> nextId, CancellationToken cancellation);
}
