using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Recovery;

/// <summary>
/// How far a recovery has got: the files done of the total, the bytes written, and the file it
/// has just started or finished.
/// </summary>
public sealed record RecoveryProgress
{
    /// <summary>Files finished, whatever their outcome.</summary>
    public int Completed { get; init; }

    /// <summary>Files asked for.</summary>
    public int Total { get; init; }

    /// <summary>The same as <see cref="Completed"/>.</summary>
    public int FilesDone => Completed;

    /// <summary>The same as <see cref="Total"/>.</summary>
    public int FilesTotal => Total;

    /// <summary>Bytes written so far.</summary>
    public long BytesWritten { get; init; }

    /// <summary>Bytes the files asked for add up to.</summary>
    public long BytesTotal { get; init; }

    /// <summary>The write rate so far, once there is one to give.</summary>
    public double? BytesPerSecond { get; init; }

    /// <summary>The name of the file being written.</summary>
    public string CurrentFile { get; init; } = "";

    /// <summary>What is happening, in words.</summary>
    public string Message { get; init; } = "";

    /// <summary>Whether this step was refused (the destination was turned down).</summary>
    public bool Rejected { get; init; }

    /// <summary>The file that has just been started.</summary>
    public RecoverableFile? Starting { get; init; }

    /// <summary>The result of the file that has just been finished.</summary>
    public RecoveredFileResult? Finished { get; init; }
}
