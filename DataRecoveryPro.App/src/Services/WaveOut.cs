/*
 * Plays signed 16-bit PCM through winmm. The constructor opens the default mapped output device
 * and sets up six unmanaged data blocks, each with a prepared header. Write copies each block into
 * the first buffer winmm has finished with, and polls every 5 ms while all six are queued. Drained
 * reports when every queued buffer is marked done, and Pause, Resume and SetVolume act on the open
 * device. One lock guards every device call and the disposed flag, so Dispose cannot free memory
 * while Write is copying into it.
 */
using System.Runtime.InteropServices;

namespace DataRecoveryPro.App.Services;

/// <summary>
/// Minimal winmm waveOut playback of signed 16-bit PCM. Buffers cycle through a fixed pool so a
/// long recording streams without copying it all up front. winmm only - no .NET audio package
/// is pulled in just to play a file already held as PCM.
/// </summary>
internal sealed class WaveOut : IDisposable
{
    private const int BufferCount = 6;
    /// <summary>
    /// Passed as the device id so winmm chooses the output device itself.
    /// </summary>
    private const uint WaveMapper = 0xFFFFFFFF;
    private const uint WhdrDone = 0x00000001;
    private const uint WhdrPrepared = 0x00000002;

    private readonly nint _device;
    private readonly nint[] _headers = new nint[BufferCount];
    private readonly nint[] _data = new nint[BufferCount];
    /// <summary>
    /// Marks buffers handed to waveOutWrite at least once. A buffer never queued is free even
    /// though its done bit is clear.
    /// </summary>
    private readonly bool[] _queued = new bool[BufferCount];
    private readonly int _bufferBytes;
    /// <summary>
    /// Computed once so Write and Flags can read and write this field in the unmanaged header
    /// without marshalling the whole struct.
    /// </summary>
    private readonly int _flagsOffset = (int)Marshal.OffsetOf<WaveHeader>("Flags");
    private readonly object _gate = new();
    private bool _disposed;

    public WaveOut(int sampleRate, int channels, int bufferBytes)
    {
        // Each frame holds two bytes per channel. For example, 44100 Hz stereo gives BlockAlign 4
        // and AvgBytesPerSec 176400.
        var format = new WaveFormat
        {
            FormatTag = 1, // PCM
            Channels = (ushort)channels,
            SamplesPerSec = (uint)sampleRate,
            BitsPerSample = 16,
            BlockAlign = (ushort)(channels * 2),
            AvgBytesPerSec = (uint)(sampleRate * channels * 2)
        };

        // With no callback and flags 0, nothing signals completion, so finished buffers are found
        // by polling the done bit.
        var result = waveOutOpen(out _device, WaveMapper, ref format, nint.Zero, nint.Zero, 0);
        if (result != 0)
        {
            throw new InvalidOperationException($"The sound output could not be opened (winmm error {result}).");
        }

        _bufferBytes = bufferBytes;
        for (var i = 0; i < BufferCount; i++)
        {
            _data[i] = Marshal.AllocHGlobal(bufferBytes);
            _headers[i] = Marshal.AllocHGlobal(Marshal.SizeOf<WaveHeader>());
            // Each header starts out pointing at its own data block with the full length. Write
            // overwrites the length for every block it queues.
            Marshal.StructureToPtr(new WaveHeader { Data = _data[i], BufferLength = (uint)bufferBytes }, _headers[i], false);
            // Each header is prepared once here and unprepared only in Dispose, so Write reuses it
            // without preparing it again.
            waveOutPrepareHeader(_device, _headers[i], (uint)Marshal.SizeOf<WaveHeader>());
        }
    }

