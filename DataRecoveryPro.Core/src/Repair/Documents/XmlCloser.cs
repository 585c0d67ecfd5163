using System.Text;

namespace DataRecoveryPro.Core.Repair.Documents;

/// <summary>
/// Closes an XML document that stopped mid-stream. The scan walks tags, comments,
/// processing instructions, CDATA sections and a doctype in front of the root. It stops at
/// the first construct it cannot account for. That is a control character or an invalid
/// UTF-8 sequence in text or in an attribute value, a malformed or unterminated tag, an end
/// tag that does not match the open element, or non-space text after the root has closed.
///
/// <para>The text between tags is only checked for control characters and invalid UTF-8,
/// so stray characters there, such as a bare <c>&gt;</c>, are kept as they are.</para>
///
/// <para>At each complete construct inside the root, the offset and the elements still open
/// there are remembered. Once an element whose name is in the preferred set has been
/// completed, the latest such point is kept. Otherwise the latest point of any kind is kept.
/// The elements still open at the kept point are closed by appending their end tags.</para>
/// </summary>
internal static class XmlCloser
{
    /// <summary>How deep an unclosed fragment may be before the rest of the part is dropped as noise.</summary>
    private const int MaxDepth = 512;

    /// <summary>
    /// Where a scanned XML document can be cut, and what must be closed at that point.
    /// </summary>
    /// <param name="Whole">The document is complete and trailing bytes are ignored.</param>
    /// <param name="Keep">Byte length of the recoverable prefix.</param>
    /// <param name="Open">Elements still open at that point, outermost first, that the closers close.</param>
    /// <param name="Elements">The number of completed elements. When a preferred cut point was chosen, only preferred elements are counted.</param>
    /// <param name="Seen">The element names that were opened up to <paramref name="Keep"/>.</param>
    /// <param name="RootTag">The root start tag's own text, such as <c>&lt;plist version="1.0"&gt;</c>.</param>
    public sealed record Closing(bool Whole, int Keep, IReadOnlyList<string> Open, int Elements, IReadOnlySet<string> Seen, string RootTag = "")
    {
        /// <summary>The end tags that close <paramref name="Open"/>, in close order.</summary>
        /// <returns>
        /// For example, <c>"</w:t></w:r></w:p></w:ins></w:body></w:document>"</c>.
        /// </returns>
        public string Closers => string.Concat(Open.Reverse().Select(n => "</" + n + ">"));
    }

