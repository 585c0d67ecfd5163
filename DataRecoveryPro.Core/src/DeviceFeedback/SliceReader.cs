using DataRecoveryPro.Core.Devices;

namespace DataRecoveryPro.Core.DeviceFeedback
{
    /// <summary>
    /// Exposes a window of another reader without copying anything, so it can be read
    /// with offsets that start at zero.
    /// </summary>
    internal sealed class SliceReader : ISectorReader
    {
        private readonly ISectorReader _inner;
        private readonly long _start, _length;

        public SliceReader(ISectorReader inner, long start, long length)
        {
            _inner = inner; _start = start; _length = length;
        }

        public int SectorSize => _inner.SectorSize;
        /// <summary>
        /// The window is cut short where the inner reader ends and never goes below zero, so a
        /// start past the end gives a length of zero.
        /// </summary>
        public long Length => Math.Max(0, Math.Min(_length, _inner.Length - _start));
        public string DevicePath => $"{_inner.DevicePath}+0x{_start:X}";

        public byte[] Read(long offset, int count)
        {
            // A read outside the window, or a non-positive count, returns an empty array instead
            // of throwing.
            if (offset < 0 || offset >= Length || count <= 0) return Array.Empty<byte>();
            count = (int)Math.Min(count, Length - offset);
            return _inner.Read(_start + offset, count);
        }
    }
}
