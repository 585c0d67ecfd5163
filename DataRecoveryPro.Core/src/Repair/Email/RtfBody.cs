namespace DataRecoveryPro.Core.Repair.Email;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

/// <summary>
/// Turning an RTF body into text.
///
/// Bytes written as \'XX are collected and decoded by the codepage the body
/// names (\ansicpg), so \'e9 or \'93 reads as the printed character.
///
/// Where a character has both a \uN and a fallback after it, the \uN is what
/// is printed and the fallback (as many characters as \uc says) is skipped.
///
/// An RTF body that wraps HTML (\fromhtml) keeps its \htmltag groups and
/// leaves out its \htmlrtf ones.
///
/// Nothing is discarded because one part of it is wrong.
/// </summary>
internal static class RtfBody
{
    /// <summary>
    /// A body that names no codepage is read as Windows-1252.
    /// </summary>
    public static string Extract(byte[] rtfBytes, out bool html)
    {
        // Latin-1 maps every byte to the char with the same value, so casting a char back to byte
        // below gives the original byte.
        var text = Encoding.Latin1.GetString(rtfBytes);
        html = IsHtml(text);

        var output = new StringBuilder(text.Length / 2);
        // Single bytes wait here so a multi-byte codepage can decode a run of \'XX together;
        // anything appended directly must first call Flush.
        var pending = new List<byte>(); // single bytes awaiting the codepage
        var codepage = 1252;
        var stack = new Stack<(bool Skip, bool Html, bool HtmlTag, int Uc)>();
        var st = (Skip: false, Html: false, HtmlTag: false, Uc: 1);
        var inStar = false;       // the next destination follows \*
        var ucPending = 0;        // fallback characters a \u still has to skip

        var wantHtml = html;

        void Flush()
        {
            if (pending.Count == 0) return;
            output.Append(PstText.EncodingOf(codepage).GetString(pending.ToArray()));
            pending.Clear();
        }

        // In an HTML-wrapping body an \htmltag group shows even inside a skipped one, and \htmlrtf
        // text is hidden; otherwise only skipped destinations are hidden.
        bool Visible() => wantHtml ? (st.HtmlTag || !st.Skip && !st.Html) : !st.Skip;

        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            switch (c)
            {
                case '{':
                    // Beyond 512 levels braces are not pushed, which bounds the stack; the
                    // matching closing braces then pop outer states early.
                    if (stack.Count <= 512)
                    {
                        stack.Push(st);
                        inStar = false;
                    }
                    continue;

                case '}':
                    if (stack.Count > 0) st = stack.Pop();
                    ucPending = 0;
                    continue;

                case '\n' or '\r':
                    continue;

                case not '\\':
                    if (ucPending > 0)
                    {
                        ucPending--;
                        continue;
                    }
                    if (Visible()) pending.Add((byte)c);
                    continue;
            }

            // c == '\\'
            if (i + 1 >= text.Length) break;
            var next = text[i + 1];

            // \' | \~ | \- | \_ : control symbols.
            if (!char.IsAsciiLetter(next))
            {
                i++;
                switch (next)
                {
                    case '-': continue;
                    case '\'':
                        // "The two hex digits SHOULD be valid": exactly two.
                        if (i + 2 >= text.Length || !byte.TryParse(
                                text.AsSpan(i + 1, 2), NumberStyles.HexNumber, null, out var b))
                        {
                            continue;
                        }
                        i += 2;
                        if (ucPending > 0) { ucPending--; continue; }
                        if (!Visible()) continue;
                        pending.Add(b);
                        continue;
                    case '*':
                        inStar = true;
                        continue;
                    // \~ is a non-breaking space, \_ a non-breaking hyphen.
                    case '~':
                        if (!Visible()) continue;
                        Flush();
                        output.Append('\u00A0');
                        continue;
                    case '_':
                        if (!Visible()) continue;
                        Flush();
                        output.Append('-');
                        continue;
                    default: // \\ \{ \}
                        if (!Visible()) continue;
                        pending.Add((byte)next);
                        continue;
                }
            }

            // Control word: letters, then an optional signed decimal, then one space.
            var nameStart = i + 1;
            var j = nameStart;
            // A control word name is cut at 32 letters.
            while (j < text.Length && char.IsAsciiLetter(text[j]) && j - i < 32)
            {
                j++;
            }
            var name = text[nameStart..j];

            int? param = null;
            var digitsEnd = j;
            if (digitsEnd < text.Length && (text[digitsEnd] == '-' || char.IsAsciiDigit(text[digitsEnd])))
            {
                var k = digitsEnd;
                digitsEnd++;
                // At most 10 characters are read as the parameter; a value out of int range leaves
                // it null.
                while (digitsEnd < text.Length && char.IsAsciiDigit(text[digitsEnd]) && digitsEnd - k < 10)
                {
                    digitsEnd++;
                }
                if (int.TryParse(text.AsSpan(k, digitsEnd - k), out var n)) param = n;
            }
            // Exactly one delimiting space swallowed; every other delimiter
            // keeps its meaning and is reprocessed on the next pass.
            if (digitsEnd < text.Length && text[digitsEnd] == ' ') digitsEnd++;
            // The loop's i++ then lands on the first character after the control word.
            i = digitsEnd - 1;

            var star = inStar;
            inStar = false;

            switch (name)
            {
                case "ansicpg":
                    if (param is > 0) codepage = param.Value;
                    continue;

                case "htmltag":
                    st.HtmlTag = true;
                    st.Skip = false;
                    continue;

                case "htmlrtf": // \htmlrtf0 is what closes it
                    // A bare \htmlrtf has no parameter, which is not 0, so it turns hiding on.
                    st.Html = param != 0;
                    continue;

                case "uc":
                    st.Uc = Math.Clamp(param ?? 1, 0, 8);
                    continue;

                case "u":
                {
                    // What follows \uN is its fallback; the state's \uc says
                    // how many characters of it to skip.
                    if (param is { } cp && Visible())
                    {
                        Flush();
                        output.Append((char)(cp < 0 ? cp + 65536 : cp));
                    }
                    ucPending = st.Uc;
                    continue;
                }

                case "par" or "line" when Visible():
                    Flush(); output.Append("\r\n");
                    continue;
                case "tab" when Visible():
                    Flush(); output.Append('\t');
                    continue;
                case "emdash" when Visible(): Flush(); output.Append('—'); continue;
                case "endash" when Visible(): Flush(); output.Append('–'); continue;
                case "bullet" when Visible(): Flush(); output.Append('•'); continue;
                case "lquote" when Visible(): Flush(); output.Append('‘'); continue;
                case "rquote" when Visible(): Flush(); output.Append('’'); continue;
                case "ldblquote" when Visible(): Flush(); output.Append('“'); continue;
                case "rdblquote" when Visible(): Flush(); output.Append('”'); continue;
            }

            // Any unknown destination after \* is skipped as a whole group.
            if (Skipped.Contains(name) || star)
            {
                // Inside an \htmltag group only \mhtmltag starts a skipped destination.
                if (!st.HtmlTag || name == "mhtmltag")
                {
                    st.Skip = true;
                    st.HtmlTag = false;
                }
            }
        }

        Flush();
        return output.ToString();
    }

    // ------------------------------------------------------------ detection

    // Only the first 1024 characters are examined.
    public static bool IsHtml(string rtf) =>
        rtf.AsSpan(0, Math.Min(rtf.Length, 1024)).IndexOf(@"\fromhtml", StringComparison.Ordinal) >= 0;

    /// <summary>Destinations whose entire group is not body text.</summary>
    private static readonly HashSet<string> Skipped = new(StringComparer.Ordinal)
    {
        "fonttbl", "colortbl", "stylesheet", "info", "pict", "object", "header", "footer",
        "headerl", "headerr", "footerl", "footerr", "listtable", "listoverridetable",
        "rsidtbl", "generator", "xmlnstbl", "themedata", "colorschememapping", "latentstyles",
        "datastore", "mmathPr", "fldinst", "filetbl", "revtbl", "pgdsctbl", "mhtmltag",
        "bkmkstart", "bkmkend", "userprops",
    };
}
