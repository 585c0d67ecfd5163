using System.IO;
using System.Threading;
using System.Threading.Tasks;
using DataRecoveryPro.Core.Preview;

namespace DataRecoveryPro.App.Services;

internal sealed partial class DirectPlayer
{
    /// <summary>A tenth of a second of sound per block handed to the output.</summary>
    const int SoundBlockBytes = DirectPlayback.AudioBytesPerSecond / 10;

    /// <summary>
    /// Reads the decoder's pictures: fixed-size BGRA frames of <see cref="Width"/> ×
    /// <see cref="Height"/>, numbered in order, into the bounded queue (which makes the decoder wait
    /// once it is a few pictures ahead). The end of the pipe, or a cut-off last frame, ends the
    /// picture side.
    /// </summary>
    async Task ReadPicturesAsync(Stream pipe, CancellationToken cancellation)
    {
        var frameBytes = Width * Height * 4;
        long index = 0;
        try
        {
            while (!cancellation.IsCancellationRequested)
            {
                byte[] pixels;
                lock (_spare) pixels = _spare.Count > 0 ? _spare.Pop() : new byte[frameBytes];
                if (!await ReadFullAsync(pipe, pixels, frameBytes, cancellation).ConfigureAwait(false))
                {
                    Return(pixels);
                    break;
                }
                await _frames.Writer.WriteAsync(new DecodedFrame(pixels, index++), cancellation).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException or ObjectDisposedException
                                       or System.Threading.Channels.ChannelClosedException)
        {
            // Stopped, or the decoder went away: the pictures end here.
        }
        finally
        {
            _pictureEnded = true;
        }
    }

    /// <summary>
    /// Plays the decoder's sound (16-bit stereo PCM) once the first Play has been pressed, block
    /// by block; the output paces the reads. Where there is no sound device the picture still
    /// plays on its own.
    /// </summary>
    async Task ReadSoundAsync(Stream pipe, CancellationToken cancellation)
    {
        var block = new byte[SoundBlockBytes];
        try
        {
            _soundMayStart.Wait(cancellation);
            lock (_processes)
            {
                if (cancellation.IsCancellationRequested) return;
                _sound = new WaveOut(DirectPlayback.AudioRate, DirectPlayback.AudioChannels, SoundBlockBytes);
            }
            _sound.SetVolume(_muted ? 0 : _volume);
            if (!_clock.IsRunning) _sound.Pause();

            while (!cancellation.IsCancellationRequested)
            {
                var read = await ReadUpToAsync(pipe, block, cancellation).ConfigureAwait(false);
                if (read == 0) break;
                // Whole samples only: a block cut mid-sample would swap the channels after it.
                read -= read % (DirectPlayback.AudioChannels * 2);
                if (read > 0) _sound.Write(block, read, cancellation);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException or ObjectDisposedException
                                       or InvalidOperationException)
        {
            if (ex is InvalidOperationException) LastError = ex.Message;
        }
        finally
        {
            _soundEnded = true;
        }
    }

    /// <summary>Fills <paramref name="buffer"/> with exactly <paramref name="count"/> bytes, or
    /// returns false when the pipe ends first.</summary>
    static async Task<bool> ReadFullAsync(Stream pipe, byte[] buffer, int count, CancellationToken cancellation)
    {
        var filled = 0;
        while (filled < count)
        {
            var read = await pipe.ReadAsync(buffer.AsMemory(filled, count - filled), cancellation).ConfigureAwait(false);
            if (read == 0) return false;
            filled += read;
        }
        return true;
    }

    /// <summary>Reads until the buffer is full or the pipe ends; 0 means it has ended.</summary>
    static async Task<int> ReadUpToAsync(Stream pipe, byte[] buffer, CancellationToken cancellation)
    {
        var filled = 0;
        while (filled < buffer.Length)
        {
            var read = await pipe.ReadAsync(buffer.AsMemory(filled), cancellation).ConfigureAwait(false);
            if (read == 0) break;
            filled += read;
        }
        return filled;
    }
}
