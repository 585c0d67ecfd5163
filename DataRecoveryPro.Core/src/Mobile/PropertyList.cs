using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using System.Xml;

namespace DataRecoveryPro.Core.Mobile
{
    /// <summary>
    /// A property list.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Most of the substance on a phone lives in one of these: the multi-SIM table
    /// of how many SIMs the phone knows and their slot labels, the book that lists
    /// every backup and when it was made, the profiles of Wi-Fi networks and of
    /// aircraft modes, the cellular virtual machines a device runs for telephony
    /// abroad, the applications and the state each one keeps between launches. The
    /// manifest of an encrypted backup is one as well - not a record of where the
    /// files are, but of how they are encrypted.
    /// </para>
    /// <para>
    /// They come in two shapes. The binary form holds everything as a table in
    /// which every reference, every string, every number and every data blob is
    /// found by following an offset, and one wrong offset makes the whole file
    /// unreadable, which is why every offset is checked. The XML form is the same
    /// tree written out. <see cref="Parse"/> reads either and tells them apart by
    /// the head of the file.
    /// </para>
    /// <para>
    /// <see cref="Unarchive"/> is for the encapsulation Apple wraps around most
    /// property lists it writes these days - an archived tree of objects where every
    /// object is reached through a reference. The useful branch is the one it buries,
    /// which is why it is not an option to ask for: without it the caller is left
    /// looking for a key that is not there and reporting nothing.
    /// </para>
    /// </remarks>
    /// <example>
    /// <code>
    /// var root = PropertyList.Unarchive(PropertyList.Parse(bytes));
    /// var sims = root.Dict("LTESimSlotInfo")?.Long("numberOfSims");
    /// // Each accessor answers null when the key is missing or holds another
    /// // kind of value, so none of these throws.
    /// </code>
    /// </example>
    public static class PropertyList
    {
        private const int MaxDepth = 64;

        /// <summary>
        /// Returns null when it cannot tell a property list from anything else, or
        /// does not hold together as one - never throws, because almost every file
        /// a phone has left about is not one.
        /// </summary>
        public static object Parse(byte[] data)
        {
            // A null array is the one input that throws rather than answering null.
            System.ArgumentNullException.ThrowIfNull(data);
            // Only the exception types in the filter below become null. Anything else, such as
            // running out of memory, still propagates.
            try
            {
                // "bplist00" is the binary format's magic and version. Building the reader and
                // reading the root both stay inside the try.
                if (data.AsSpan().StartsWith("bplist00"u8)) return new Binary(data).Root();
                // Leading spaces and a UTF-8 byte order mark are skipped before looking for the
                // XML declaration. A file with no declaration is still read as XML if "<plist"
                // appears anywhere in it.
                if (data.AsSpan().TrimStart((byte)' ')
                        .TrimStart("\uFEFF"u8).StartsWith("<?xml"u8) ||
                    data.AsSpan().IndexOf("<plist"u8) >= 0)
                    return Xml(data);
            }
            catch (Exception ex) when (ex is System.IO.InvalidDataException
                                         or XmlException
                                         or FormatException
                                         or OverflowException
                                         or ArgumentException
                                         or IndexOutOfRangeException)
            { }
            return null;
        }

        /// <inheritdoc cref="Parse(byte[])"/>
        public static object Parse(string path) =>
            System.IO.File.Exists(path) ? Parse(System.IO.File.ReadAllBytes(path)) : null;

        // --------------------------------------------------------------------- XML

        private static object Xml(byte[] data)
        {
            // Property lists normally carry a DOCTYPE. Ignore skips it without fetching anything,
            // whereas Prohibit would reject nearly every file. Input is capped at 256 * 1024 *
            // 1024 characters.
            using var reader = XmlReader.Create(new System.IO.MemoryStream(data),
                new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null,
                                        MaxCharactersInDocument = 256 * 1024 * 1024 });
            var doc = new XmlDocument { XmlResolver = null };    // entity expansion is how XML has always been made to blow up
            doc.Load(reader);
            var plist = doc.DocumentElement;
            // The root element must be plist; anything else is not a property list.
            if (plist == null || plist.Name != "plist") return null;
            // Only the first element inside plist is read. Text, comments and any further elements
            // are ignored.
            var node = plist.ChildNodes.OfType<XmlElement>().FirstOrDefault();
            return node == null ? null : XmlValue(node, 0);
        }

