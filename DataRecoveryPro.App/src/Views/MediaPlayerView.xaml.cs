using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DataRecoveryPro.App.Services;
using DataRecoveryPro.App.Localization;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Preview;
using MahApps.Metro.IconPacks;

namespace DataRecoveryPro.App.Views;

/// <summary>
/// The file's media player.
///
/// Two players: the Windows one first, and for what Windows cannot open, FFmpeg
/// decoding into a bitmap through <see cref="DirectPlayer"/>.
/// </summary>
public partial class MediaPlayerView : UserControl
{
    /// <summary>
    /// A new source tears down whatever was playing and opens the new file from the start.
    /// </summary>
    public static readonly DependencyProperty SourceProperty = DependencyProperty.Register(
        nameof(Source), typeof(Uri), typeof(MediaPlayerView),
        new PropertyMetadata(null, static (d, _) => ((MediaPlayerView)d).Reload()));

    /// <summary>
    /// Turning this off or on reloads as well; an inactive view opens nothing and shows no Opening
    /// or Play overlay.
    /// </summary>
    public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register(
        nameof(IsActive), typeof(bool), typeof(MediaPlayerView),
        new PropertyMetadata(false, static (d, _) => ((MediaPlayerView)d).Reload()));

    public static readonly DependencyProperty IsAudioProperty = DependencyProperty.Register(
        nameof(IsAudio), typeof(bool), typeof(MediaPlayerView),
        new PropertyMetadata(false, static (d, _) => ((MediaPlayerView)d).ShowArt()));

    public static readonly DependencyProperty CoverProperty = DependencyProperty.Register(
        nameof(Cover), typeof(ImageSource), typeof(MediaPlayerView),
        new PropertyMetadata(null, static (d, _) => ((MediaPlayerView)d).ShowArt()));

    /// <summary>
    /// True when the file is to be played by the <see cref="DirectPlayer"/>
    /// from the start, without trying the Windows player.
    /// </summary>
    public static readonly DependencyProperty PlayDirectProperty = DependencyProperty.Register(
        nameof(PlayDirect), typeof(bool), typeof(MediaPlayerView),
        new PropertyMetadata(false));

    /// <summary>
    /// The demuxer to hand FFmpeg (<c>matroska</c>, <c>avi</c>, …) when the
    /// file's own type is known; empty lets FFmpeg probe for it.
    /// </summary>
    public static readonly DependencyProperty InputFormatProperty = DependencyProperty.Register(
        nameof(InputFormat), typeof(string), typeof(MediaPlayerView),
        new PropertyMetadata(null));

    /// <summary>The length the scan measured; preferred over FFmpeg's when known.</summary>
    public static readonly DependencyProperty LengthHintProperty = DependencyProperty.Register(
        nameof(LengthHint), typeof(TimeSpan), typeof(MediaPlayerView),
        new PropertyMetadata(TimeSpan.Zero, static (d, _) => ((MediaPlayerView)d).ShowLength()));

    /// <summary>
    /// The file's size. Lets the direct player seek by byte offset in formats
    /// that cannot be seeked by time.
    /// </summary>
    public static readonly DependencyProperty ByteLengthProperty = DependencyProperty.Register(
        nameof(ByteLength), typeof(long), typeof(MediaPlayerView),
        new PropertyMetadata(0L));

    /// <summary>
    /// Why the file cannot be played, shown in place of the default wording
    /// when set. Empty leaves the default wording.
    /// </summary>
    public static readonly DependencyProperty FailureTextProperty = DependencyProperty.Register(
        nameof(FailureText), typeof(string), typeof(MediaPlayerView),
        new PropertyMetadata("", static (d, _) => ((MediaPlayerView)d).ShowFailureText()));

