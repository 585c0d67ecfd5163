/*
 * Turns the stored bytes of SQL Server's CLR types hierarchyid, geometry and geography into their
 * text forms, and returns null instead of text when the bytes are malformed. Text picks a decoder
 * by the user-type identity value. HierarchyIdText walks the value bit by bit, matching each label
 * against the Labels patterns. SpatialText reads the header, points, figures, shapes and the
 * optional segment bytes into a Spatial and checks how they link together. It then renders
 * recursively from shape 0 through Shape, Run, Composite and Point, and Composite calls consume
 * the Spatial's segment cursor in rendering order.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace DataRecoveryPro.Core.Repair.Databases;

/// <summary>
/// Legacy CLR user-type storage for hierarchyid, geometry and geography, rendered as
/// SQL Server text.
/// </summary>
internal static class SqlServerClr
{
    /// <summary>
    /// Identity values accepted by TypeName and Text; any other value makes both return null.
    /// </summary>
    public const int HierarchyId = 128;

    public const int Geometry = 129;

    public const int Geography = 130;

    /// <summary>
    /// Bits of the sixth header byte; HasZ and HasM add a per-point array each, while SinglePoint
    /// and SingleLine mark a record holding only one or two points with no figure or shape tables.
    /// </summary>
    private const byte HasZ = 0x01, HasM = 0x02, SinglePoint = 0x08, SingleLine = 0x10;

    /// <summary>
    /// Figure kinds; arc and composite kinds change rendering only in version 2 values.
    /// </summary>
    private const byte FigureLine = 0x01, FigureArc = 0x02, FigureComposite = 0x03;

    /// <summary>
    /// Segment codes read by Composite: arc codes take two further points, line codes one, and the
    /// First variants open a new part of a compound curve.
    /// </summary>
    private const byte SegmentLine = 0, SegmentArc = 1, SegmentFirstLine = 2, SegmentFirstArc = 3;

    /// <summary>Label prefix bits, the pattern of the bits that follow, and the first value of the range.</summary>
    private static readonly (string Bits, string Suffix, long Start)[] Labels =
    {
        ("000100", new string('x', 14) + "0" + new string('x', 21) + "0" + new string('x', 6) + "0xxx0x1xxx", -281479271682120L),
        ("000101", new string('x', 19) + "0" + new string('x', 6) + "0xxx0x1xxx", -4294971464L),
        ("000110", "xxxxx0xxx0x1xxx", -4168L),
        ("0010", "xx0x1xxx", -72L),
        ("00111", "xxx", -8L),
        ("01", "xx", 0L),
        ("100", "xx", 4L),
        ("101", "xxx", 8L),
        ("110", "xx0x1xxx", 16L),
        ("1110", "xxx0xxx0x1xxx", 80L),
        ("11110", "xxxxx0xxx0x1xxx", 1104L),
        ("111110", new string('x', 19) + "0" + new string('x', 6) + "0xxx0x1xxx", 5200L),
        ("111111", new string('x', 14) + "0" + new string('x', 21) + "0" + new string('x', 6) + "0xxx0x1xxx", 4294972496L),
    };

    /// <summary>
    /// Indexed by the shape type byte, which validation keeps between 1 and 11; index 0 is never
    /// printed.
    /// </summary>
    private static readonly string[] ShapeNames =
    {
        "", "POINT", "LINESTRING", "POLYGON", "MULTIPOINT", "MULTILINESTRING", "MULTIPOLYGON",
        "GEOMETRYCOLLECTION", "CIRCULARSTRING", "COMPOUNDCURVE", "CURVEPOLYGON", "FULLGLOBE",
    };

    /// <summary>The public type name for a CLR user-type identity value.</summary>
    public static string? TypeName(int userType) => userType switch
    {
        HierarchyId => "hierarchyid",
        Geometry => "geometry",
        Geography => "geography",
        _ => null,
    };

    /// <summary>Converts a storage value into SQL Server's text representation.</summary>
    public static string? Text(int userType, ReadOnlySpan<byte> v) => userType switch
    {
        HierarchyId => HierarchyIdText(v),
        Geometry => SpatialText(v, false),
        Geography => SpatialText(v, true),
        _ => null,
    };

    /// <summary>
    /// The text of a hierarchyid value, or null when its bits do not form complete labels.
    /// </summary>
    public static string? HierarchyIdText(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length > 892)
        {
            return null;
        }

        // Copied to an array because the local functions below cannot capture a span.
        var v = bytes.ToArray();
        var bits = v.Length * 8;
        // Reads bits most significant first within each byte, so w = 9 tests byte 1 with mask
        // 0x40.
        bool Bit(int w) => (v[w >> 3] & (0x80 >> (w & 7))) != 0;
        // Trailing zero bits are padding, so decoding stops once only zeros remain; an empty or
        // all-zero value yields "/".
        bool RestZero(int x)
        {
            while (x < bits)
            {
                if (Bit(x++))
                {
                    return false;
                }
            }

            return true;
        }

        var text = new StringBuilder("/");
        var vector = new List<long>();
        var p = 0;
        // Each pass decodes one label. No prefix in Labels is a prefix of another, so at most one
        // entry can match.
        while (!RestZero(p))
        {
            var read = false;
            foreach (var (head, suffix, start) in Labels)
            {
                // A prefix longer than the remaining bits cannot match here, so the next entry is
                // tried.
                if (p + head.Length > bits)
                {
                    continue;
                }

                var match = true;
                for (var i = 0; match && i < head.Length; i++)
                {
                    match = Bit(p + i) == (head[i] == '1');
                }

                if (!match)
                {
                    continue;
                }

                var x = p + head.Length;
                // The extra bit is the level-end bit read after the suffix; without room for it
                // the label is cut off.
                if (x + suffix.Length + 1 > bits)
                {
                    return null;
                }

                long value = 0;
                foreach (var ch in suffix)
                {
                    var b = Bit(x++);
                    // Bits under 'x' build the value most significant first, and a fixed '0' or
                    // '1' must match exactly. For the byte 0x58 (01011000), prefix "01" reads
                    // suffix bits 0,1 to get value 1, and the next bit 1 ends the level, giving
                    // "/1/".
                    if (ch == 'x')
                    {
                        value = (value << 1) | (b ? 1 : 0);
                    }
                    else if (b != (ch == '1'))
                    {
                        return null;
                    }
                }

                // For example, prefix "00111" with suffix bits 111 gives -8 + 7 = -1.
                vector.Add(start + value);
                // A set bit closes the current level; a clear bit means another dot-separated
                // component of the same level follows.
                if (Bit(x++))
                {
                    // Every component but the last is stored one higher than its printed value.
                    for (var i = 0; i < vector.Count; i++)
                    {
                        if (i > 0)
                        {
                            text.Append('.');
                        }

                        // For example, a stored vector [3, 5] prints as "2.5".
                        var n = i < vector.Count - 1 ? vector[i] - 1 : vector[i];
                        text.Append(n.ToString(CultureInfo.InvariantCulture));
                    }

                    text.Append('/');
                    vector.Clear();
                }

                // Moves past the level-end bit so the next label starts right after it.
                p = x;
                read = true;
                break;
            }

            // No pattern matched these bits, so they do not form a label.
            if (!read)
            {
                return null;
            }
        }

        // Leftover components mean the last label asked for a continuation that never came.
        return vector.Count == 0 ? text.ToString() : null;
    }

    /// <summary>Decodes an all-double CLR spatial storage value into SQL Server text.</summary>
    public static string? SpatialText(ReadOnlySpan<byte> bytes, bool geography)
    {
        // The header is a 4-byte little-endian SRID, a version byte and a properties byte.
        if (bytes.Length < 6)
        {
            return null;
        }

        var v = bytes.ToArray();
        var srid = BinaryPrimitives.ReadInt32LittleEndian(v);
        var version = v[4];
        var properties = v[5];
        if (version is not (1 or 2) || srid < 0)
        {
            return null;
        }

        var p = 6;
        var z = (properties & HasZ) != 0;
        var m = (properties & HasM) != 0;
        // Double and Int read little-endian at the shared cursor p and advance it, so the reads
        // must follow storage order.
        double Double()
        {
            var d = BinaryPrimitives.ReadDoubleLittleEndian(v.AsSpan(p));
            p += 8;
            return d;
        }

        int Int()
        {
            var n = BinaryPrimitives.ReadInt32LittleEndian(v.AsSpan(p));
            p += 4;
            return n;
        }

        Spatial Points(int count)
        {
            // For geography the second double of each pair becomes X, so it prints first.
            var shape = new Spatial { X = new double[count], Y = new double[count] };
            for (var i = 0; i < count; i++)
            {
                var a = Double();
                var b = Double();
                (shape.X[i], shape.Y[i]) = geography ? (b, a) : (a, b);
            }

            // SQL Server orders all double X/Y pairs before all double Z and M ordinates.
            if (z)
            {
                shape.Z = new double[count];
                for (var i = 0; i < count; i++)
                {
                    shape.Z[i] = Double();
                }
            }

            if (m)
            {
                shape.M = new double[count];
                for (var i = 0; i < count; i++)
                {
                    shape.M[i] = Double();
                }
            }

            return shape;
        }

        Spatial shape;
        if ((properties & (SinglePoint | SingleLine)) != 0)
        {
            // The length must match exactly; for example, a single point with Z is 6 + 1 * 8 * 3 =
            // 30 bytes. Then one line figure at point 0 and a root shape of type POINT or
            // LINESTRING are made up to stand in for the missing tables.
            var points = (properties & SinglePoint) != 0 ? 1 : 2;
            if (v.Length != 6 + ((long)points * 8 * (2 + (z ? 1 : 0) + (m ? 1 : 0))))
            {
                return null;
            }

            shape = Points(points);
            shape.Figures = [(FigureLine, 0)];
            shape.Shapes = [(-1, 0, points == 1 ? (byte)1 : (byte)2)];
        }
        else
        {
            // The general layout is a point count, the points, a figure count, then 5-byte figures
            // (kind byte and offset), a shape count, then 9-byte shapes (parent, first figure,
            // type byte), and in version 2 an optional segment block.
            if (v.Length < p + 4)
            {
                return null;
            }

            var count = Int();
            // Bounding the count first keeps malformed records from allocating large arrays.
            if (count < 0 || ((long)count * 8 * (2 + (z ? 1 : 0) + (m ? 1 : 0))) > v.Length - p)
            {
                return null;
            }

            shape = Points(count);
            if (v.Length < p + 4)
            {
                return null;
            }

            var figures = Int();
            if (figures < 0 || (long)figures * 5 > (v.Length - p))
            {
                return null;
            }

            shape.Figures = new (byte Kind, int Offset)[figures];
            for (var i = 0; i < figures; i++)
            {
                var kind = v[p++];
                shape.Figures[i] = (kind, Int());
            }

            if (v.Length < p + 4)
            {
                return null;
            }

            var shapes = Int();
            // At least one shape is needed because rendering starts at shape 0.
            if (shapes <= 0 || (long)shapes * 9 > (v.Length - p))
            {
                return null;
            }

            shape.Shapes = new (int Parent, int Figure, byte Type)[shapes];
            for (var i = 0; i < shapes; i++)
            {
                var parent = Int();
                var figure = Int();
                shape.Shapes[i] = (parent, figure, v[p++]);
            }

            // The segment block is a byte count followed by that many one-byte segment codes.
            if (version == 2 && p < v.Length)
            {
                if (v.Length < p + 4)
                {
                    return null;
                }

                var size = Int();
                if (size < 0 || size > v.Length - p)
                {
                    return null;
                }

                shape.Segments = v.AsSpan(p, size).ToArray();
                p += size;
            }

            // Every byte must be used; trailing data makes the value invalid.
            if (p != v.Length)
            {
                return null;
            }

            for (var i = 0; i < figures; i++)
            {
                // Offsets must stay within the point count and never decrease, so PointsOf always
                // gets an ordered range, which may be empty.
                if (shape.Figures[i].Offset < 0 || shape.Figures[i].Offset > count ||
                    (i > 0 && shape.Figures[i].Offset < shape.Figures[i - 1].Offset))
                {
                    return null;
                }
            }

            for (var i = 0; i < shapes; i++)
            {
                var (parent, figure, type) = shape.Shapes[i];
                // Shape 0 must have a negative parent and every later shape an earlier parent. A
                // figure of -1 means the shape has no figures.
                if (type == 0 || type >= 12 || parent >= i || (i > 0 && parent < 0) || figure < -1 || figure > figures)
                {
                    return null;
                }
            }
        }

        shape.Version = version;
        var result = new StringBuilder();
        // The default SRID, 4326 for geography and 0 for geometry, is left out; a geometry with
        // SRID 4326 prints "SRID=4326;".
        if (srid != (geography ? 4326 : 0))
        {
            result.Append(CultureInfo.InvariantCulture, $"SRID={srid};");
        }

        // Any array index out of range while rendering makes the whole value null.
        try
        {
            return Shape(shape, 0, result, true, geography) ? result.ToString() : null;
        }
        catch (IndexOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>
    /// A shape's figures run from its own first figure up to the first figure of the next later
    /// shape that is not its descendant, or else to the end of the table. Descendants' figures
    /// therefore fall inside the range.
    /// </summary>
    private static (int First, int End) FiguresOf(Spatial s, int shape)
    {
        var first = s.Shapes[shape].Figure;
        if (first < 0)
        {
            return (0, 0);
        }

        var end = s.Figures.Length;
        for (var i = shape + 1; i < s.Shapes.Length; i++)
        {
            if (s.Shapes[i].Figure >= 0 && s.Shapes[i].Figure >= first && !IsInside(s, i, shape))
            {
                end = s.Shapes[i].Figure;
                break;
            }
        }

        return (first, end);
    }

    private static bool IsInside(Spatial s, int shape, int ancestor)
    {
        // Walks up parent links until it reaches the root's negative parent.
        var at = s.Shapes[shape].Parent;
        while (at >= 0)
        {
            if (at == ancestor)
            {
                return true;
            }

            at = s.Shapes[at].Parent;
        }

        return false;
    }

    private static (int First, int End) PointsOf(Spatial s, int figure) =>
        (s.Figures[figure].Offset, figure + 1 < s.Figures.Length ? s.Figures[figure + 1].Offset : s.X.Length);

    private static bool Shape(Spatial s, int shape, StringBuilder text, bool tagged, bool geography)
    {
        var type = s.Shapes[shape].Type;
        // Only top-level shapes and members of a GEOMETRYCOLLECTION print a type name; members of
        // multi-types print only their coordinates.
        if (tagged)
        {
            text.Append(ShapeNames[type]);
        }

        // FULLGLOBE has no body.
        if (type == 11)
        {
            return true;
        }

        // Direct children are later shapes naming this one as parent, kept in storage order.
        var children = Enumerable.Range(shape + 1, s.Shapes.Length - shape - 1)
            .Where(j => s.Shapes[j].Parent == shape).ToList();
        if (type is >= 4 and <= 7)
        {
            if (children.Count == 0)
            {
                text.Append(tagged ? " EMPTY" : "EMPTY");
                return true;
            }

            text.Append(tagged ? " (" : "(");
            for (var i = 0; i < children.Count; i++)
            {
                if (i > 0)
                {
                    text.Append(", ");
                }

                if (!Shape(s, children[i], text, type == 7, geography))
                {
                    return false;
                }
            }

            text.Append(')');
            return true;
        }

        var (first, end) = FiguresOf(s, shape);
        if (end <= first)
        {
            text.Append(tagged ? " EMPTY" : "EMPTY");
            return true;
        }

        if (tagged)
        {
            text.Append(' ');
        }

        switch (type)
        {
            // Point, line string and circular string need exactly one figure; a point prints as
            // "(x y)".
            case 1 or 2 or 8:
                return end - first == 1 && Run(s, first, text);
            // Each figure is a ring. In version 2, curve-polygon rings of arc or composite kind
            // get a type prefix, and composite rings go through Composite.
            case 3 or 10:
                text.Append('(');
                for (var i = first; i < end; i++)
                {
                    if (i > first)
                    {
                        text.Append(", ");
                    }

                    if (type == 10 && s.Version == 2 && s.Figures[i].Kind == FigureArc)
                    {
                        text.Append("CIRCULARSTRING ");
                    }
                    else if (type == 10 && s.Version == 2 && s.Figures[i].Kind == FigureComposite)
                    {
                        text.Append("COMPOUNDCURVE ");
                    }

                    if (!(s.Version == 2 && s.Figures[i].Kind == FigureComposite ? Composite(s, i, text) : Run(s, i, text)))
                    {
                        return false;
                    }
                }

                text.Append(')');
                return true;
            case 9:
                // A compound curve needs exactly one figure, whose parts come from the segment
                // codes.
                return end - first == 1 && Composite(s, first, text);
            default:
                return false;
        }
    }

    private static bool Run(Spatial s, int figure, StringBuilder text)
    {
        var (first, end) = PointsOf(s, figure);
        // A figure with no points fails the whole value.
        if (end <= first)
        {
            return false;
        }

        text.Append('(');
        for (var i = first; i < end; i++)
        {
            if (i > first)
            {
                text.Append(", ");
            }

            Point(s, i, text);
        }

        text.Append(')');
        return true;
    }

    private static bool Composite(Spatial s, int figure, StringBuilder text)
    {
        var (first, end) = PointsOf(s, figure);
        // Each code extends the current part from point p by one or two points. With four points
        // and codes FirstLine then FirstArc, the output is "((p0, p1), CIRCULARSTRING (p1, p2,
        // p3))", and parts share their joining point.
        if (end - first < 2)
        {
            return false;
        }

        text.Append('(');
        var p = first;
        var open = false;
        while (p < end - 1)
        {
            // NextSegment is shared by all Composite calls on this Spatial, so codes are used in
            // rendering order; running out fails.
            if (s.NextSegment >= s.Segments.Length)
            {
                return false;
            }

            var segment = s.Segments[s.NextSegment++];
            var added = segment is SegmentArc or SegmentFirstArc ? 2 : 1;
            if (p + added >= end)
            {
                return false;
            }

            if (segment is SegmentFirstLine or SegmentFirstArc)
            {
                if (open)
                {
                    text.Append("), ");
                }

                text.Append(segment == SegmentFirstArc ? "CIRCULARSTRING (" : "(");
                Point(s, p, text);
                open = true;
            }
            else if (!open || segment is not (SegmentLine or SegmentArc))
            {
                return false;
            }

            for (var i = 1; i <= added; i++)
            {
                text.Append(", ");
                Point(s, p + i, text);
            }

            p += added;
        }

        if (open)
        {
            text.Append(')');
        }

        text.Append(')');
        return true;
    }

    private static void Point(Spatial s, int p, StringBuilder text)
    {
        text.Append(Number(s.X[p])).Append(' ').Append(Number(s.Y[p]));

        // A missing or NaN Z prints as NULL so that M keeps its position; a NaN M prints as NULL.
        if (s.Z is not null || s.M is not null)
        {
            text.Append(' ').Append(s.Z is null || double.IsNaN(s.Z[p]) ? "NULL" : Number(s.Z[p]));
            if (s.M is not null)
            {
                text.Append(' ').Append(double.IsNaN(s.M[p]) ? "NULL" : Number(s.M[p]));
            }
        }
    }

    private static string Number(double d)
    {
        var culture = CultureInfo.InvariantCulture;
        // G15 is kept when it parses back to the same double, otherwise G17 is used. For example,
        // 0.1 prints "0.1", while 0.1 + 0.2 prints "0.30000000000000004".
        var shortest = d.ToString("G15", culture);
        return double.Parse(shortest, culture) == d ? shortest : d.ToString("G17", culture);
    }

    /// <summary>Decoded geometry/geography store coordinates as packed CLR doubles.</summary>
    private sealed class Spatial
    {
        /// <summary>
        /// X and Y are parallel point arrays; Z and M are null when the header flags leave them
        /// out.
        /// </summary>
        public required double[] X;
        public required double[] Y;
        public double[]? Z;
        public double[]? M;
        /// <summary>
        /// Figure offsets index the point arrays. Shapes hold a parent index, a first figure index
        /// (-1 when there is none) and a type byte.
        /// </summary>
        public (byte Kind, int Offset)[] Figures = [];
        public (int Parent, int Figure, byte Type)[] Shapes = [];
        public byte[] Segments = [];
        public byte Version;
        /// <summary>
        /// Cursor into Segments, advanced by Composite.
        /// </summary>
        public int NextSegment;
    }
}
