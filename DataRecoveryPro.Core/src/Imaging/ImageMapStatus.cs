namespace DataRecoveryPro.Core.Imaging;

/// <summary>
/// What is known about one stretch of a drive being imaged. The values are the status
/// characters of a GNU ddrescue mapfile, which is how <see cref="ImageMap"/> writes them.
/// </summary>
public enum ImageMapStatus
{
    /// <summary>Not read yet.</summary>
    NotTried = '?',

    /// <summary>Passed over after a failed read, to be tried again later.</summary>
    Skipped = '*',

    /// <summary>Tried and could not be read; written to the image as zeros.</summary>
    Bad = '-',

    /// <summary>Read and in the image.</summary>
    Finished = '+',
}
