namespace DataRecoveryPro.Core.Devices;

/// <summary>
/// A reader that knows which of its bytes are really present — an array read
/// with members missing, for instance — and so which regions only read as zeros.
/// </summary>
public interface IPartialCoverage
{
    /// <summary>How many of the <paramref name="length"/> bytes at <paramref name="offset"/> are present.</summary>
    long PresentBytes(long offset, long length);

    /// <summary>The share of the whole source that is present, from 0 to 1.</summary>
    double PresentFraction { get; }

    /// <summary>What is missing, in words, or null when nothing is.</summary>
    string? MissingText { get; }
}
