using System;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// Splits on semicolons outside quotes, comments and CASE/BEGIN ... END blocks. All other text is
/// copied through as is, and each statement is trimmed.
/// </summary>
public static class SqlTokenizer
{
    /// <summary>
    /// Splits a SQL string into statements on bare semicolons,
    /// respecting strings, comments and CASE/BEGIN ... END blocks.
    /// </summary>
    public static List<string> SplitStatements(string sql, bool keepTerminator = false)
    {
        // A null input throws. An empty string yields an empty list.
        if (sql == null) throw new ArgumentNullException(nameof(sql));

        List<string> statements = new List<string>();
        StringBuilder current = new StringBuilder(sql.Length);

        // Depth is the number of CASE and BEGIN seen minus the number of END seen. A semicolon
        // ends a statement only at depth 0. For example, in "CREATE TRIGGER t ... BEGIN x; END;"
        // depth is 1 at the first semicolon, so the whole text is one statement. A BEGIN or END
        // that starts a statement begins or ends a transaction and opens or closes no block.
        int depth = 0;
        int i = 0;
        while (i < sql.Length)
        {
            char ch = sql[i];

            // Single-quoted string literal
            if (ch == '\'')
            {
                ConsumeSingleQuoted(sql, ref i, current);
                continue;
            }

            // Double-quoted identifier
            if (ch == '"')
            {
                ConsumeDoubleQuoted(sql, ref i, current);
                continue;
            }

            // Line comment -- 
            if (ch == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
            {
                ConsumeLineComment(sql, ref i, current);
                continue;
            }

            // Block comment /* */
            if (ch == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
            {
                ConsumeBlockComment(sql, ref i, current);
                continue;
            }

            // CASE opens a nested block
            if (ch == 'C' && i + 3 < sql.Length && sql[i + 1] == 'A' && sql[i + 2] == 'S' && sql[i + 3] == 'E' && IsWholeWord(sql, i, 4))
            {
                // Only uppercase letters match, compared character by character, and only as a
                // whole word. The bound needs at least one character after "CASE".
                depth++;
                current.Append("CASE");
                i += 4;
                continue;
            }

            // BEGIN opens a nested block
            if (ch == 'B' && i + 4 < sql.Length && sql[i + 1] == 'E' && sql[i + 2] == 'G' && sql[i + 3] == 'I' && sql[i + 4] == 'N' && IsWholeWord(sql, i, 5))
            {
                // Same rule as CASE: uppercase only, and at least one character must follow.
                if (current.ToString().Trim().Length > 0)
                    depth++;
                current.Append("BEGIN");
                i += 5;
                continue;
            }

            // END closes a nested block
            if (ch == 'E' && i + 2 < sql.Length && sql[i + 1] == 'N' && sql[i + 2] == 'D' && IsWholeWord(sql, i, 3))
            {
                // Nothing stops depth from dropping below zero here.
                if (current.ToString().Trim().Length > 0)
                    depth--;
                current.Append("END");
                i += 3;
                continue;
            }

            // Statement terminator at depth 0
            if (ch == ';')
            {
                if (depth != 0)
                {
                    current.Append(ch);
                    i++;
                    continue;
                }

                if (keepTerminator)
                    current.Append(ch);

                // Empty results are skipped, so ";;" or whitespace between terminators adds no
                // statement.
                string stmt = current.ToString().Trim();
                if (stmt.Length > 0)
                    statements.Add(stmt);
                current.Clear();
                i++;
                continue;
            }

            current.Append(ch);
            i++;
            continue;
        }

        // Trailing text without a terminating semicolon is still returned as a statement.
        string last = current.ToString().Trim();
        if (last.Length > 0)
            statements.Add(last);

        return statements;
    }

    /// <summary>
    /// Copies from the opening quote through the closing quote. A doubled quote is kept and does
    /// not close the literal. An unterminated literal runs to the end of the input.
    /// </summary>
    private static void ConsumeSingleQuoted(string s, ref int i, StringBuilder sb)
    {
        sb.Append(s[i]); i++;
        while (i < s.Length)
        {
            char c = s[i];
            sb.Append(c);
            i++;
            if (c == '\'')
            {
                // Doubled quote is an escaped quote
                if (i < s.Length && s[i] == '\'') { sb.Append(s[i]); i++; continue; }
                break;
            }
        }
    }

    private static void ConsumeDoubleQuoted(string s, ref int i, StringBuilder sb)
    {
        sb.Append(s[i]); i++;
        while (i < s.Length)
        {
            char c = s[i];
            sb.Append(c);
            i++;
            if (c == '"')
            {
                if (i < s.Length && s[i] == '"') { sb.Append(s[i]); i++; continue; }
                break;
            }
        }
    }

    /// <summary>
    /// The closing newline is copied into the current statement as well.
    /// </summary>
    private static void ConsumeLineComment(string s, ref int i, StringBuilder sb)
    {
        sb.Append(s[i]); sb.Append(s[i + 1]); i += 2;
        while (i < s.Length)
        {
            char c = s[i];
            sb.Append(c); i++;
            if (c == '\n') break;
        }
    }

    /// <summary>
    /// An unterminated block comment consumes the rest of the input.
    /// </summary>
    private static void ConsumeBlockComment(string s, ref int i, StringBuilder sb)
    {
        sb.Append(s[i]); sb.Append(s[i + 1]); i += 2;
        while (i < s.Length)
        {
            char c = s[i];
            sb.Append(c); i++;
            if (c == '*' && i < s.Length && s[i] == '/')
            {
                sb.Append(s[i]); i++;
                break;
            }
        }
    }

    private static bool IsWholeWord(string s, int start, int length)
    {
        bool before = start == 0 || !(char.IsLetterOrDigit(s[start - 1]) || s[start - 1] == '_');
        int end = start + length;
        bool after = end >= s.Length || !(char.IsLetterOrDigit(s[end]) || s[end] == '_');
        return before && after;
    }

    /// <summary>
    /// A tag may hold only letters, digits and '_'. On a bad tag this returns false, leaving i
    /// unchanged. A missing closing tag consumes the rest of the input and still returns true.
    /// </summary>
    private static bool TryConsumeDollarQuoted(string s, ref int i, StringBuilder sb)
    {
        // Parse the dollar tag: $tag$
        int start = i;
        int j = i + 1;
        while (j < s.Length && s[j] != '$')
        {
            char c = s[j];
            bool ok = char.IsLetterOrDigit(c) || c == '_';
            if (!ok) return false;
            j++;
        }
        if (j >= s.Length || s[j] != '$') return false;

        string tag = s.Substring(start, j - start + 1); // includes both $s
        sb.Append(tag);
        i = j + 1;

        while (i < s.Length)
        {
            if (s[i] == '$' && i + tag.Length <= s.Length && string.CompareOrdinal(s, i, tag, 0, tag.Length) == 0)
            {
                sb.Append(tag);
                i += tag.Length;
                return true;
            }
            sb.Append(s[i]);
            i++;
        }
        return true;
    }
}