        private static object XmlValue(XmlElement e, int depth)
        {
            // Without this cap, deeply nested arrays or dicts would recurse until the stack
            // overflows, which cannot be caught. InvalidDataException can be caught.
            if (depth > MaxDepth) throw new System.IO.InvalidDataException("Nested too deeply.");
            switch (e.Name)
            {
                case "dict":
                    var d = new Dictionary<string, object>(StringComparer.Ordinal);
                    // Elements pair up as key, then value. A value with no key before it is
                    // dropped. A key followed by another key is replaced by the second one. A
                    // repeated key keeps the last value.
                    string key = null;
                    foreach (var child in e.ChildNodes.OfType<XmlElement>())
                        if (child.Name == "key") key = child.InnerText;
                        else if (key != null) { d[key] = XmlValue(child, depth + 1); key = null; }
                    return d;
                case "array":
                    return e.ChildNodes.OfType<XmlElement>().Select(c => XmlValue(c, depth + 1)).ToList();
                // An empty string element gives "" rather than null.
                case "string": return e.InnerText;
                // A date has no offset position here, so it is handed back at UTC - which is what it says,
                // written the way the platform writes it. Reading it with DateTime.Parse(string) assumes
                // local time and quietly shifts it by however far the viewing machine is from there.
                case "integer": return long.Parse(e.InnerText.Trim(), CultureInfo.InvariantCulture);
                case "real": return double.Parse(e.InnerText.Trim(), CultureInfo.InvariantCulture);
                case "true": return true;
                case "false": return false;
                // Together the two styles hand back a DateTime whose Kind is Utc, whether or not
                // the text carries an offset.
                case "date": return DateTime.Parse(e.InnerText.Trim(), CultureInfo.InvariantCulture,
                                   DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                // Writers wrap base64 across lines, so all whitespace is stripped first. Malformed
                // base64 throws FormatException, which Parse catches.
                case "data": return Convert.FromBase64String(string.Concat(e.InnerText.Where(c => !char.IsWhiteSpace(c))));
                // An unknown element reads as null, and inside a dict its key is still kept with
                // that null.
                default: return null;
            }
        }

        // ------------------------------------------------------------- accessors

        /// <summary>The value as text - null when it is not there or not that kind of thing.</summary>
        public static string String(this IReadOnlyDictionary<string, object> d, string key) =>
            d.TryGetValue(key, out var v) ? v as string : null;

        /// <summary>The value as an integer - null when it is not there or not that kind of thing.</summary>
        public static long? Long(this IReadOnlyDictionary<string, object> d, string key) =>
            d.TryGetValue(key, out var v) && v is long n ? n : null;

        /// <summary>The value as a boolean - false when it is not there or not that kind of thing.</summary>
        public static bool Bool(this IReadOnlyDictionary<string, object> d, string key) =>
            d.TryGetValue(key, out var v) && v is true;

        /// <summary>The value as raw bytes - null when it is not there or not that kind of thing.</summary>
        public static byte[] Data(this IReadOnlyDictionary<string, object> d, string key) =>
            d.TryGetValue(key, out var v) ? v as byte[] : null;

        /// <summary>The value as a date - null when it is not there or not that kind of thing.</summary>
        public static DateTime? Date(this IReadOnlyDictionary<string, object> d, string key) =>
            d.TryGetValue(key, out var v) && v is DateTime dt ? dt : null;

        /// <summary>The value as a tree of its own - null when it is not there or not that kind of thing.</summary>
        public static Dictionary<string, object> Dict(this IReadOnlyDictionary<string, object> d, string key) =>
            d.TryGetValue(key, out var v) ? v as Dictionary<string, object> : null;

        // ---------------------------------------------------------------- archive

        /// <summary>
        /// The tree an Objective-C archive plist is built over, with every reference
        /// resolved - or null when the file is not one.
        /// </summary>
        /// <remarks>
        /// An archive holds every object once, in a flat table, and refers to them by
        /// position; the tree a reader wants is reached by following those references
        /// from the one the archive names as its root. An object that is itself an
        /// archived value is handed back as its bytes rather than drilled into - that is
        /// where the archive stops, and going further is for the caller to ask for with
        /// whatever decoding the value calls for.
        /// </remarks>
        public static Dictionary<string, object> Unarchive(object archive)
        {
            // An archive must hold a "$top" dictionary and an "$objects" list; missing either
            // means it is not one.
            if (archive is not Dictionary<string, object> top ||
                top.Dict("$top") is not { } topRefs ||
                !top.TryGetValue("$objects", out var o) || o is not List<object> objects)
                return null;

            // The root reference must be a UID inside the table and must point at a dictionary.
            if (topRefs.TryGetValue("root", out var r) && r is PlistUid root && root.Value < objects.Count &&
                objects[(int)root.Value] is Dictionary<string, object> tree)
            {
                var resolved = new Dictionary<string, object>(StringComparer.Ordinal);
                // The root's values are resolved through every level. A reference back into an
                // object still being resolved stays a PlistUid value.
                var done = new Dictionary<long, object>();
                var open = new HashSet<long> { root.Value };
                foreach (var (key, v) in tree)
                {
                    // A UID past the end of the table is kept as the UID rather than resolved.
                    var item = Resolve(v, objects, done, open, 0);
                    // An archived value is one object holding its encoding under a known key. That is what gives
                    // the tree its depth - and it is the branch Apple buried where none of the keys a caller
                    // looks for are reachable, which is why it is not something the caller is asked for.
                    if (item is Dictionary<string, object> buried && buried.TryGetValue("NS.data", out var bytes) && bytes is byte[])
                        item = bytes;
                    resolved[key] = item;
                }
                return resolved;
            }
            return null;
        }