    /// <summary>Queues the next block, waiting for a buffer to come free.</summary>
    public void Write(byte[] pcm, int count, CancellationToken cancellation)
    {
        // Bytes past one buffer's size are dropped, so callers should pass blocks no larger than
        // bufferBytes.
        count = Math.Min(count, _bufferBytes);
        while (!cancellation.IsCancellationRequested)
        {
            lock (_gate)
            {
                if (_disposed)
                {
                    // After disposal the block is silently discarded instead of raising an error.
                    return;
                }

                for (var i = 0; i < BufferCount; i++)
                {
                    if (_queued[i] && (Flags(i) & WhdrDone) == 0)
                    {
                        continue; // winmm still owns this one
                    }

                    Marshal.Copy(pcm, 0, _data[i], count);
                    // Only the bytes copied are played. A final 1000-byte block in a 4096-byte
                    // buffer plays 1000 bytes, not stale data.
                    Marshal.WriteInt32(_headers[i], (int)Marshal.OffsetOf<WaveHeader>("BufferLength"), count);
                    // Setting the flags to prepared alone clears the done bit, so the buffer reads
                    // as busy until winmm finishes it again.
                    Marshal.WriteInt32(_headers[i], _flagsOffset, (int)WhdrPrepared);
                    _queued[i] = true;
                    waveOutWrite(_device, _headers[i], (uint)Marshal.SizeOf<WaveHeader>());
                    return;
                }
            }

            // All six buffers are busy. The lock is released, cancellation is checked, and the
            // loop retries after a short sleep.
            cancellation.ThrowIfCancellationRequested();
            Thread.Sleep(5);
        }

        cancellation.ThrowIfCancellationRequested();
    }

    /// <summary>True once every queued buffer has been played out.</summary>
    public bool Drained
    {
        get
        {
            lock (_gate)
            {
                if (_disposed)
                {
                    // A disposed player has nothing queued, so it counts as drained.
                    return true;
                }

                for (var i = 0; i < BufferCount; i++)
                {
                    if (_queued[i] && (Flags(i) & WhdrDone) == 0)
                    {
                        return false;
                    }
                }

                return true;
            }
        }
    }

    public void Pause()
    {
        lock (_gate)
        {
            if (!_disposed)
            {
                waveOutPause(_device);
            }
        }
    }

    public void Resume()
    {
        lock (_gate)
        {
            if (!_disposed)
            {
                waveOutRestart(_device);
            }
        }
    }

    /// <summary>Sets both left and right to <paramref name="volume"/> (0..1).</summary>
    public void SetVolume(double volume)
    {
        // The low word sets the left channel and the high word the right. For example, 0.5 becomes
        // 32768 after rounding 32767.5 to even.
        var v = (uint)Math.Round(Math.Clamp(volume, 0.0, 1.0) * 65535.0);
        lock (_gate)
        {
            if (!_disposed)
            {
                waveOutSetVolume(_device, v | (v << 16));
            }
        }
    }

    private uint Flags(int i) => (uint)Marshal.ReadInt32(_headers[i], _flagsOffset);

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // Resetting stops playback and hands every pending buffer back, so each header can be
            // unprepared and freed below.
            waveOutReset(_device);
            for (var i = 0; i < BufferCount; i++)
            {
                waveOutUnprepareHeader(_device, _headers[i], (uint)Marshal.SizeOf<WaveHeader>());
                Marshal.FreeHGlobal(_headers[i]);
                Marshal.FreeHGlobal(_data[i]);
            }

            waveOutClose(_device);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WaveFormat
    {
        public ushort FormatTag;
        public ushort Channels;
        public uint SamplesPerSec;
        public uint AvgBytesPerSec;
        public ushort BlockAlign;
        public ushort BitsPerSample;
        public ushort Size;
    }

    /// <summary>
    /// Mirrors winmm's header layout. The nint fields keep the pointer sizes right on both 32-bit
    /// and 64-bit processes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WaveHeader
    {
        public nint Data;
        public uint BufferLength;
        public uint BytesRecorded;
        public nint User;
        public uint Flags;
        public uint Loops;
        public nint Next;
        public nint Reserved;
    }

    [DllImport("winmm.dll")] private static extern int waveOutOpen(out nint device, uint deviceId, ref WaveFormat format, nint callback, nint instance, uint flags);
    [DllImport("winmm.dll")] private static extern int waveOutPrepareHeader(nint device, nint header, uint size);
    [DllImport("winmm.dll")] private static extern int waveOutUnprepareHeader(nint device, nint header, uint size);
    [DllImport("winmm.dll")] private static extern int waveOutWrite(nint device, nint header, uint size);
    [DllImport("winmm.dll")] private static extern int waveOutPause(nint device);
    [DllImport("winmm.dll")] private static extern int waveOutRestart(nint device);
    [DllImport("winmm.dll")] private static extern int waveOutReset(nint device);
    [DllImport("winmm.dll")] private static extern int waveOutClose(nint device);
    [DllImport("winmm.dll")] private static extern int waveOutSetVolume(nint device, uint volume);
}
