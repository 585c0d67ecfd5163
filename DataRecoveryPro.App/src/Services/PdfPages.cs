/*
 * Copies a PDF's bytes into an in-memory WinRT stream, loads it as a PdfDocument and wraps it so
 * single pages can be rendered into frozen WPF bitmaps. OpenAsync is the only way to build a
 * wrapper. It returns null on failure or on a document with no pages, and sets the static
 * LastWasProtected flag, which callers should read right after a null result. The wrapper keeps
 * the source stream open until Dispose.
 */
using System.IO;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Windows.Data.Pdf;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace DataRecoveryPro.App.Services;

/// <summary>
/// Renders the pages of a PDF document through Windows.Data.Pdf.
/// </summary>
public sealed class PdfPages : IDisposable
{
    private readonly PdfDocument _document;
    private readonly InMemoryRandomAccessStream _source;

    private PdfPages(PdfDocument document, InMemoryRandomAccessStream source)
    {
        _document = document;
        _source = source;
    }

    /// <summary>
    /// LastWasProtected distinguishes a password-protected PDF from a malformed one: WinRT reports
    /// a wrong or missing password by HRESULT only.
    /// </summary>
    public static bool LastWasProtected { get; private set; }

    public static async Task<PdfPages?> OpenAsync(byte[] bytes, string? password = null)
    {
        // Reset first so a later failure or success never reports a stale true from an earlier
        // call; the flag is shared by every caller.
        LastWasProtected = false;
        var source = new InMemoryRandomAccessStream();
        try
        {
            var writer = new DataWriter(source);
            try
            {
                writer.WriteBytes(bytes);
                await writer.StoreAsync();
                // Detaching before Dispose keeps the writer from closing source along with itself.
                writer.DetachStream();
            }
            finally { writer.Dispose(); }
            // StoreAsync leaves the position at the end, so loading without rewinding would read
            // nothing.
            source.Seek(0);
            PdfDocument document = password is null
                ? await PdfDocument.LoadFromStreamAsync(source)
                : await PdfDocument.LoadFromStreamAsync(source, password);
            // An empty document is released and reported as null, with LastWasProtected left
            // false.
            if (document.PageCount == 0)
            {
                source.Dispose();
                return null;
            }
            return new PdfPages(document, source);
        }
        catch (Exception e)
        {
            // Only this one HRESULT marks the file as protected; any other exception counts as
            // malformed.
            LastWasProtected = e.HResult == unchecked((int)0x8007052B);
            source.Dispose();
            return null;
        }
    }

    public int PageCount => (int)_document.PageCount;

    /// <summary>Decodes one page at the given width.</summary>
    public async Task<BitmapSource?> RenderAsync(int index, double width)
    {
        if (index < 0 || index >= PageCount) return null;
        try
        {
            using PdfPage page = _document.GetPage((uint)index);
            var buffer = new InMemoryRandomAccessStream();
            try
            {
                // Width is clamped, then truncated by the cast: 20 becomes 64, 5000 becomes 3200,
                // 800.7 becomes 800.
                await page.RenderToStreamAsync(buffer, new PdfPageRenderOptions
                {
                    DestinationWidth = (uint)Math.Clamp(width, 64, 3200),
                    BackgroundColor = Windows.UI.Color.FromArgb(255, 255, 255, 255),
                });
                byte[] data = new byte[buffer.Size];
                var reader = new DataReader(buffer.GetInputStreamAt(0));
                try
                {
                    await reader.LoadAsync((uint)buffer.Size);
                    reader.ReadBytes(data);
                }
                finally { reader.Dispose(); }
                var decoded = new BitmapImage();
                decoded.BeginInit();
                // OnLoad reads all data during EndInit, and Freeze lets the bitmap cross threads
                // after this async method resumes.
                decoded.CacheOption = BitmapCacheOption.OnLoad;
                decoded.StreamSource = new MemoryStream(data, false);
                decoded.EndInit();
                decoded.Freeze();
                return decoded;
            }
            finally { buffer.Dispose(); }
        }
        catch (Exception) { return null; }
    }

    public void Dispose() => _source.Dispose();
}