    /// <summary>
    /// Moves the position readout and seek bar while playing; it runs only between SetPlaying(true)
    /// and SetPlaying(false).
    /// </summary>
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// If the view still shows Opening after this long, the file is treated as unplayable. The same
    /// timer guards both the Windows player and the direct player.
    /// </summary>
    private readonly DispatcherTimer _openTimeout = new() { Interval = TimeSpan.FromSeconds(20) };
    private string? _defaultFailure;
    private string? _defaultFailureTitle;
    private bool _playing;
    private bool _dragging;
    private bool _updatingSeek;
    private bool _muted;

    // Playback through FFmpeg (DirectPlayer) and the bitmap its frames are written to.
    private DirectPlayer? _direct;
    private PlaybackInfo? _info;
    private Uri? _infoFor;
    private bool _directTried;
    private bool _firstShown;
    private bool _directEnded;
    private WriteableBitmap? _surface;
    private CancellationTokenSource? _opening;

    public MediaPlayerView()
    {
        InitializeComponent();
        _tick.Tick += (_, _) => UpdatePosition();
        _openTimeout.Tick += (_, _) =>
        {
            _openTimeout.Stop();
            if (Opening.Visibility == Visibility.Visible)
                CannotPlay();
        };
        // The XAML wording is kept here because DirectFailed overwrites both texts, and Reload has
        // to put them back for the next file.
        _defaultFailure = FailedDetail.Text;
        _defaultFailureTitle = FailedTitle.Text;

        Player.Volume = Volume.Value;
        // Hiding the view pauses playback, so a preview never keeps playing out of sight.
        IsVisibleChanged += (_, _) =>
        {
            if (!IsVisible) Pause();
        };
        // Leaving the tree releases both players and the FFmpeg process behind the direct one.
        Unloaded += (_, _) => Stop(release: true);
    }

    public Uri? Source
    {
        get => (Uri?)GetValue(SourceProperty);
        set => SetValue(SourceProperty, value);
    }

    public bool PlayDirect
    {
        get => (bool)GetValue(PlayDirectProperty);
        set => SetValue(PlayDirectProperty, value);
    }

    public string? InputFormat
    {
        get => (string?)GetValue(InputFormatProperty);
        set => SetValue(InputFormatProperty, value);
    }

    public TimeSpan LengthHint
    {
        get => (TimeSpan)GetValue(LengthHintProperty);
        set => SetValue(LengthHintProperty, value);
    }

    public long ByteLength
    {
        get => (long)GetValue(ByteLengthProperty);
        set => SetValue(ByteLengthProperty, value);
    }

    public string? FailureText
    {
        get => (string?)GetValue(FailureTextProperty);
        set => SetValue(FailureTextProperty, value);
    }

    public bool IsActive
    {
        get => (bool)GetValue(IsActiveProperty);
        set => SetValue(IsActiveProperty, value);
    }

    public bool IsAudio
    {
        get => (bool)GetValue(IsAudioProperty);
        set => SetValue(IsAudioProperty, value);
    }

    public ImageSource? Cover
    {
        get => (ImageSource?)GetValue(CoverProperty);
        set => SetValue(CoverProperty, value);
    }

    private void Reload()
    {
        // Everything is released before any state is reset, so a render pass or timer tick from
        // the previous file cannot act on the new one.
        Stop(release: true);
        // Cleared so that a failure of the new file falls back to FFmpeg once more, instead of
        // going straight to the failure notice.
        _directTried = false;

        Failed.Visibility = Visibility.Collapsed;
        FailedTitle.Text = _defaultFailureTitle ?? "";
        ShowFailureText();
        Duration.Text = "0:00";
        Position.Text = "0:00";
        // The flag keeps Seek_ValueChanged from treating this reset as a user seek.
        _updatingSeek = true;
        Seek.Value = 0;
        _updatingSeek = false;
        Seek.IsEnabled = true;

        ShowArt();

        if (!IsActive || Source is null)
        {
            BigPlay.Visibility = Visibility.Collapsed;
            Opening.Visibility = Visibility.Collapsed;
            return;
        }

        Opening.Visibility = Visibility.Visible;
        BigPlay.Visibility = Visibility.Collapsed;

        // PlayDirect is ignored when no FFmpeg engine is found, and the Windows player is tried
        // instead.
        if (PlayDirect && PreviewConverter.FindEngine() is not null)
        {
            _ = StartDirectAsync(TimeSpan.Zero, autoplay: false);
            return;
        }

        _openTimeout.Start();
        Player.Source = Source;
        // Windows shows a video's first frame only once it has played a
        // little, so it is run briefly and held.
        Player.Play();
        Player.Pause();
    }

