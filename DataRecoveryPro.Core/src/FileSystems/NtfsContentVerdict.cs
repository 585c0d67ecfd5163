namespace DataRecoveryPro.Core.FileSystems;

/// <summary>What the run list and the volume bitmap say about whether a file's content can
/// still be read back.</summary>
internal enum NtfsContentVerdict
{
    /// <summary>The record gives no content to read.</summary>
    NoContent,
    /// <summary>The file is still allocated, so its content is where the record says.</summary>
    Live,
    /// <summary>No cluster the file held has been given to another file.</summary>
    Intact,
    /// <summary>Some of its clusters now belong to other files.</summary>
    PartlyReused,
    /// <summary>Every cluster it held now belongs to other files.</summary>
    AllReused,
    /// <summary>The run list covers less than the file's size.</summary>
    Truncated,
    /// <summary>The volume bitmap could not be read, so reuse is unknown.</summary>
    BitmapUnknown,
    /// <summary>The content is EFS ciphertext.</summary>
    Encrypted,
    /// <summary>The file is compressed with a compression unit NTFS never writes.</summary>
    BadCompressionUnit,
}
