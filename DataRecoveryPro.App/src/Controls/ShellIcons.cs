using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DataRecoveryPro.App.Controls;

/// <summary>
/// The icons Windows draws for things - drives, folders, file types - fetched through
/// the shell and cached, so a drive shown in a combo box looks like the one shown in
/// Explorer rather than a drawing of one.
///
/// The index comes from SHGetFileInfo or SHGetStockIconInfo; the pictures from the
/// system image lists (extra-large 48px, jumbo 256px), decoded to WPF sources. A missing
/// or odd answer simply means the caller keeps its own icon.
/// </summary>
public static class ShellIcons
{
    /// <summary>
    /// Keys are compared case-insensitively, so "E:" and "e:", or ".JPG" and ".jpg", share one
    /// entry. Misses are stored as null and never retried. The dictionary has no lock, so lookups
    /// are meant to stay on one thread.
    /// </summary>
    private static readonly Dictionary<string, ImageSource?> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The icon for a drive, e.g. "E:" - whatever kind Explorer gives it.</summary>
    public static ImageSource? ForDriveLetter(string letter)
    {
        if (string.IsNullOrWhiteSpace(letter)) return null;
        // Normalises "E", "E:" and "E:\" to "E:\"; SHGetFileInfo wants a root path here, not a
        // bare letter.
        var root = letter.TrimEnd('\\', ':') + ":\\";
        return Cached("drive|" + root, () =>
        {
            var info = new SHFILEINFO();
            return SHGetFileInfo(root, 0, ref info, (uint)Marshal.SizeOf(info),
                SHGFI_SYSICONINDEX) != IntPtr.Zero ? FromSystemIndex(info.iIcon) : null;
        });
    }

    /// <summary>The icon Explorer shows for a file of this type, e.g. ".jpg".</summary>
    public static ImageSource? ForExtension(string? extension)
    {
        // Null, blank and "." all become the empty extension and share the plain "file" icon under
        // the key "ext|".
        var ext = (extension ?? "").Trim().TrimStart('.');
        var name = ext.Length == 0 ? "file" : "file." + ext;
        return Cached("ext|" + ext, () => ByAttributes(name, FILE_ATTRIBUTE_NORMAL));
    }

    public static ImageSource? Folder =>
        Cached("folder", () => ByAttributes("folder", FILE_ATTRIBUTE_DIRECTORY));

    /// <summary>
    /// With SHGFI_USEFILEATTRIBUTES the shell does not touch the disk, so the name need not exist;
    /// only its extension and the attributes pick the icon.
    /// </summary>
    private static ImageSource? ByAttributes(string name, uint attributes)
    {
        var info = new SHFILEINFO();
        return SHGetFileInfo(name, attributes, ref info, (uint)Marshal.SizeOf(info),
            SHGFI_SYSICONINDEX | SHGFI_USEFILEATTRIBUTES) != IntPtr.Zero
            ? FromSystemIndex(info.iIcon) : null;
    }

    /// <summary>
    /// The shell's stock "removable" and "fixed disk" icons - what Explorer draws for
    /// a USB stick and for an internal drive. Null for the kinds with no stock icon
    /// (CD-ROM and network), where the app keeps its own; every other kind gets the
    /// fixed-disk icon.
    /// </summary>
    public static ImageSource? ForKind(DriveIconKind kind) => kind switch
    {
        DriveIconKind.Removable or DriveIconKind.Usb => Stock(SIID_DRIVEREMOVE),
        DriveIconKind.CdRom or DriveIconKind.Network => null,
        _ => Stock(SIID_DRIVEFIXED),
    };

    private static ImageSource? Stock(uint id) =>
        Cached("stock|" + id, () =>
        {
            // cbSize must be set before the call or SHGetStockIconInfo rejects the struct.
            var info = new SHSTOCKICONINFO { cbSize = (uint)Marshal.SizeOf<SHSTOCKICONINFO>() };
            // SHGetStockIconInfo returns an HRESULT, so zero (S_OK) is success, unlike
            // SHGetFileInfo, where a non-zero return is success.
            return SHGetStockIconInfo(id, SHGSI_SYSICONINDEX, ref info) == 0
                ? FromSystemIndex(info.iSysIconIndex) : null;
        });

    private static ImageSource? Cached(string key, Func<ImageSource?> load)
    {
        // A cached null also counts as a hit, so a failed lookup is never repeated.
        if (Cache.TryGetValue(key, out var hit)) return hit;
        ImageSource? value = null;
        // Only the listed interop and argument exceptions are swallowed; any other exception
        // escapes, and nothing is cached for that key.
        try { value = load(); }
        catch (Exception ex) when (ex is COMException or ExternalException or ArgumentException
                                       or InvalidOperationException)
        { /* icon lookups are best effort; cache the miss below */ }
        Cache[key] = value;
        return value;
    }

