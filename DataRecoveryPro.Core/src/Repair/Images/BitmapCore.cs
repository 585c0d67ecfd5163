namespace DataRecoveryPro.Core.Repair.Images;

/// <summary>
/// The fixed numbers of the Windows bitmap format: the sizes of the two oldest header forms and
/// the compression codes a header names.
/// </summary>
internal static class BitmapCore
{
    /// <summary>The OS/2 1.x header (BITMAPCOREHEADER): 12 bytes.</summary>
    public const uint OS2Header = 12;

    /// <summary>The Windows 3 header (BITMAPINFOHEADER): 40 bytes.</summary>
    public const uint WindowsHeader = 40;

    /// <summary>Run-length coded, 8 bits a pixel.</summary>
    public const uint Rle8 = 1;

    /// <summary>Run-length coded, 4 bits a pixel.</summary>
    public const uint Rle4 = 2;

    /// <summary>Uncompressed, with colour masks.</summary>
    public const uint BitFields = 3;

    /// <summary>A JPEG picture inside the bitmap.</summary>
    public const uint Jpeg = 4;

    /// <summary>A PNG picture inside the bitmap.</summary>
    public const uint Png = 5;

    /// <summary>Uncompressed, with colour and alpha masks.</summary>
    public const uint AlphaBitFields = 6;
}
