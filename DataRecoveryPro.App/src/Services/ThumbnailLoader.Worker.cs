using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Preview;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.App.Services;

internal sealed partial class ThumbnailLoader
{
    /// <summary>
    /// The worker: takes the newest request, reads the file from the source read-only, decodes a
    /// small frozen bitmap off the UI thread and hands it to the row on the UI thread. It stops
    /// when the queue is empty. A request made for a source that has since changed is dropped.
    /// </summary>
    void Work()
    {
        ISectorReader? reader = null;
        IDisposable? owned = null;
        ScanTarget? openFor = null;
        try
        {
            while (true)
            {
                FoundFileViewModel file;
                ScanTarget target;
                int generation;
                lock (_gate)
                {
                    if (_wanted.First is not { } first || _target is null)
                    {
                        _running = false;
                        return;
                    }
                    file = first.Value;
                    _wanted.RemoveFirst();
                    target = _target;
                    generation = _generation;
                }

                // The source stays open across requests for the same target.
                if (!ReferenceEquals(openFor, target))
                {
                    owned?.Dispose();
                    owned = null;
                    reader = ScanTargets.Open(target, out owned);
                    openFor = target;
                }

                var image = reader is null ? null : Decode(reader, file.Model);
                _dispatcher.BeginInvoke(() =>
                {
                    file.ThumbnailTried = true;
                    // Work done for an earlier source is not shown against this one.
                    lock (_gate) if (generation != _generation) return;
                    if (image is null) return;
                    file.Thumbnail = image;
                    Keep(file);
                });
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or NotSupportedException)
        {
            AuditLog.Debug("preview", "Previews stopped: " + ex.Message);
            lock (_gate) { _running = false; _wanted.Clear(); }
        }
        finally
        {
            owned?.Dispose();
        }
    }

    /// <summary>Keeps the newest <see cref="Kept"/> previews; the oldest rows go back to their icon.</summary>
    void Keep(FoundFileViewModel file)
    {
        _kept.Remove(file);
        _kept.AddFirst(file);
        while (_kept.Count > Kept)
        {
            _kept.Last!.Value.Thumbnail = null;
            _kept.RemoveLast();
        }
    }

    /// <summary>
    /// A small bitmap of the picture, or null where it cannot be decoded. Camera RAW shows the JPEG
    /// it carries, read from the head of the file.
    /// </summary>
    static ImageSource? Decode(ISectorReader reader, RecoverableFile file)
    {
        try
        {
            byte[]? bytes;
            if (CameraRaw.Contains(file.Extension))
                bytes = MediaDetails.EmbeddedJpeg(FileContent.ReadHead(reader, file, RawHeadBytes));
            else
                bytes = FileContent.ReadHead(reader, file, (int)Math.Min(file.SizeInBytes, MaxBytes));
            if (bytes is not { Length: > 0 }) return null;

            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            bitmap.DecodePixelWidth = Width;
            bitmap.StreamSource = new MemoryStream(bytes, writable: false);
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or ArgumentException
                                       or InvalidOperationException or System.Runtime.InteropServices.COMException
                                       or FileFormatException or OverflowException)
        {
            // A damaged or partial picture keeps its icon.
            return null;
        }
    }
}
