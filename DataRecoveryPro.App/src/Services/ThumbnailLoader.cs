using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Licensing;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.App.Services;

/// <summary>
/// Decodes a small preview for picture files off the UI thread, newest request first, and caches the
/// result on the row. Only the most recent previews are kept; older rows go back to their icon.
/// </summary>
internal sealed partial class ThumbnailLoader
{
    const int Width = 220;
    const int Kept = 400;

    // Bounds the work: only rows on screen are requested, and the oldest requests are dropped once
    // more than this many are waiting.
    const int Queued = 120;

    // Ordinary pictures larger than this keep their icon; camera RAW is previewed at any size.
    const long MaxBytes = 32L * 1024 * 1024;

    public ThumbnailLoader(System.Windows.Threading.Dispatcher dispatcher) => _dispatcher = dispatcher;

    /// <summary>
    /// Whether a preview can be asked for at all - camera RAW at any size, other pictures up to
    /// <see cref="MaxBytes"/>.
    /// </summary>
    public static bool Supports(RecoverableFile file)
        => file.SizeInBytes > 0 && (CameraRaw.Contains(file.Extension)
                                 || (file.SizeInBytes <= MaxBytes && Decodable.Contains(file.Extension)));

    public void SetSource(ScanTarget? target)
    {
        lock (_gate)
        {
            // Setting the same target again keeps the queue and generation, so requests in flight
            // stay valid.
            if (ReferenceEquals(_target, target)) return;
            _target = target;
            // Bumping the generation marks work started for the old target as stale; the pending
            // queue is dropped with it.
            _generation++;
            _wanted.Clear();
        }
    }

    public void Clear()
    {
        lock (_gate) { _generation++; _wanted.Clear(); }
        // Rows released here fall back to their icon.
        foreach (var file in _kept) file.Thumbnail = null;
        _kept.Clear();
    }

    public void Request(FoundFileViewModel file)
    {
        // Rows that already have a preview or were already tried are not queued again.
        if (file.HasThumbnail || file.ThumbnailTried || !Supports(file.Model)) return;

        // Previews are a licensed feature; without it the rows keep their icon.
        if (!DemoMode.Allows(ProductFeature.Preview)) return;

        lock (_gate)
        {
            if (_target is null) return;

            // Moving an existing request to the front keeps it from being queued twice, and the
            // newest request is served first.
            _wanted.Remove(file);
            _wanted.AddFirst(file);
            while (_wanted.Count > Queued) _wanted.RemoveLast();

            // Only one worker runs at a time; a new request just joins the queue it is already
            // draining.
            if (_running) return;
            _running = true;
        }

        _ = Task.Run(Work);
    }

    System.Windows.Threading.Dispatcher _dispatcher;
    readonly object _gate = new();
    readonly LinkedList<FoundFileViewModel> _wanted = new(), _kept = new();
    ScanTarget? _target;
    bool _running;
    int _generation;

    const int RawHeadBytes = 8 * 1024 * 1024;
    static readonly HashSet<string> Decodable = new(StringComparer.OrdinalIgnoreCase)
    {
        "jpg", "jpeg", "jpe", "jfif", "png", "bmp", "dib", "gif", "tif", "tiff", "ico",
        "webp", "heic", "heif", "jxr", "wdp",
    };

    static readonly HashSet<string> CameraRaw = new(StringComparer.OrdinalIgnoreCase)
    {
        "cr2", "cr3", "nef", "nrw", "arw", "dng", "raf", "orf", "rw2", "pef", "srw",
    };
}