    /// <summary>Scans <paramref name="xml"/> and says where its last complete construct ends.</summary>
    /// <param name="xml">The document's bytes.</param>
    /// <param name="preferred">
    /// The element names whose completion is preferred as a cut point. An entry of the form
    /// <c>*:local</c> matches that local name under any prefix.
    /// </param>
    /// <returns>
    /// What can be kept, or null when nothing could be closed.
    /// </returns>
    public static Closing Find(ReadOnlySpan<byte> xml, IReadOnlySet<string> preferred)
    {
        var i = 0;
        // A UTF-8 byte order mark is skipped so the scan starts at the first markup byte; the kept
        // prefix still includes it because Keep counts from offset zero.
        if (xml.StartsWith(new byte[] { 0xEF, 0xBB, 0xBF }))
        {
            i = 3;
        }

        // A UTF-16 byte order mark means the bytes are not UTF-8, so the byte-level scan cannot
        // read them and nothing is closed.
        if (xml.Length >= 2 && ((xml[0] == 0xFF && xml[1] == 0xFE) || (xml[0] == 0xFE && xml[1] == 0xFF)))
        {
            return null;
        }

        Frame stack = null;
        var completed = 0;
        var root = "";

        // Each cut point holds the end offset, the frame chain open there and a count of completed
        // elements. An End of -1 means no point has been recorded yet.
        var deepest = (End: -1, Stack: (Frame)null, Elements: 0);
        var preferredBest = (End: -1, Stack: (Frame)null, Elements: 0);
        var anyCount = 0;

        var seen = new HashSet<string>(StringComparer.Ordinal);
        var preferredSeen = new HashSet<string>(StringComparer.Ordinal);
        // The names seen as of the latest mark, recorded while no preferred cut point exists.
        var seenAtAny = new HashSet<string>(StringComparer.Ordinal);

        // Records the latest cut point inside the root. While no preferred point exists it also
        // freezes a copy of the names seen so far, because later tags keep adding to the live set.
        void Mark(int bestStart)
        {
            // Outside the root there is nothing to close, so such points are never recorded.
            if (stack == null)
            {
                return;
            }

            deepest = (bestStart, stack, anyCount);
            if (preferredBest.End < 0)
            {
                var frozen = new HashSet<string>();
                foreach (var n in seen)
                {
                    frozen.Add(n);
                }
                seenAtAny = frozen;
            }
        }

        while (i < xml.Length)
        {
            // Everything up to the next '<' is text. It is checked before any tag, so a bad byte
            // in text ends the scan at the last recorded point.
            var lt = xml[i..].IndexOf((byte)'<');
            var next = lt < 0 ? xml.Length : i + lt;
            var gap = xml[i..next];
            var gapBad = FirstBadText(gap);
            if (gapBad >= 0)
            {
                break;
            }

            // Once the root has closed and been returned, this is reached only before any root,
            // when completed is still 0; the check guards text after a completed top-level
            // element.
            if (stack == null && completed > 0 && next > i)
            {
                var gap2 = xml[i..next];
                if (!IsSpace(gap2))
                {
                    break;
                }
            }

            // With no further '<' the remaining text cannot finish any construct, so scanning
            // stops.
            if (lt < 0)
            {
                break;
            }

            i = next;
            var rest = xml[i..];

            if (rest.StartsWith("<?"u8))
            {
                // An unterminated processing instruction or comment ends the scan; the partial
                // construct is not kept.
                var end = rest.IndexOf("?>"u8);
                if (end < 0)
                {
                    break;
                }

                i += end + 2;
                if (stack != null)
                {
                    Mark(i);
                }

                continue;
            }

            if (rest.StartsWith("<!--"u8))
            {
                var end = rest.IndexOf("-->"u8);
                if (end < 0)
                {
                    break;
                }

                i += end + 3;
                if (stack != null)
                {
                    Mark(i);
                }

                continue;
            }

            if (rest.StartsWith("<![CDATA["u8))
            {
                var end = rest.IndexOf("]]>"u8);
                // CDATA is allowed only inside the root, so one met before the root stops the
                // scan.
                if (end < 0 || stack == null)
                {
                    break;
                }

                i += end + 3;
                Mark(i);
                continue;
            }

            if (rest.StartsWith("<!"u8))
            {
                // A doctype is legal in front of the root only. Its internal subset is
                // skipped as a whole rather than being scanned as tags.
                if (stack != null)
                {
                    break;
                }

                // DoctypeEnd returns a length measured from the '<', so it adds straight to the
                // cursor.
                var dtd = DoctypeEnd(rest);
                if (dtd < 0)
                {
                    break;
                }

                i += dtd;
                continue;
            }

            var closing = rest.Length > 1 && rest[1] == '/';
            var cut = closing ? 2 : 1;
            var nameEnd = cut;
            while (nameEnd < rest.Length && IsNameByte(rest[nameEnd]))
            {
                nameEnd++;
            }

            // A name running to the end of the data means the tag was cut off, so it cannot be
            // kept.
            if (nameEnd == cut || nameEnd >= rest.Length)
            {
                break;
            }

            var name = Encoding.UTF8.GetString(rest[cut..nameEnd]);
            if (closing)
            {
                var at = nameEnd;

                // An end tag may carry whitespace between its name and '>', as in "</a >".
                while (at < rest.Length && (rest[at] is (byte)' ' or (byte)'\t' or (byte)'\r' or (byte)'\n'))
                {
                    at++;
                }

                // Only an end tag matching the innermost open element is accepted; any other stops
                // the scan, so the open stack always mirrors the kept prefix.
                if (at >= rest.Length || rest[at] != '>' || stack == null || stack.Name != name)
                {
                    break;
                }

                i += at + 1;

                stack = stack.Parent;
                // Closing the root means the document is whole; bytes after it are dropped by the
                // caller.
                if (stack == null)
                {
                    return new Closing(true, i, Array.Empty<string>(), Math.Max(preferredBest.Item3, anyCount), seen, root);
                }

                anyCount++;
                if (Prefers(preferred, name))
                {
                    // The frame chain is immutable, so storing the current parent is a snapshot
                    // that later pushes and pops do not change. Item3 counts preferred completions
                    // only.
                    preferredBest = (i, stack, preferredBest.Item3 + 1);
                    var copy = new HashSet<string>();
                    foreach (var n in seen)
                    {
                        copy.Add(n);
                    }
                    preferredSeen = copy;
                }
                Mark(i);
            }
            else
            {
                var tagEnd = TagEnd(rest, nameEnd, out var selfClosing);
                // A second top-level start tag, or nesting past MaxDepth, stops the scan at the
                // last recorded point.
                if (tagEnd < 0 || (stack == null && completed > 0) || (stack != null && stack.Depth >= MaxDepth))
                {
                    break;
                }

                i += tagEnd;
                seen.Add(name);

                if (selfClosing)
                {
                    if (stack == null)
                    {
                        // A self-closing root is a whole document on its own. The stored root text
                        // is capped at 4096 bytes.
                        return new Closing(true, i, Array.Empty<string>(), 0, seen, Encoding.UTF8.GetString(rest[..Math.Min(tagEnd, 4096)]));
                    }

                    anyCount++;
                    if (Prefers(preferred, name))
                    {
                        preferredBest = (i, stack, preferredBest.Item3 + 1);
                        var copy = new HashSet<string>();
                        foreach (var n in seen)
                        {
                            copy.Add(n);
                        }
                        preferredSeen = copy;
                    }
                    Mark(i);
                }
                else
                {
                    // Only the root start tag is kept as text.
                    if (stack == null)
                    {
                        root = Encoding.UTF8.GetString(rest[..Math.Min(tagEnd, 4096)]);
                    }
                    completed++;
                    // Depth counts from 1 at the root, so the MaxDepth check allows at most 512
                    // open elements.
                    stack = new Frame(stack, name, (stack?.Depth ?? 0) + 1);
                    Mark(i);
                }
            }
        }

        // A preferred point wins even when a later, deeper plain point exists.
        var best = preferredBest.Item1 >= 0 ? preferredBest : deepest;
        if (best.Item1 < 0 || best.Item2 == null)
        {
            return null;
        }

        var names = new List<string>();
        for (var frame = best.Item2; frame != null; frame = frame.Parent)
        {
            names.Add(frame.Name);
        }
        // Frames are read innermost first, so reversing gives the outermost-first order that
        // Closing.Open expects.
        names.Reverse();

        return new Closing(false, best.Item1, names, preferredBest.Item1 >= 0 ? best.Item3 : anyCount,
            preferredBest.Item1 >= 0 ? preferredSeen : seenAtAny, root);
    }

