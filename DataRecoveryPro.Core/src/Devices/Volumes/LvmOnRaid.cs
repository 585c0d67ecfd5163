/*
 * Parses LVM configuration text into a tree of LvmSection nodes whose items keep their file order.
 * Parse runs one Parser over the whole string. ParseBody reads `name { ... }` sections recursively
 * and reads `name = value` items, while Value reads quoted strings, flat lists and integers. A
 * syntax error, nesting deeper than 32, or going over an item, list or string limit sets Failed,
 * and Parse then returns null instead of the partial tree. LvmSection lookups return the first
 * item with a key, cast with `as`, so a value of another type reads as null.
 */
using System.Globalization;
using System.Text;

namespace DataRecoveryPro.Core.Devices.Volumes;

// LVM: machine generated dialect of LVM config

internal sealed class LvmSection
{
    /// <summary>
    /// Duplicate keys are kept in order, and Get and the typed lookups see only the first one.
    /// </summary>
    public List<KeyValuePair<string, object>> Items { get; } = [];

    public object? Get(string key)
    {
        foreach (KeyValuePair<string, object> item in Items)
        {
            if (item.Key == key)
            {
                return item.Value;
            }
        }

        return null;
    }

    public LvmSection? Section(string key)
    {
        return Get(key) as LvmSection;
    }

    public string? String(string key)
    {
        return Get(key) as string;
    }

    /// <summary>
    /// Numbers are stored as boxed long, so the pattern match unboxes them. A string, list or
    /// section under the key yields null.
    /// </summary>
    public long? Number(string key)
    {
        if (Get(key) is long number)
        {
            return number;
        }

        return null;
    }

    public List<object>? List(string key)
    {
        return Get(key) as List<object>;
    }

    /// <summary>
    /// Yields only nested sections, in file order, and skips plain values. Duplicate section names
    /// are yielded once per occurrence.
    /// </summary>
    public IEnumerable<KeyValuePair<string, LvmSection>> Sections()
    {
        foreach (KeyValuePair<string, object> item in Items)
        {
            if (item.Value is LvmSection section)
            {
                yield return new KeyValuePair<string, LvmSection>(item.Key, section);
            }
        }
    }

    /// <summary>
    /// Non-string list elements are skipped and the match ignores case, so ["READ", "write"] has
    /// flag "WRITE". A missing key or a non-list value gives false.
    /// </summary>
    public bool HasFlag(string key, string flag)
    {
        List<object>? list = List(key);

        if (list is null)
        {
            return false;
        }

        return list.OfType<string>().Any(f => string.Equals(f, flag, StringComparison.OrdinalIgnoreCase));
    }
}

internal static class LvmConfig
{
    private const int MaxDepth = 32;

    private const int MaxItems = 200_000;

    private const int MaxListItems = 100_000;

    public static LvmSection? Parse(string text)
    {
        Parser parser = new(text);
        // At top level, reaching the end of the text ends the parse normally, while a stray '}' is
        // an error.
        LvmSection root = parser.ParseBody(0, topLevel: true);

        return parser.Failed ? null : root;
    }

    private sealed class Parser
    {
        private readonly string _text;

        private int _pos;

        /// <summary>
        /// Shared by every recursive ParseBody call, so MaxItems bounds the items of the whole
        /// document, not of one section.
        /// </summary>
        private int _items;

        public Parser(string text)
        {
            _text = text;
        }

        public bool Failed { get; private set; }

        public LvmSection ParseBody(int depth, bool topLevel)
        {
            LvmSection section = new();

            // Sections nest at depth 1, 2 and so on, so a 33rd level of braces fails.
            if (depth > MaxDepth)
            {
                Failed = true;
                return section;
            }

            while (!Failed)
            {
                SkipSpace();

                if (_pos >= _text.Length)
                {
                    // End of text inside a nested section means a closing brace is missing.
                    if (!topLevel)
                    {
                        Failed = true;
                    }

                    break;
                }

                if (_text[_pos] == '}')
                {
                    if (topLevel)
                    {
                        Failed = true;
                    }
                    else
                    {
                        _pos++;
                    }

                    break;
                }

                string name = Identifier();

                if (name.Length == 0)
                {
                    Failed = true;
                    break;
                }

                // The item is counted before its value is parsed, so failed items also count.
                if (++_items > MaxItems)
                {
                    Failed = true;
                    break;
                }

                SkipSpace();

                if (_pos >= _text.Length)
                {
                    Failed = true;
                    break;
                }

                if (_text[_pos] == '{')
                {
                    _pos++;
                    // The recursive call consumes input through its own closing '}'.
                    section.Items.Add(new KeyValuePair<string, object>(name, ParseBody(depth + 1, topLevel: false)));
                }
                else if (_text[_pos] == '=')
                {
                    _pos++;

                    object? value = Value(allowList: true);

                    if (value is null)
                    {
                        Failed = true;
                        break;
                    }

                    section.Items.Add(new KeyValuePair<string, object>(name, value));
                }
                else
                {
                    Failed = true;
                    break;
                }
            }

            return section;
        }

