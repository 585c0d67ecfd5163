namespace DataRecoveryPro.Core.Devices
{
    /// <summary>
    /// Serves bytes from a memory snapshot where one exists, and passes every
    /// other read through to the reader underneath.
    ///
    /// The snapshot covers the head of the disk: every read of that span is
    /// answered from memory, so the bytes the disk describes itself with are
    /// always the recorded ones.
    ///
    /// Read-only by construction, like every reader here: nothing is ever
    /// asked to write, and the bytes underneath are left exactly as they are.
    /// </summary>
    public sealed class OverlaySectorReader : ISectorReader
    {
        private ISectorReader _inner;
        /// <summary>
        /// Index 0 of the snapshot is disk offset 0.
        /// </summary>
        private byte[] _head;

        public OverlaySectorReader(ISectorReader inner, byte[] head, string label)
        {
            _inner = inner;
            _head = head;
            DevicePath = label;
        }

        /// <summary>The reader underneath, so a recovery write can reach the access it has to repair.</summary>
        public ISectorReader Inner => _inner;

        public int SectorSize => _inner.SectorSize;

        public long Length => _inner.Length;

        public string DevicePath { get; }

        public byte[] Read(long offset, int count)
        {
            // The disk is read even inside the snapshot, so the length of the result reflects what
            // the drive returned.
            var fromDisk = _inner.Read(offset, count);

            // Only ever covers offset 0.. : MBR first, then GPT at LBA 1.
            if (offset < 0 || offset >= _head.Length)
                return fromDisk;

            // When the disk gives nothing, the snapshot alone answers, clipped to its end: offset
            // 0 and count 4096 against a 1024-byte snapshot returns 1024 bytes.
            if (fromDisk.Length == 0)
                return _head[(int)offset..(int)Math.Min(_head.Length, offset + count)];

            // Only ever overwrite what actually overlaps the snapshot: if
            // `offset >= _head.Length` the int narrowing below would wrap. The
            // outer check makes it unreachable; this keeps the invariant
            // explicit at the only place it is needed.
            int start = (int)offset;
            // Bytes past the end of the snapshot keep the disk's values; only the overlap is
            // replaced.
            int n = Math.Min(_head.Length - start, fromDisk.Length);
            Array.Copy(_head, start, fromDisk, 0, n);
            return fromDisk;
        }
    }
}