    /// <summary>
    /// Finds where complete XML ends and builds the repaired document. The repaired document
    /// is the kept prefix followed by the end tags that close whatever was still open there.
    /// </summary>
    /// <param name="xml">The document's bytes.</param>
    /// <param name="preferred">The preferred names that <see cref="Find"/> takes.</param>
    /// <param name="closing">What <see cref="Find"/> found, or null when nothing could be closed.</param>
    /// <param name="tail">
    /// Given the closing, returns the text to write after the kept prefix. When this is absent
    /// or returns null, <see cref="Closing.Closers"/> is written.
    /// </param>
    /// <returns>The completed document, or null when nothing could be closed.</returns>
    public static byte[] Close(byte[] xml, IReadOnlySet<string> preferred, out Closing closing, Func<Closing, string> tail = null)
    {
        closing = Find(xml, preferred);
        if (closing == null)
        {
            return null;
        }

        if (closing.Whole)
        {
            // A whole document is returned without the trailing bytes after the root.
            return xml[..closing.Keep];
        }

        var closers = Encoding.UTF8.GetBytes(tail?.Invoke(closing) ?? closing.Closers);
        var repaired = new byte[closing.Keep + closers.Length];
        xml.AsSpan(0, closing.Keep).CopyTo(repaired);
        closers.CopyTo(repaired, closing.Keep);
        return repaired;
    }

    /// <summary>
    /// True when <paramref name="name"/> is in <paramref name="preferred"/>, either directly or,
    /// for a <c>prefix:local</c> name, as <c>*:local</c>.
    /// </summary>
    private static bool Prefers(IReadOnlySet<string> preferred, string name)
    {
        if (preferred.Count == 0)
        {
            return false;
        }

        if (preferred.Contains(name))
        {
            return true;
        }

        var colon = name.IndexOf(':');
        // For "w:p" this looks up "*:p". A name with a leading colon has no prefix and matches
        // only directly.
        return colon > 0 && preferred.Contains("*:" + name[(colon + 1)..]);
    }