        private static object Resolve(object v, List<object> objects, Dictionary<long, object> done, HashSet<long> open, int depth)
        {
            if (depth > MaxDepth) return v;
            if (v is PlistUid u && u.Value < objects.Count)
            {
                if (done.TryGetValue(u.Value, out var hit)) return hit;
                if (!open.Add(u.Value)) return v;
                var item = Resolve(objects[(int)u.Value], objects, done, open, depth + 1);
                open.Remove(u.Value);
                done[u.Value] = item;
                return item;
            }
            if (v is Dictionary<string, object> d)
            {
                var copy = new Dictionary<string, object>(StringComparer.Ordinal);
                foreach (var (key, x) in d) copy[key] = Resolve(x, objects, done, open, depth + 1);
                return copy.TryGetValue("NS.data", out var bytes) && bytes is byte[] ? bytes : copy;
            }
            if (v is List<object> list) return list.Select(x => Resolve(x, objects, done, open, depth + 1)).ToList();
            return v;
        }

        // ------------------------------------------------------------------- binary

        private static readonly DateTime AppleEpoch = new(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private sealed class Binary
        {
            private readonly byte[] _d;
            private readonly int _offsetSize, _refSize;
            private readonly long _count, _top, _table;
            private int _depth;

            public Binary(byte[] data)
            {
                _d = data;
                // Eight bytes of header plus the 32-byte trailer is the least a binary list can
                // be.
                if (data.Length < 8 + 32) throw new System.IO.InvalidDataException("Too short.");
                var t = data.AsSpan(data.Length - 32);
                // Trailer bytes 6 and 7 give the width of an offset-table entry and the width of
                // an object reference.
                _offsetSize = t[6]; _refSize = t[7];
                // An unsigned value above long.MaxValue turns negative here, and is rejected by
                // the checks below or by Object's index check.
                _count = (long)BinaryPrimitives.ReadUInt64BigEndian(t[8..]);
                _top = (long)BinaryPrimitives.ReadUInt64BigEndian(t[16..]);
                _table = (long)BinaryPrimitives.ReadUInt64BigEndian(t[24..]);
                // The offset table must start past the header and end before the trailer. With
                // _count 10 and _offsetSize 2 it spans 20 bytes, so _table + 20 may be at most
                // data.Length - 32.
                if (_offsetSize is < 1 or > 8 || _refSize is < 1 or > 8 || _count <= 0 || _top >= _count ||
                    _table < 8 || _table + _count * _offsetSize > data.Length - 32)
                    throw new System.IO.InvalidDataException("The trailer does not hold together.");
            }

            public object Root() => Object(_top);

            /// <summary>
            /// Reads size bytes big-endian: 0x01 0x02 with size 2 gives 258. With size 8 the first
            /// byte lands in the sign bit.
            /// </summary>
            private long Sized(int at, int size)
            {
                if (at < 0 || at + size > _d.Length) throw new System.IO.InvalidDataException("Past the end.");
                long n = 0;
                for (int i = 0; i < size; i++) n = (n << 8) | _d[at + i];
                return n;
            }

            private object Object(long index)
            {
                if (index < 0 || index >= _count) throw new System.IO.InvalidDataException("A reference is out of range.");
                // A container that refers to itself, directly or through others, would recurse
                // without end. This cap turns that into InvalidDataException, and the finally
                // undoes the count on every way out.
                if (++_depth > MaxDepth) throw new System.IO.InvalidDataException("Nested too deeply.");
                try
                {
                    // Entry index sits index * _offsetSize bytes past _table, inside the bounds
                    // the constructor checked. An offset past int.MaxValue throws
                    // OverflowException, which Parse catches.
                    int at = checked((int)Sized((int)(_table + index * _offsetSize), _offsetSize));
                    if (at < 8 || at >= _d.Length - 32) throw new System.IO.InvalidDataException("An object is out of range.");
                    // High nibble is the type; low nibble is a size or count.
                    byte b = _d[at]; int type = b >> 4, low = b & 0xF;
                    switch (type)
                    {
                        // Marker 0x08 is false and 0x09 is true. 0x00 and any other fill byte read
                        // as null.
                        case 0x0: return low switch { 0x8 => false, 0x9 => true, _ => null };
                        case 0x1:
                        {
                            // The low nibble is the power of two of the byte count: 0 gives 1
                            // byte, 3 gives 8, 4 gives 16.
                            int size = 1 << low;
                            if (size > 8) return Sized(at + 1 + 8, 8);      // sixteen bytes, of which only the low half is kept
                            // Bytes are read unsigned, so 1-, 2- and 4-byte integers are never
                            // negative. Only an 8-byte one with its top bit set comes out
                            // negative.
                            long n = Sized(at + 1, size);
                            return size == 8 ? n : size == 4 ? (uint)n : n;
                        }
                        case 0x2:
                        {
                            // Low nibble 2 means a 4-byte float; any other size is taken as the
                            // bits of a double.
                            int size = 1 << low;
                            long n = Sized(at + 1, size);
                            return size == 4 ? BitConverter.Int32BitsToSingle((int)n) : BitConverter.Int64BitsToDouble(n);
                        }
                        // Seconds from AppleEpoch, possibly fractional or negative. A value
                        // outside DateTime's range, or not a number, throws an
                        // ArgumentException-derived exception, which Parse catches.
                        case 0x3: return AppleEpoch.AddSeconds(BitConverter.Int64BitsToDouble(Sized(at + 1, 8)));
                        case 0x4:
                        case 0x5:
                        case 0x6:
                        {
                            // The count is in bytes for data and ASCII, but in UTF-16 code units
                            // for type 0x6, hence n * 2 there: three units take six bytes.
                            var (n, start) = Length(at, low);
                            if (type == 0x4)
                                return _d.AsSpan(start, Check(start, n)).ToArray();     // the bytes, and nothing said about what is in them
                            if (type == 0x5)
                                return Encoding.ASCII.GetString(_d, start, Check(start, n));
                            return Encoding.BigEndianUnicode.GetString(_d, start, Check(start, (long)n * 2));
                        }
                        case 0x8: return new PlistUid(Sized(at + 1, low + 1));
                        case 0xA:
                        case 0xC:
                        {
                            var (n, start) = Length(at, low);
                            // Every reference is bounded before any is followed. For example,
                            // three references of two bytes each must fit in the six bytes from
                            // start.
                            Check(start, (long)n * _refSize);
                            var list = new List<object>(n);
                            for (int i = 0; i < n; i++) list.Add(Object(Sized(start + i * _refSize, _refSize)));
                            return list;                     // a set reads the same as an array
                        }
                        case 0xD:
                        {
                            var (n, start) = Length(at, low);
                            // All n key references come first, then all n values. With n 2 and
                            // _refSize 1, keys sit at start and start + 1, values at start + 2 and
                            // start + 3.
                            Check(start, 2L * n * _refSize);
                            var dict = new Dictionary<string, object>(n, StringComparer.Ordinal);
                            // Keys must be strings; a repeated key keeps the last value read.
                            for (int i = 0; i < n; i++)
                                if (Object(Sized(start + i * _refSize, _refSize)) is not string key)
                                    throw new System.IO.InvalidDataException("A key is not a string.");
                                else
                                    dict[key] = Object(Sized(start + (n + i) * _refSize, _refSize));
                            return dict;
                        }
                        // Types 0x7, 0x9, 0xB, 0xE and 0xF land here.
                        default: throw new System.IO.InvalidDataException($"Object type {type:X} is not known.");
                    }
                }
                finally { _depth--; }
            }

            private int Check(int start, long length)
            {
                if (length < 0 || start + length > _d.Length) throw new System.IO.InvalidDataException("An object runs past the end.");
                return (int)length;
            }

            /// <summary>
            /// A low nibble under 0xF is the count itself; 0xF means an integer object follows
            /// holding it. For example, 0x5F 0x10 0x14 is an ASCII string of 20 characters starting
            /// three bytes after the marker.
            /// </summary>
            private (int Count, int Start) Length(int at, int low)
            {
                if (low != 0xF) return (low, at + 1);
                byte b = _d[at + 1];
                if (b >> 4 != 0x1) throw new System.IO.InvalidDataException("A length is not an integer.");
                int size = 1 << (b & 0xF);
                // Sixteen-byte integers are turned away as lengths.
                if (size > 8) throw new System.IO.InvalidDataException("A length is too large.");
                long n = Sized(at + 2, size);
                // An 8-byte length with its top bit set reads negative and is rejected here too.
                if (n is < 0 or > int.MaxValue) throw new System.IO.InvalidDataException("A length is too large.");
                return ((int)n, at + 2 + size);
            }
        }
    }

    /// <summary>A reference from one object to another, by its position in the table.</summary>
    public readonly record struct PlistUid(long Value);
}