        private object? Value(bool allowList)
        {
            SkipSpace();

            if (_pos >= _text.Length)
            {
                return null;
            }

            char current = _text[_pos];

            if (current == '"')
            {
                return QuotedString();
            }

            // Elements are parsed with allowList false, so a nested list returns null and fails
            // the whole item.
            if (current == '[' && allowList)
            {
                _pos++;
                List<object> list = [];

                while (true)
                {
                    SkipSpace();

                    if (_pos >= _text.Length)
                    {
                        return null;
                    }

                    if (_text[_pos] == ']')
                    {
                        _pos++;
                        return list;
                    }

                    // A comma must separate elements, and a ']' right after a comma is accepted,
                    // so [1,2,] yields two elements. A leading comma fails, because ',' is not a
                    // value.
                    if (list.Count > 0)
                    {
                        if (_text[_pos] != ',')
                        {
                            return null;
                        }

                        _pos++;
                        SkipSpace();

                        if (_pos < _text.Length && _text[_pos] == ']')
                        {
                            _pos++;
                            return list;
                        }
                    }

                    object? element = Value(allowList: false);

                    // The check runs before Add, so a list holds at most 100,000 elements.
                    if (element is null || list.Count >= MaxListItems)
                    {
                        return null;
                    }

                    list.Add(element);
                }
            }

            // Takes a sign, digits and dots, then drops everything from the first dot. For
            // example, "12.7" gives 12, "-3.9" gives -3 and "1.2.3" gives 1. A lone "-" or a value
            // that overflows long fails TryParse and becomes 0 instead of an error.
            if (current == '-' || char.IsAsciiDigit(current))
            {
                int start = _pos;

                _pos++;

                while (_pos < _text.Length && (char.IsAsciiDigit(_text[_pos]) || _text[_pos] == '.'))
                {
                    _pos++;
                }

                string token = _text[start.._pos];

                int dot = token.IndexOf('.');

                if (dot >= 0)
                {
                    token = token[..dot];
                }

                return long.TryParse(token, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long number)
                    ? number
                    : 0L;
            }

            return null;
        }

        private string? QuotedString()
        {
            // Skips the opening quote.
            _pos++;

            StringBuilder text = new();

            while (_pos < _text.Length)
            {
                char current = _text[_pos++];

                if (current == '"')
                {
                    return text.ToString();
                }

                // A backslash makes the next character literal, so \" gives a quote and \n gives
                // the letter n. A backslash as the last character is appended as itself, and the
                // string then ends unterminated.
                if (current == '\\' && _pos < _text.Length)
                {
                    current = _text[_pos++];
                }

                // The length is checked before the append, so up to 1,048,577 characters are kept
                // before the string is rejected.
                if (text.Length > 1_048_576)
                {
                    return null;
                }

                text.Append(current);
            }

            // The text ended before the closing quote.
            return null;
        }

        private string Identifier()
        {
            int start = _pos;

            // Returns an empty string when the next character is not a letter, digit, '_', '-',
            // '+' or '.', and ParseBody treats that as failure.
            while (_pos < _text.Length
                && (char.IsAsciiLetterOrDigit(_text[_pos])
                    || _text[_pos] is '_' or '-' or '+' or '.'))
            {
                _pos++;
            }

            return _text[start.._pos];
        }

        private void SkipSpace()
        {
            while (_pos < _text.Length)
            {
                char current = _text[_pos];

                // SkipSpace runs only between tokens, so a '#' inside a quoted string is never
                // taken as a comment.
                if (current == '#')
                {
                    // LVM config comments run to end of the line

                    while (_pos < _text.Length && _text[_pos] != '\n')
                    {
                        _pos++;
                    }
                }
                else if (char.IsWhiteSpace(current) || current == '\0')
                {
                    // NUL characters are skipped like whitespace, so trailing zeros after the text
                    // still end the parse cleanly at top level.
                    _pos++;
                }
                else
                {
                    break;
                }
            }
        }
    }
}