    /// <summary>Reads the rest of a tag's attributes; -1 when a byte in them is not XML.</summary>
    private static int TagEnd(ReadOnlySpan<byte> rest, int from, out bool selfClosing)
    {
        selfClosing = false;
        var i = from;
        while (i < rest.Length)
        {
            var b = rest[i];
            if (b == '>')
            {
                return i + 1;
            }

            if (b == '/')
            {
                if (i + 1 < rest.Length && rest[i + 1] == '>')
                {
                    selfClosing = true;
                    return i + 2;
                }

                // A '/' not followed by '>' is not valid inside a start tag.
                return -1;
            }

            if (b == '"' || b == '\'')
            {
                // The search starts after the opening quote and looks for the same quote byte, so
                // the other quote kind may appear inside the value.
                var close = rest[(i + 1)..].IndexOf(b);
                if (close < 0)
                {
                    return -1;
                }

                var value = rest.Slice(i + 1, close);
                if (value.IndexOf((byte)'<') >= 0 || FirstBadText(value) >= 0)
                {
                    return -1;
                }

                // Skips the opening quote, the value and the closing quote: close + 2 bytes.
                i += close + 2;
                continue;
            }

            // A '<' here means a new tag began before this one ended, which is how a cut-off tag
            // usually shows.
            if (b == '<' || b < 0x20 && b is not (9 or 10 or 13))
            {
                return -1;
            }

            i++;
        }

        return -1;
    }

    /// <summary>
    /// The end of the doctype at the cursor, or -1. Only a '>' at depth zero ends it, so a '>'
    /// inside an internal subset stays inside it.
    /// </summary>
    private static int DoctypeEnd(ReadOnlySpan<byte> rest)
    {
        var depth = 0;
        // Starts after "<!" since those two bytes are already known.
        for (var i = 2; i < rest.Length; i++)
        {
            if (rest[i] == '[')
            {
                depth++;
            }
            else if (rest[i] == ']')
            {
                depth--;
            }
            else if (rest[i] == '>' && depth <= 0)
            {
                return i + 1;
            }
        }

        return -1;
    }

    /// <summary>
    /// True when the byte can appear inside an XML name. Any byte at or above 0x80 is accepted,
    /// because XML allows non-ASCII name characters in UTF-8.
    /// </summary>
    private static bool IsNameByte(byte b)
    {
        return b >= 0x80 || char.IsAsciiLetterOrDigit((char)b) || b is (byte)'-' or (byte)'.' or (byte)':' or (byte)'_';
    }

    private static bool IsSpace(ReadOnlySpan<byte> text)
    {
        foreach (var b in text)
        {
            if (b != 9 && b != 10 && b != 13 && b != 32)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Index of the first byte in <paramref name="text"/> that XML does not allow where it sits.
    /// That is a C0 control other than TAB, CR or LF, or a UTF-8 sequence with an invalid lead
    /// byte, a missing continuation byte, or one cut off by the end of the text.
    /// Returns -1 when every byte is allowed.
    /// </summary>
    internal static int FirstBadText(ReadOnlySpan<byte> text)
    {
        for (var i = 0; i < text.Length; i++)
        {
            var b = text[i];
            if (b < 0x80)
            {
                if (b < 0x20 && b is not (9 or 10 or 13))
                {
                    return i;
                }

                continue;
            }

            // Lead bytes 0xC0, 0xC1 and 0xF5 and above are rejected as invalid. Overlong three-
            // and four-byte forms and surrogates are not checked here.
            var extra = b >= 0xF0 && b <= 0xF4 ? 3 : b >= 0xE0 && b < 0xF0 ? 2 : b >= 0xC2 && b < 0xE0 ? 1 : -1;
            // For example, lead byte 0xE2 needs two continuation bytes, so i + 2 must still be
            // inside the text.
            if (extra < 0 || i + extra >= text.Length)
            {
                return i;
            }

            for (var k = 1; k <= extra; k++)
            {
                if ((text[i + k] & 0xC0) != 0x80)
                {
                    return i;
                }
            }

            // Moves past the continuation bytes; the loop's increment then moves past the lead
            // byte.
            i += extra;
        }

        return -1;
    }

    /// <summary>An element that has opened but whose end tag has not been seen.</summary>
    private sealed record Frame(Frame Parent, string Name, int Depth);
}
