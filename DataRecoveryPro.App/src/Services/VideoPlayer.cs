/*
 * Plays a media file by running FFmpeg processes: one decodes pictures at a fitted size and one
 * decodes sound, and their output streams go to reader methods together with a shared stop token.
 * Decoded pictures wait in a small bounded channel, and the UI pulls them with TakeFirst or
 * TakeDue, handing buffers back through Return for reuse. A stopwatch is the playback clock: Play
 * and Pause start and stop it together with the sound device, and Position adds its elapsed time
 * to the seek point. Dispose cancels the readers, closes the channel and kills every started
 * process.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using DataRecoveryPro.Core.Preview;

namespace DataRecoveryPro.App.Services;

#region Direct playback

internal sealed record DecodedFrame(byte[] Pixels, long Index);

internal sealed partial class DirectPlayer : IDisposable
{
    /// <summary>
    /// The channel waits once four frames are queued, so decoding stays at most four pictures ahead
    /// of the screen.
    /// </summary>
    const int QueuedFrames = 4;

    readonly Channel<DecodedFrame> _frames = Channel.CreateBounded<DecodedFrame>(
        new BoundedChannelOptions(QueuedFrames)
        { SingleReader = true, SingleWriter = true, FullMode = BoundedChannelFullMode.Wait });
    readonly CancellationTokenSource _stop = new();
    readonly Stopwatch _clock = new();
    readonly ManualResetEventSlim _soundMayStart = new(false);
    readonly List<Process> _processes = [];
    /// <summary>
    /// Reusable pixel buffers; Return keeps at most QueuedFrames + 2, that is six arrays.
    /// </summary>
    readonly Stack<byte[]> _spare = new();
    WaveOut? _sound;
    double _volume = .8;
    bool _muted;
    /// <summary>
    /// Ended may read these flags from a thread other than the one that set them; volatile keeps
    /// each read current.
    /// </summary>
    volatile bool _pictureEnded;
    volatile bool _soundEnded;
    public string LastError { get; private set; } = "";

    public DirectPlayer(string engine, string input, string inputFormat,
        PlaybackInfo info, TimeSpan from, TimeSpan decodeFrom)
    {
        Info = info;
        From = from;
        (Width, Height) = DirectPlayback.Fit(info.Width, info.Height);
        if (info.HasVideo && Width > 0)
        {
            Run(engine, DirectPlayback.VideoArguments(input, inputFormat, decodeFrom, Width, Height), ReadPicturesAsync);
        }
        else
        {
            _pictureEnded = true;
        }
        if (info.HasAudio)
        {
            Run(engine, DirectPlayback.AudioArguments(input, inputFormat, decodeFrom), ReadSoundAsync);
        }
        else
        {
            _soundEnded = true;
        }
    }

    public PlaybackInfo Info { get; }
    public TimeSpan From { get; }
    /// <summary>Zero for audio-only playback — callers check HasPicture.</summary>
    public int Width { get; }
    public int Height { get; }
    public bool HasPicture => Info.HasVideo && Width > 0;
    public bool IsRunning => _clock.IsRunning;
    /// <summary>
    /// The clock starts at zero for the seek point, so From, not decodeFrom, is added back.
    /// </summary>
    public TimeSpan Position => From + _clock.Elapsed;

    /// <summary>FFmpeg has decoded and played every picture and sound sample.</summary>
    public bool Ended => _pictureEnded
        && !_frames.Reader.TryPeek(out _)
        && _soundEnded && (_sound?.Drained ?? true);

    public void Play()
    {
        if (_clock.IsRunning)
        {
            return;
        }
        _clock.Start();
        _sound?.Resume();
        // Set on the first Play and never reset by Pause, so later plays do not wait on it.
        _soundMayStart.Set();
    }

    public void Pause()
    {
        if (!_clock.IsRunning)
        {
            return;
        }
        _clock.Stop();
        _sound?.Pause();
    }

    public void SetVolume(double volume, bool muted)
    {
        _volume = volume;
        _muted = muted;
        _sound?.SetVolume(muted ? 0 : volume);
    }

    /// <summary>
    /// Takes the first picture of a fresh or seeked player if one is ready. Once
    /// playback has started, the UI must never wait for an idle decoder whose
    /// bounded buffer has nothing to hand over.
    /// </summary>
    public DecodedFrame? TakeFirst()
        => _frames.Reader.TryRead(out var frame) ? frame : null;

    /// <summary>Takes the last picture whose timestamp the clock has passed.</summary>
    public DecodedFrame? TakeDue()
    {
        // A frame is due at Index / FramesPerSecond seconds; at 25 fps, index 50 is due once the
        // clock passes 2.0 s.
        var now = _clock.Elapsed.TotalSeconds;
        DecodedFrame? latest = null;
        while (_frames.Reader.TryPeek(out var frame)
            && frame.Index / Info.FramesPerSecond <= now
            && _frames.Reader.TryRead(out frame))
        {
            if (latest is not null)
            {
                // A frame passed over by a newer due frame is never shown, so its buffer goes
                // straight back to the pool.
                Return(latest.Pixels);
            }
            latest = frame;
        }
        return latest;
    }

    public void Return(byte[] pixels)
    {
        lock (_spare)
        {
            // Buffers beyond the cap are not kept and are left to the garbage collector.
            if (_spare.Count < QueuedFrames + 2)
            {
                _spare.Push(pixels);
            }
        }
    }

    void Run(string engine, IReadOnlyList<string> arguments, Func<Stream, CancellationToken, Task> read)
    {
        var process = Process.Start(DirectPlayback.Start(engine, arguments, true))
            ?? throw new InvalidOperationException("FFmpeg could not be started.");
        lock (_processes)
        {
            _processes.Add(process);
        }
        _ = Task.Run(async () =>
        {
            // Draining standard error keeps the process from stalling on a full pipe, and
            // LastError holds the newest non-empty line.
            while (await process.StandardError.ReadLineAsync().ConfigureAwait(false) is { } line)
            {
                if (line.Length > 0)
                {
                    LastError = line.Trim();
                }
            }
        });
        _ = Task.Run(() => read(process.StandardOutput.BaseStream, _stop.Token));
    }

    public void Dispose()
    {
        // Cancelling and completing the channel come before killing the processes, so the reader
        // tasks stop handing over frames first.
        _stop.Cancel();
        _clock.Stop();
        _frames.Writer.TryComplete();
        lock (_processes)
        {
            foreach (var process in _processes)
            {
                DirectPlayback.Kill(process);
                process.Dispose();
            }
            _processes.Clear();
            _sound?.Dispose();
        }
    }
}

#endregion