    /// <summary>
    /// An audio file has no picture of its own, so the panel shows its cover,
    /// or an icon when there is none.
    /// </summary>
    private void ShowArt()
    {
        AudioArt.Visibility = IsAudio ? Visibility.Visible : Visibility.Collapsed;
        CoverImage.Source = Cover;
        AudioGlyph.Visibility = Cover is null ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Shows the given reason for the failure, or the default wording when
    /// there is none.
    /// </summary>
    private void ShowFailureText() => FailedDetail.Text = string.IsNullOrEmpty(FailureText)
        ? _defaultFailure ?? ""
        : FailureText;

    /// <summary>The file could not be played: FFmpeg is tried next, or the failure is shown.</summary>
    private void CannotPlay()
    {
        _openTimeout.Stop();
        BigPlay.Visibility = Visibility.Collapsed;
        SetPlaying(false);

        // FFmpeg has already been tried for this file, so a second failure ends in the notice
        // rather than starting it again.
        if (_directTried)
        {
            DirectFailed();
            return;
        }

        // Windows could not open it; FFmpeg may still play it.
        if (IsActive && Source is not null && PreviewConverter.FindEngine() is not null)
        {
            // The Windows player is closed first, so it cannot raise further events while FFmpeg
            // opens the file.
            StopWindowsPlayer(release: true);
            Opening.Visibility = Visibility.Visible;
            _ = StartDirectAsync(TimeSpan.Zero, autoplay: false);
            return;
        }

        ShowFailed();
    }

    private void ShowFailed()
    {
        Opening.Visibility = Visibility.Collapsed;
        Failed.Visibility = Visibility.Visible;
        AudioArt.Visibility = Visibility.Collapsed;
        BigPlay.Visibility = Visibility.Collapsed;
        Frame.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Plays the file through FFmpeg from <paramref name="from"/>: at once if
    /// <paramref name="autoplay"/>, otherwise showing the first picture and
    /// waiting for Play.
    /// </summary>
    private async Task StartDirectAsync(TimeSpan from, bool autoplay)
    {
        // Set before any await, so a failure reported while opening is routed to DirectFailed.
        _directTried = true;
        StopDirect();

        if (Source is not { } source || PreviewConverter.FindEngine() is not { } engine)
        {
            ShowFailed();
            return;
        }

        // A newer start supersedes one still probing. The older one notices the cancellation after
        // its await and drops its result.
        _opening?.Cancel();
        var opening = _opening = new CancellationTokenSource();
        try
        {
            // The demuxer's timing does not change with the seek point, so
            // only the first start pays for it.
            if (_info is null || _infoFor != source)
            {
                _info = await DirectPlayback.ProbeAsync(engine, source.AbsoluteUri, InputFormat, opening.Token);
                _infoFor = source;
            }
            // The source may have changed or this start may have been superseded during the probe.
            // In either case the result is discarded silently.
            if (opening.IsCancellationRequested || Source != source) return;

            // Only the stream that matters is required: audio for an audio file, video otherwise.
            if (_info is not { } info || !(IsAudio ? info.HasAudio : info.HasVideo))
            {
                AuditLog.Debug("preview", "FFmpeg found nothing it can play in the file.");
                DirectFailed();
                return;
            }

            // A format that cannot be seeked by time is started at the matching
            // byte offset instead, and read from there with no further seek.
            var input = source.AbsoluteUri;
            var seekTime = from;
            if (from > TimeSpan.Zero && DirectPlayback.SeeksByBytes(InputFormat))
            {
                var offset = DirectPlayback.ByteOffset(from, KnownLength, ByteLength);
                input = DirectPlayback.StartingAt(input, offset, InputFormat);
                // The input already begins at the wanted point, so FFmpeg is not asked to seek
                // again. The player still receives from as its starting position.
                seekTime = TimeSpan.Zero;
            }

            _direct = new DirectPlayer(engine, input, InputFormat, info, from, seekTime);
            _direct.SetVolume(Volume.Value, _muted);
            _firstShown = false;
            _directEnded = false;
            // Play is not called yet; OnRendering starts playback once the first picture is shown.
            _playing = autoplay;
            ShowLength();

            var wantVideo = _direct.HasPicture && !IsAudio;
            if (wantVideo)
            {
                // The bitmap is reused across restarts when the size is unchanged, so a seek does
                // not replace the image source.
                if (_surface is null || _surface.PixelWidth != _direct.Width || _surface.PixelHeight != _direct.Height)
                    _surface = new WriteableBitmap(_direct.Width, _direct.Height, 96, 96, PixelFormats.Bgra32, null);
                Frame.Source = _surface;
            }
            // Removing before adding keeps a restart from attaching the handler twice.
            CompositionTarget.Rendering -= OnRendering;
            CompositionTarget.Rendering += OnRendering;
            _openTimeout.Start();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or System.ComponentModel.Win32Exception)
        {
            AuditLog.Debug("preview", $"Playing the file with FFmpeg failed: {ex.Message}");
            DirectFailed();
        }
    }

    private void DirectFailed()
    {
        StopDirect();
        FailedTitle.Text = Loc.T("This File Could Not Be Played");
        FailedDetail.Text = Loc.T(
            "Neither Windows nor FFmpeg could play this file, which usually means it is damaged past its first bytes. The file is still recovered whole; its bytes are shown.");
        ShowFailed();
    }

    /// <summary>
    /// Runs on every render pass: shows the first picture, then each frame as
    /// it falls due, and notices when playback has ended.
    /// </summary>
    private void OnRendering(object? sender, EventArgs e)
    {
        var direct = _direct;
        if (direct is null) return;

        // Until the first picture arrives the view stays in its Opening state, and the open
        // timeout still applies.
        if (!_firstShown)
        {
            // A video waits for its first picture before it counts as open.
            var wantVideo = direct.HasPicture && !IsAudio;
            if (wantVideo)
            {
                var still = direct.TakeFirst();
                if (still is null)
                {
                    // A stream that ends before producing any picture counts as unplayable.
                    if (direct.Ended)
                        DirectFailed();
                    return;
                }
                Show(still);
            }

            _firstShown = true;
            _openTimeout.Stop();
            Opening.Visibility = Visibility.Collapsed;
            Frame.Visibility = wantVideo ? Visibility.Visible : Visibility.Collapsed;
            if (_playing)
                direct.Play();
            SetPlaying(_playing);
            return;
        }

        if (direct.IsRunning && direct.TakeDue() is { } frame)
            Show(frame);

        // _directEnded makes the end handling run once; PlayPause_Click then restarts from zero.
        if (direct.IsRunning && direct.Ended && !_directEnded)
        {
            _directEnded = true;
            direct.Pause();
            SetPlaying(false);
            UpdatePosition();
        }
    }

    private void Show(DecodedFrame frame)
    {
        // A frame too short for the current size is skipped rather than written.
        if (_surface is { } surface && _direct is { } direct &&
            frame.Pixels.Length >= direct.Width * direct.Height * 4)
        {
            surface.WritePixels(new Int32Rect(0, 0, direct.Width, direct.Height), frame.Pixels, direct.Width * 4, 0);
        }
        // The buffer is handed back whether or not it was drawn.
        _direct?.Return(frame.Pixels);
    }

    private void StopDirect()
    {
        _opening?.Cancel();
        CompositionTarget.Rendering -= OnRendering;
        _direct?.Dispose();
        _direct = null;
    }

    /// <summary>
    /// The known length of the file, shown for a direct player: it has no
    /// <c>NaturalDuration</c> to report.
    /// </summary>
    private void ShowLength()
    {
        // Before the direct player starts or its probe finishes there is no length to show.
        if (_direct is null && _info is null) return;
        var length = KnownLength;
        Seek.IsEnabled = length > TimeSpan.Zero;
        _updatingSeek = true;
        // The maximum never drops below 1, so an unknown length (zero) still leaves a valid slider
        // range.
        Seek.Maximum = Math.Max(1, length.TotalSeconds);
        _updatingSeek = false;
        Duration.Text = length > TimeSpan.Zero ? Format(length) : "—";
    }

    /// <summary>
    /// The scan's hint wins. FFmpeg's duration is used otherwise, and zero means the length is
    /// unknown.
    /// </summary>
    private TimeSpan KnownLength => LengthHint > TimeSpan.Zero ? LengthHint : _info?.Duration ?? TimeSpan.Zero;

    /// <summary>A seek on the direct player means starting FFmpeg again there.</summary>
    private void SeekDirect(TimeSpan to)
    {
        if (!_directTried) return;
        var playing = _playing;
        // A negative target is clamped to zero. The restart keeps the current play or pause state.
        _ = StartDirectAsync(to < TimeSpan.Zero ? TimeSpan.Zero : to, playing);
    }

    private void Player_MediaOpened(object sender, RoutedEventArgs e)
    {
        _openTimeout.Stop();

        // A video that opens without a picture is not playable here, so
        // FFmpeg is tried instead.
        if (!IsAudio && !Player.HasVideo)
        {
            CannotPlay();
            return;
        }

        Opening.Visibility = Visibility.Collapsed;
        BigPlay.Visibility = Visibility.Visible;
        if (Player.NaturalDuration.HasTimeSpan)
        {
            var length = Player.NaturalDuration.TimeSpan;
            Seek.Maximum = Math.Max(1, length.TotalSeconds);
            Duration.Text = Format(length);
        }
    }

    private void Player_MediaEnded(object sender, RoutedEventArgs e)
    {
        Player.Stop();
        SetPlaying(false);
    }

    /// <summary>Windows cannot open this file at all.</summary>
    private void Player_MediaFailed(object sender, ExceptionRoutedEventArgs e) => CannotPlay();

    private bool IsDirect => _direct is not null;

    private void PlayPause_Click(object sender, RoutedEventArgs e)
    {
        if (IsDirect)
        {
            // After the end, Play restarts from zero rather than resuming at the end.
            if (_directEnded)
                SeekDirectFromStart();
            else if (_playing)
                Pause();
            else
            {
                // Before the first picture, only the intent is recorded; OnRendering calls Play.
                if (_firstShown) _direct!.Play();
                SetPlaying(true);
            }
            return;
        }

        if (Player.Source is null) return;

        if (_playing)
            Pause();
        else
        {
            Player.Play();
            SetPlaying(true);
        }
    }

    /// <summary>Plays the file again from the start.</summary>
    private void SeekDirectFromStart()
    {
        _playing = true;
        _ = StartDirectAsync(TimeSpan.Zero, autoplay: true);
    }

    private void Pause()
    {
        // Nothing to do when already paused, so hiding an idle view is harmless.
        if (!_playing) return;
        if (IsDirect) _direct!.Pause(); else Player.Pause();
        SetPlaying(false);
    }

    private void Stop(bool release)
    {
        _tick.Stop();
        // Only a full release stops the open timeout. A plain stop leaves a pending open still
        // guarded.
        if (release) _openTimeout.Stop();
        _playing = false;
        PlayGlyph.Kind = PackIconMaterialKind.Play;

        if (release)
        {
            StopDirect();
            _directEnded = false;
            Frame.Visibility = Visibility.Collapsed;
            Frame.Source = null;
            _surface = null;
            _info = null;
            _infoFor = null;
        }

        StopWindowsPlayer(release);
    }

    /// <summary>
    /// Stops the Windows player, and with <paramref name="release"/> closes it
    /// and clears its source. A player that cannot be stopped is left as it is.
    /// </summary>
    private void StopWindowsPlayer(bool release)
    {
        try
        {
            Player.Stop();
            if (release) Player.Close();
        }
        catch (InvalidOperationException)
        {
            // Never opened — nothing to stop.
        }
        if (release) Player.Source = null;
    }

    private void SetPlaying(bool playing)
    {
        _playing = playing;
        PlayGlyph.Kind = playing ? PackIconMaterialKind.Pause : PackIconMaterialKind.Play;
        // The large Play button is hidden while playing or after a failure. For audio it is always
        // hidden, because the cover is shown instead.
        BigPlay.Visibility = playing || Failed.Visibility == Visibility.Visible
            ? Visibility.Collapsed
            : Visibility.Visible;
        if (IsAudio) BigPlay.Visibility = Visibility.Collapsed;
        if (playing) _tick.Start(); else _tick.Stop();
    }

    /// <summary>
    /// The direct player's position takes precedence while it exists.
    /// </summary>
    private TimeSpan CurrentPosition => _direct?.Position ?? Player.Position;

    private void UpdatePosition()
    {
        // While the thumb is being dragged, timer updates would pull it back, so they are skipped.
        if (_dragging) return;
        _updatingSeek = true;
        // Clamped because the reported position can exceed a length taken from the hint.
        Seek.Value = Math.Min(Seek.Maximum, CurrentPosition.TotalSeconds);
        _updatingSeek = false;
        Position.Text = Format(CurrentPosition);
    }

    private void Seek_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
        => _dragging = true;

    private void Seek_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        _dragging = false;
        // Once FFmpeg has been tried, every seek goes through a restart there, even if Windows
        // opened the file first.
        if (_directTried)
            SeekDirect(TimeSpan.FromSeconds(Seek.Value));
        else
            Player.Position = TimeSpan.FromSeconds(Seek.Value);
    }

    private void Seek_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Programmatic updates and drag movement are ignored; a drag seeks once, in DragCompleted.
        if (_updatingSeek || _dragging) return;
        Position.Text = Format(TimeSpan.FromSeconds(e.NewValue));
        if (_directTried)
            SeekDirect(TimeSpan.FromSeconds(e.NewValue));
        else if (Player.Source is not null)
            Player.Position = TimeSpan.FromSeconds(e.NewValue);
    }

    private void Volume_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The event can fire while the XAML is loading, before Player is available.
        if (Player is null) return;
        Player.Volume = e.NewValue;
        // A volume of zero is treated as muted, so the mute icon follows the slider.
        _muted = e.NewValue <= 0;
        Player.IsMuted = _muted;
        _direct?.SetVolume(e.NewValue, _muted);
        MuteGlyph.Kind = _muted ? PackIconMaterialKind.VolumeOff : PackIconMaterialKind.VolumeHigh;
    }

    private void Mute_Click(object sender, RoutedEventArgs e)
    {
        _muted = !_muted;
        Player.IsMuted = _muted;
        _direct?.SetVolume(Volume.Value, _muted);
        MuteGlyph.Kind = _muted ? PackIconMaterialKind.VolumeOff : PackIconMaterialKind.VolumeHigh;
    }

    /// <summary>
    /// Hours appear only from one hour up, e.g. 75 s gives "1:15" and 3725 s gives "1:02:05".
    /// </summary>
    private static string Format(TimeSpan t) => t.TotalHours >= 1
        ? t.ToString(@"h\:mm\:ss")
        : t.ToString(@"m\:ss");
}