    /// <summary>
    /// Loads icon <paramref name="index"/> from the large system image list, decodes
    /// the HICON to a WPF source, and releases the native icon.
    ///
    /// Windows often keeps picking the jumbo (256px) icon of an extension even after
    /// it was mapped to something else entirely - the baked-in DOC standing in for
    /// the video of an mbx.tmp - because its caches key on the extension. So jumbo
    /// icons are asked first, and any that come back filled only in one
    /// 48px-looking corner of the 256px canvas fall back to extra-large: the real
    /// artwork, in Explorer's own size.
    /// </summary>
    private static ImageSource? FromSystemIndex(int index)
    {
        // The jumbo list is tried first and extra-large second; if neither yields an icon the
        // caller gets null.
        foreach (var list in new[] { SHIL_JUMBO, SHIL_EXTRALARGE })
        {
            // SHGetImageList needs the IID of the interface it should hand back.
            var iid = typeof(IImageList).GUID;
            if (SHGetImageList(list, ref iid, out var imageList) != 0 || imageList == null)
                continue;
            try
            {
                // ILD_IMAGE without ILD_MASK asks for the image with its alpha rather than a
                // masked draw.
                if (imageList.GetIcon(index, ILD_TRANSPARENT | ILD_IMAGE, out var hIcon) != 0
                    || hIcon == IntPtr.Zero)
                    continue;
                try
                {
                    // CreateBitmapSourceFromHIcon copies the pixels, so the HICON can be destroyed
                    // in the finally below.
                    var source = Imaging.CreateBitmapSourceFromHIcon(
                        hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                    // Here `continue` still runs both finally blocks, destroying the icon and
                    // releasing the list before extra-large is tried.
                    if (list == SHIL_JUMBO && LooksLikeSmallIconInJumboCanvas(source))
                        continue;
                    // Freezing lets the cached source be shared, and read from other threads.
                    source.Freeze();
                    return source;
                }
                finally { DestroyIcon(hIcon); }
            }
            finally { Marshal.ReleaseComObject(imageList); }
        }
        return null;
    }

    /// <summary>
    /// True when a "jumbo" icon is really a 48px artwork pasted into the top-left of
    /// a 256px canvas (DOC file in the mbx.tmp type menu) - no alpha below the
    /// 64-pixel mark, where any real 256px artwork has some.
    /// </summary>
    private static bool LooksLikeSmallIconInJumboCanvas(BitmapSource source)
    {
        // Real extra-large-sized results (48px) are never tested; only wide canvases can hide a
        // small icon.
        if (source.PixelWidth < 128) return false;
        var converted = new FormatConvertedBitmap(
            source, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        var (w, h) = (converted.PixelWidth, converted.PixelHeight);
        var pixels = new byte[w * h * 4];
        converted.CopyPixels(pixels, w * 4, 0);
        // Samples every fourth pixel in each direction: on 256x256 that is 64x64 = 4,096 reads
        // instead of 65,536.
        for (var y = 0; y < h; y += 4)
            for (var x = 0; x < w; x += 4)
                if ((x >= 64 || y >= 64) && pixels[(y * w + x) * 4 + 3] > 16)
                    return false;
        return true;
    }

    // Just enough of IImageList to fetch an icon - its methods up to GetIcon, in vtable order.
    [ComImport]
    [Guid("46EB5926-582E-4017-9FDF-E8998DAA0950")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IImageList
    {
        /// <summary>
        /// The slot order must match the native vtable exactly; calls are dispatched by position,
        /// so reordering or removing any of these calls the wrong method.
        /// </summary>
        [PreserveSig] int Add(IntPtr hbmImage, IntPtr hbmMask, ref int pi);
        [PreserveSig] int ReplaceIcon(int i, IntPtr hicon, ref int pi);
        [PreserveSig] int SetOverlayImage(int iImage, int iOverlay);
        [PreserveSig] int Replace(int i, IntPtr hbmImage, IntPtr hbmMask);
        [PreserveSig] int AddMasked(IntPtr hbmImage, int crMask, ref int pi);
        [PreserveSig] int Draw(IntPtr pimldp);
        [PreserveSig] int Remove(int i);
        [PreserveSig] int GetIcon(int i, int flags, out IntPtr picon);
    }

    #region P/Invoke

    private const uint SHGFI_SYSICONINDEX = 0x0000_4000;
    private const uint SHGFI_USEFILEATTRIBUTES = 0x0000_0010;
    private const uint FILE_ATTRIBUTE_NORMAL = 0x0000_0080;
    private const uint FILE_ATTRIBUTE_DIRECTORY = 0x0000_0010;
    private const uint SHGSI_SYSICONINDEX = 0x0000_4000;
    private const uint SIID_DRIVEREMOVE = 7;   // "Removable Drive"
    private const uint SIID_DRIVEFIXED = 8;    // "Hard Disk Drive"
    /// <summary>
    /// These are index values passed to SHGetImageList, not pixel sizes.
    /// </summary>
    private const int SHIL_EXTRALARGE = 2;     // 48px
    private const int SHIL_JUMBO = 4;          // 256px
    private const int ILD_TRANSPARENT = 0x1;
    private const int ILD_IMAGE = 0x20;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SHGetFileInfo(
        string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

    [DllImport("shell32.dll")]
    private static extern int SHGetStockIconInfo(
        uint siid, uint uFlags, ref SHSTOCKICONINFO psii);

    [DllImport("shell32.dll")]
    private static extern int SHGetImageList(int iImageList, ref Guid riid, out IImageList ppv);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr hIcon);

    #pragma warning disable CS0649
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEINFO
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        /// <summary>
        /// The fixed buffer sizes are part of the native layout; Marshal.SizeOf, passed as
        /// cbFileInfo, depends on them.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHSTOCKICONINFO
    {
        public uint cbSize;
        public IntPtr hIcon;
        public int iSysIconIndex;
        public int iIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szPath;
    }
    #pragma warning restore CS0649

    #endregion
}
