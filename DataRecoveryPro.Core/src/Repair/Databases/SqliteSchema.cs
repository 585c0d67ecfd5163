using System.Text;

namespace DataRecoveryPro.Core.Repair.Databases;

/// <summary>
/// Hand-rolled SQL tokenizer plus the small amount of CREATE TABLE parsing SQLite
/// repair needs. The scanner understands SQLite lexing (quoted identifiers,
/// comments, $-parameters) so a comma or parenthesis inside a default expression
/// can never split a table scan wrongly.
/// </summary>
internal static class SqliteSchema
{
    private static readonly string[] ColumnConstraintStarts =
        ["CONSTRAINT", "PRIMARY", "NOT", "NULL", "UNIQUE", "CHECK", "DEFAULT", "COLLATE", "REFERENCES", "GENERATED", "AS"];

    private static readonly string[] TableConstraintStarts =
        ["CONSTRAINT", "PRIMARY", "UNIQUE", "CHECK", "FOREIGN"];

    /// <summary>Quote a name for use in relaxed schema text or a template query.</summary>
    public static string Quote(string name) => $"\"{name.Replace("\"", "\"\"")}\"";

    private static List<Token>? Tokenize(string sql)
    {
        var tokens = new List<Token>();
        var i = 0;
        while (i < sql.Length)
        {
            // This caps the work on damaged input; once the cap is passed the statement is treated
            // as unparseable.
            if (tokens.Count > 100000)
            {
                return null;
            }

            var c = sql[i];
            if (char.IsWhiteSpace(c))
            {
                i++;
            }
            else if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
            {
                // A line comment runs to the newline. If there is none, it runs to the end of the
                // text.
                var nl = sql.IndexOf('\n', i);
                i = nl < 0 ? sql.Length : nl + 1;
            }
            else if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
            {
                // An unclosed block comment swallows the rest of the text rather than failing.
                var end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = end < 0 ? sql.Length : end + 2;
            }
            else if (c is '"' or '\'' or '`')
            {
                var start = i;
                i++;
                while (i < sql.Length)
                {
                    if (sql[i] == c)
                    {
                        // A doubled delimiter is an escaped quote. For example, 'it''s' is one
                        // token.
                        if (i + 1 < sql.Length && sql[i + 1] == c)
                        {
                            i += 2; // doubled quote escape
                        }
                        else
                        {
                            break;
                        }
                    }
                    else
                    {
                        i++;
                    }
                }

                // If the closing quote is never found, the whole statement is rejected.
                if (i >= sql.Length)
                {
                    return null; // unterminated literal: structurally bad
                }

                i++;
                // Single-quoted text becomes a String token. The other quote styles become Quoted
                // identifiers. Both can still serve as names through Identifier.
                tokens.Add(new Token(c == '\'' ? TokenKind.String : TokenKind.Quoted, sql[start..i], start, i));
            }
            else if (c == '[')
            {
                var start = i;
                // Bracket identifiers have no escape, so the first ']' ends them.
                var end = sql.IndexOf(']', i);
                if (end < 0)
                {
                    return null;
                }

                i = end + 1;
                tokens.Add(new Token(TokenKind.Quoted, sql[start..i], start, i));
            }
            else if (char.IsLetter(c) || c == '_' || c > 127)
            {
                var start = i;
                // '$' and non-ASCII characters may continue a word after its first character.
                while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] is '$' or '_' || sql[i] > 127))
                {
                    i++;
                }

                tokens.Add(new Token(TokenKind.Word, sql[start..i], start, i));
            }
            else if (char.IsDigit(c) || (c == '.' && i + 1 < sql.Length && char.IsDigit(sql[i + 1])))
            {
                var start = i;
                // A sign is part of the number only right after E or e. For example, "1e-5" is one
                // token, while "1-5" is three.
                while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] == '.' || (sql[i] is '+' or '-' && (sql[i - 1] is 'E' or 'e'))))
                {
                    i++;
                }

                tokens.Add(new Token(TokenKind.Number, sql[start..i], start, i));
            }
            else
            {
                // Any other character becomes a single-character punctuation token.
                i++;
                tokens.Add(new Token(TokenKind.Punct, sql[(i - 1)..i], i - 1, i));
            }
        }

        return tokens;
    }

    /// <summary>
    /// Parse a plain (non-virtual) CREATE TABLE statement into a definition.
    /// Returns null when the text is not a recognizable table definition.
    /// </summary>
    public static SqlTableDefinition? ParseTable(string sql)
    {
        var tokens = Tokenize(sql);
        // The shortest statement accepted is five tokens, as in "CREATE TABLE t ( )".
        if (tokens is not { Count: >= 5 })
        {
            return null;
        }

        var position = 0;
        if (!tokens[position++].Is("CREATE"))
        {
            return null;
        }

        if (tokens[position].Is("TEMP") || tokens[position].Is("TEMPORARY"))
        {
            position++;
        }

        if (!tokens[position++].Is("TABLE"))
        {
            return null;
        }

        if (position + 2 < tokens.Count && tokens[position].Is("IF") && tokens[position + 1].Is("NOT") && tokens[position + 2].Is("EXISTS"))
        {
            position += 3;
        }

        if (position >= tokens.Count)
        {
            return null;
        }

        // Accept (and drop) a schema qualifier.
        var table = tokens[position++].Identifier;
        // A schema qualifier is dropped, so "main.t" yields t.
        if (position + 1 < tokens.Count && tokens[position].IsPunct('.'))
        {
            table = tokens[position + 1].Identifier;
            position += 2;
        }

        if (position >= tokens.Count || !tokens[position].IsPunct('('))
        {
            return null;
        }

        position++;
        var groups = new List<(int From, int To)>();
        var depth = 0;
        var start = position;
        var bodyEnd = -1;
        // Commas and the closing parenthesis only count at depth 0. A comma inside "DEFAULT (1,2)"
        // or "CHECK(x IN (1,2))" does not split the column.
        for (var scan = position; scan < tokens.Count; scan++)
        {
            if (tokens[scan].IsPunct('('))
            {
                depth++;
                continue;
            }

            if (tokens[scan].IsPunct(')'))
            {
                if (depth == 0)
                {
                    groups.Add((start, scan));
                    bodyEnd = scan;
                    break;
                }

                depth--;
            }
            else if (depth == 0 && tokens[scan].IsPunct(','))
            {
                groups.Add((start, scan));
                start = scan + 1;
            }
        }

        // If the body's closing parenthesis is never reached, the statement is cut short and is
        // not parsed.
        if (bodyEnd < 0 || groups.Count == 0)
        {
            return null;
        }

        var withoutRowid = false;
        // WITHOUT ROWID is looked for anywhere after the closing parenthesis of the body, so it is
        // found even when other table options come before it.
        for (var scan = bodyEnd + 1; scan + 1 < tokens.Count; scan++)
        {
            if (tokens[scan].Is("WITHOUT") && tokens[scan + 1].Is("ROWID"))
            {
                withoutRowid = true;
            }
        }

        var columns = new List<ParsedColumn>();
        // Source text of kept table constraints (source order); the flag marks a
        // table-level PRIMARY KEY.
        var tableConstraints = new List<(string Text, bool FlagsRelax)>();
        var tablePk = new List<string>();
        var relaxed = false;
        var autoincrement = false;

        foreach (var (from, to) in groups)
        {
            // An empty group comes from a stray comma, such as in "(a,)" or "(,a)", and the whole
            // statement is rejected.
            if (from >= to)
            {
                return null;
            }

            // A group opening with a constraint keyword is a table constraint unless
            // that keyword is really a column name.
            var isTableConstraint = TableConstraintStarts.Any(k => tokens[from].Is(k)) && !IsColumnStart(tokens, from, to);
            if (isTableConstraint)
            {
                var offset = from;
                if (tokens[offset].Is("CONSTRAINT"))
                {
                    // This skips CONSTRAINT and the name that follows it, so offset points at the
                    // constraint keyword itself.
                    offset += 2;
                }

                if (offset < to && tokens[offset].Is("PRIMARY"))
                {
                    var keyParen = IndexOfPunct(tokens, offset, to, '(');
                    if (keyParen >= 0)
                    {
                        var expectName = true;
                        var keyIndex = keyParen + 1;
                        while (keyIndex < to && !tokens[keyIndex].IsPunct(')'))
                        {
                            if (tokens[keyIndex].IsPunct(','))
                            {
                                expectName = true;
                            }
                            else
                            {
                                // Only the first word of each comma-separated key term is taken as
                                // the column name. For "a COLLATE NOCASE DESC, b" the names are a
                                // and b.
                                if (expectName && tokens[keyIndex].Kind is TokenKind.Word or TokenKind.Quoted or TokenKind.String)
                                {
                                    tablePk.Add(tokens[keyIndex].Identifier);
                                }

                                expectName = false;
                            }

                            keyIndex++;
                        }
                    }

                    tableConstraints.Add((Text(sql, tokens, from, to), true));
                    continue;
                }

                // UNIQUE / CHECK constraints are dropped, which relaxes the schema.
                if (offset < to && (tokens[offset].Is("UNIQUE") || tokens[offset].Is("CHECK")))
                {
                    relaxed = true;
                    continue;
                }

                tableConstraints.Add((Text(sql, tokens, from, to), false));
                continue;
            }

            columns.Add(ParseColumn(sql, tokens, from, to, ref relaxed, ref autoincrement));
        }

        if (columns.Count == 0)
        {
            return null;
        }

        // Does the key satisfy SQLite rowid alias rules (single key on a column
        // whose declared type is exactly INTEGER and that is not DESC)?
        var alias = -1;
        // A table-level PRIMARY KEY counts as one key however many columns it lists, so a single
        // column-level key plus any table-level key gives two and rules out a rowid alias.
        var pkCount = columns.Count(c => c.PrimaryKey) + (tablePk.Count > 0 ? 1 : 0);
        if (!withoutRowid && pkCount == 1)
        {
            var index = columns.FindIndex(c => c.PrimaryKey);
            if (index >= 0 && IsInteger(columns[index].Type) && !columns[index].Descending)
            {
                alias = index;
            }

            // Also catch "CREATE TABLE ...(a INTEGER, PRIMARY KEY(a))"
            if (tablePk.Count == 1)
            {
                var match = columns.FindIndex(c => c.Name.Equals(tablePk[0], StringComparison.OrdinalIgnoreCase));
                if (match >= 0 && IsInteger(columns[match].Type))
                {
                    alias = match;
                }
            }
        }

        // Primary-key column ordinals (for the WITHOUT ROWID rebuild).
        var pk = new List<int>();
        // Table-level key names that match no column are ignored.
        foreach (var name in tablePk)
        {
            var match = columns.FindIndex(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (match >= 0)
            {
                pk.Add(match);
            }
        }

        if (pk.Count == 0)
        {
            // Fall back to column-level PRIMARY KEY declarations.
            pk.AddRange(Enumerable.Range(0, columns.Count).Where(i => columns[i].PrimaryKey));
        }

        // Any key that is not the rowid alias is dropped from the relaxed text, so its uniqueness
        // is no longer enforced and the schema counts as relaxed.
        if (pk.Count > 0 && alias < 0)
        {
            relaxed = true;
        }

        // AUTOINCREMENT is only kept when the key is a rowid alias; on any other key it is
        // ignored.
        if (alias < 0)
        {
            autoincrement = false;
        }

        var relaxedSql = new List<string>();
        for (var i = 0; i < columns.Count; i++)
        {
            // Only the rowid alias keeps its PRIMARY KEY clause.
            var key = i == alias ? columns[i].KeyText : null;
            // The rowid alias gets its PRIMARY KEY clause back, added after the column's other
            // kept clauses.
            relaxedSql.Add(key is null ? columns[i].Text : $"{columns[i].Text} {key}");
        }

        foreach (var (constraintText, flagsRelax) in tableConstraints)
        {
            // A table-level PRIMARY KEY survives only when it names the rowid alias.
            // Kept otherwise, it would enforce "one row per key" and silently discard
            // divergent rows sharing a key.
            if (flagsRelax && !(alias >= 0 && tablePk.Count == 1))
            {
                continue;
            }

            relaxedSql.Add(constraintText);
        }

        return new SqlTableDefinition
        {
            Name = table,
            Columns = columns.Select((c, i) => new SqliteColumn(c.Name, c.Type, c.Stored, i == alias)).ToList(),
            WithoutRowid = withoutRowid,
            PrimaryKey = pk,
            RelaxedSql = $"CREATE TABLE {Quote(table)}({string.Join(", ", relaxedSql)})",
            ConstraintsRelaxed = relaxed || withoutRowid,
            Autoincrement = autoincrement,
        };
    }

    private static bool IsInteger(string type) => type.Trim().Equals("INTEGER", StringComparison.OrdinalIgnoreCase);

    private static ParsedColumn ParseColumn(string sql, List<Token> tokens, int from, int to, ref bool relaxed, ref bool autoincrement)
    {
        var name = tokens[from].Identifier;

        // Find the end of the type: figure out where the column constraint part
        // begins and strip it.
        var typeStart = from + 1;
        var depth = 0;
        while (typeStart < to)
        {
            // The type ends at the first constraint keyword that is not inside parentheses. For
            // example, "VARCHAR(10) NOT NULL" gives the type "VARCHAR(10)". If the column has no
            // type, the type is empty.
            if (depth == 0 && tokens[typeStart].Kind == TokenKind.Word && ColumnConstraintStarts.Any(s => tokens[typeStart].Is(s)))
            {
                break;
            }

            if (tokens[typeStart].IsPunct('('))
            {
                depth++;
            }
            else if (tokens[typeStart].IsPunct(')'))
            {
                depth--;
            }

            typeStart++;
        }

        var type = Text(sql, tokens, from + 1, typeStart);

        // Split the rest on top-level constraint words: everything after the type is
        // an optional sequence of column constraints in source order.
        var groups = new List<(int From, int To)>();
        var groupStart = typeStart;
        depth = 0;
        for (var i = typeStart; i < to; i++)
        {
            if (tokens[i].IsPunct('('))
            {
                depth++;
            }
            else if (tokens[i].IsPunct(')'))
            {
                depth--;
            }

            // The token that opens a clause is never treated as a split point. Without this check
            // each group would be empty.
            if (i != groupStart && depth == 0 && tokens[i].Kind == TokenKind.Word)
            {
                var startsConstraint = ColumnConstraintStarts.Any(s => tokens[i].Is(s));

                // NULL after NOT, SET or DEFAULT continues the current clause.
                if (tokens[i].Is("NULL") && (tokens[i - 1].Is("NOT") || tokens[i - 1].Is("SET") || tokens[i - 1].Is("DEFAULT")))
                {
                    startsConstraint = false;
                }

                // NOT that is not followed by NULL stays inside the current clause. This keeps a
                // clause such as "REFERENCES p NOT DEFERRABLE" in one piece.
                if (tokens[i].Is("NOT") && (i + 1 >= to || !tokens[i + 1].Is("NULL")))
                {
                    startsConstraint = false;
                }

                // AS continues a GENERATED ALWAYS clause.
                if (tokens[i].Is("AS") && tokens[groupStart].Is("GENERATED"))
                {
                    startsConstraint = false;
                }

                // The name right after CONSTRAINT never starts a new constraint.
                if (tokens[groupStart].Is("CONSTRAINT") && i == groupStart + 1)
                {
                    startsConstraint = false;
                }

                if (startsConstraint)
                {
                    groups.Add((groupStart, i));
                    groupStart = i;
                }
            }
        }

        if (groupStart < to)
        {
            groups.Add((groupStart, to));
        }

        // The normalized text starts as the name plus the type. Only the clauses that reach the
        // else branch are added, so PRIMARY KEY, UNIQUE, CHECK and NOT NULL are left out.
        var normalized = new StringBuilder(Text(sql, tokens, from, typeStart));
        string? keyText = null;
        var primaryKey = false;
        var descending = false;
        var stored = true;
        (int From, int To)? pendingName = null;

        foreach (var (groupFrom, groupTo) in groups)
        {
            var first = tokens[groupFrom];
            if (first.Is("CONSTRAINT"))
            {
                // A CONSTRAINT name is held back and written in front of the next clause, so
                // "CONSTRAINT c DEFAULT 0" stays together. If that next clause is dropped, the
                // name is dropped with it.
                pendingName = (groupFrom, groupTo);
                continue;
            }

            var prefix = pendingName is { } n ? Text(sql, tokens, n.From, n.To) + " " : "";
            var text = prefix + Text(sql, tokens, groupFrom, groupTo);
            pendingName = null;

            if (first.Is("PRIMARY"))
            {
                primaryKey = true;
                for (var i = groupFrom; i < groupTo; i++)
                {
                    if (tokens[i].Is("DESC"))
                    {
                        descending = true;
                    }

                    if (tokens[i].Is("AUTOINCREMENT"))
                    {
                        autoincrement = true;
                    }
                }

                keyText = text;
            }
            else if (first.Is("UNIQUE") || first.Is("CHECK") || first.Is("NOT"))
            {
                // UNIQUE, CHECK and NOT NULL constraints are dropped on relax.
                relaxed = true;
            }
            else
            {
                // A generated column is virtual unless STORED appears in its clause. A bare "AS
                // (expr)" counts as generated as well.
                if (first.Is("GENERATED") || first.Is("AS"))
                {
                    stored = false;
                    for (var i = groupFrom; i < groupTo; i++)
                    {
                        if (tokens[i].Is("STORED"))
                        {
                            stored = true;
                        }
                    }
                }

                normalized.Append(' ').Append(text);
            }
        }

        return new ParsedColumn(name, type, stored, primaryKey, descending, normalized.ToString(), keyText);
    }

    /// <summary>
    /// Does a column definition really start at this position, or is it a reserved
    /// word being used as a column name ("union text", "check int")?
    /// </summary>
    private static bool IsColumnStart(List<Token> tokens, int from, int to)
    {
        var first = tokens[from];
        if (first.Is("CONSTRAINT"))
        {
            return false;
        }

        if (first.Is("PRIMARY"))
        {
            // "PRIMARY KEY" starts a table constraint, while "primary text" is a column named
            // primary. UNIQUE and CHECK count as table constraints only when an opening
            // parenthesis follows them.
            return from + 1 >= to || !tokens[from + 1].Is("KEY");
        }

        if (first.Is("UNIQUE") || first.Is("CHECK"))
        {
            return from + 1 >= to || !tokens[from + 1].IsPunct('(');
        }

        if (first.Is("FOREIGN"))
        {
            return from + 1 >= to || !tokens[from + 1].Is("KEY");
        }

        return true;
    }

    private static int IndexOfPunct(List<Token> tokens, int from, int to, char c)
    {
        for (var i = from; i < to; i++)
        {
            if (tokens[i].IsPunct(c))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// This returns the original source slice, including its inner spacing and comments, from the
    /// first token's start to the last token's end. It returns an empty string when the range is
    /// empty.
    /// </summary>
    private static string Text(string sql, List<Token> tokens, int from, int to) =>
        from < to ? sql[tokens[from].Start..tokens[to - 1].End] : "";

    /// <summary>
    /// True when the statement looks like valid CREATE TABLE/VIEW structure (balanced
    /// parens, sensible shape). A fragment that merely resembles one is not enough to
    /// cherry-pick into a repaired schema.
    /// </summary>
    public static bool IsWellFormed(string sql)
    {
        var tokens = Tokenize(sql);
        if (tokens is not { Count: >= 3 } || !tokens[0].Is("CREATE"))
        {
            return false;
        }

        var depth = 0;
        foreach (var token in tokens)
        {
            if (token.IsPunct('('))
            {
                depth++;
            }
            else if (token.IsPunct(')') && --depth < 0)
            {
                return false;
            }
        }

        // Every opening parenthesis must be closed, and a closing parenthesis may never come
        // before its opening one. Input that does not tokenize, such as an unterminated quote, is
        // not well formed.
        return depth == 0;
    }

    /// <summary>Is this a CREATE VIRTUAL TABLE definition?</summary>
    public static bool IsVirtual(string sql)
    {
        var tokens = Tokenize(sql);
        // Statements that cannot be tokenized are never reported as virtual.
        return tokens is { Count: > 2 } && tokens[0].Is("CREATE") && tokens[1].Is("VIRTUAL");
    }

    /// <summary>
    /// Token shapes the scanner produces: bare words, quoted identifiers, string
    /// literals, numeric literals and single punctuation characters.
    /// </summary>
    private enum TokenKind
    {
        Word,
        Quoted,
        String,
        Number,
        Punct,
    }

    private readonly record struct Token(TokenKind Kind, string Text, int Start, int End)
    {
        public bool Is(string word) => Kind == TokenKind.Word && Text.Equals(word, StringComparison.OrdinalIgnoreCase);

        public bool IsPunct(char c) => Kind == TokenKind.Punct && Text.Length == 1 && Text[0] == c;

        /// <summary>The bare identifier value, with string/quoted delimiters stripped.</summary>
        public string Identifier => Kind switch
        {
            TokenKind.Quoted when Text.StartsWith('[') => Text[1..^1],
            TokenKind.Quoted or TokenKind.String => Text[1..^1].Replace(Text[0].ToString() + Text[0], Text[0].ToString()),
            _ => Text,
        };
    }

    private sealed record ParsedColumn(string Name, string Type, bool Stored, bool PrimaryKey, bool Descending, string Text, string? KeyText);
}
