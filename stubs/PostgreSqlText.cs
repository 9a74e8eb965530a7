// Part of the EF6 provider stand-in: rewrites the T-SQL that EF's SQL Server generator writes into
// PostgreSQL, token by token, leaving string literals alone.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace TasksService.Stubs
{
    internal static class PostgreSqlText
    {
        private static readonly Regex Tokens = new Regex(
            @"\s+|N?'(?:[^']|'')*'|\[(?:[^\]]|\]\])*\]|[A-Za-z_@#][A-Za-z0-9_@#$]*|\d+(?:\.\d+)?|.", RegexOptions.Singleline);

        private static readonly HashSet<string> Reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "ALL", "AND", "ANY", "AS", "ASC", "CASE", "CAST", "CHECK", "COLUMN", "CONSTRAINT", "CREATE", "DEFAULT", "DESC",
            "DISTINCT", "DO", "ELSE", "END", "FOR", "FROM", "GRANT", "GROUP", "HAVING", "IN", "INTO", "LIMIT", "NOT", "NULL",
            "OFFSET", "ON", "OR", "ORDER", "PRIMARY", "REFERENCES", "SELECT", "TABLE", "THEN", "TO", "UNION", "UNIQUE", "USER",
            "USING", "WHEN", "WHERE", "WITH"
        };

        public static string Rewrite(string sql)
        {
            var tokens = Tokens.Matches(sql).Cast<Match>().Select(m => m.Value).ToList();
            var output = new StringBuilder();
            // One entry for each open parenthesis level (and the top): the LIMIT that a SELECT TOP
            // at that level gives, written where the level ends.
            var limits = new Stack<List<string>>();
            limits.Push(new List<string>());

            for (var i = 0; i < tokens.Count; i++)
            {
                var token = tokens[i];
                if (token.StartsWith("["))
                {
                    var name = token.Substring(1, token.Length - 2).Replace("]]", "]");
                    output.Append(Reserved.Contains(name) ? "\"" + name.ToLowerInvariant() + "\"" : name);
                }
                else if (token.StartsWith("N'"))
                {
                    output.Append(token.Substring(1));
                }
                else if (Is(token, "SELECT") && TopAt(tokens, i, out var top, out var open, out var close))
                {
                    // SELECT [DISTINCT] TOP (n) -> SELECT [DISTINCT], and LIMIT n where this level ends.
                    output.Append(string.Concat(tokens.Skip(i).Take(top - i)));
                    limits.Peek().Add(string.Concat(tokens.Skip(open + 1).Take(close - open - 1)));
                    i = close;
                }
                else if ((Is(token, "INSERT") && !Is(Next(tokens, i), "INTO")) || (Is(token, "DELETE") && !Is(Next(tokens, i), "FROM")))
                {
                    output.Append(token).Append(Is(token, "INSERT") ? " INTO" : " FROM");
                }
                else if (Is(token, "AS") && CastType(tokens, i, out var type, out var typeEnd))
                {
                    output.Append(token).Append(' ').Append(type);
                    i = typeEnd;
                }
                else if (Is(token, "LEN") && Next(tokens, i) == "(")
                {
                    output.Append("LENGTH");
                }
                else if (token == "(")
                {
                    limits.Push(new List<string>());
                    output.Append(token);
                }
                else if (token == ")" && limits.Count > 1)
                {
                    AppendLimits(output, limits.Pop());
                    output.Append(token);
                }
                else
                {
                    output.Append(token);
                }
            }

            AppendLimits(output, limits.Pop());
            return output.ToString();
        }

        private static void AppendLimits(StringBuilder output, List<string> limits)
        {
            foreach (var limit in limits)
            {
                output.Append(" LIMIT ").Append(limit);
            }
        }

        private static bool Is(string token, string word) => string.Equals(token, word, StringComparison.OrdinalIgnoreCase);

        /// <summary>The next token that is not white space, or the empty string.</summary>
        private static string Next(List<string> tokens, int i) => tokens[NextIndex(tokens, i)];

        private static int NextIndex(List<string> tokens, int i)
        {
            do
            {
                i++;
            }
            while (i < tokens.Count && string.IsNullOrWhiteSpace(tokens[i]));

            return i < tokens.Count ? i : tokens.Count - 1;
        }

        /// <summary>
        /// Finds TOP ( ... ) after SELECT [DISTINCT]: the indexes of TOP and of its parentheses.
        /// </summary>
        private static bool TopAt(List<string> tokens, int select, out int top, out int open, out int close)
        {
            close = -1;
            top = NextIndex(tokens, select);
            if (Is(tokens[top], "DISTINCT"))
            {
                top = NextIndex(tokens, top);
            }

            open = NextIndex(tokens, top);
            if (!Is(tokens[top], "TOP") || tokens[open] != "(")
            {
                return false;
            }

            var depth = 0;
            for (var j = open; j < tokens.Count; j++)
            {
                depth += tokens[j] == "(" ? 1 : tokens[j] == ")" ? -1 : 0;
                if (depth == 0)
                {
                    close = j;
                    return true;
                }
            }

            return false;
        }

        /// <summary>A SQL Server type after AS (aliases after AS are always in brackets).</summary>
        private static bool CastType(List<string> tokens, int asIndex, out string type, out int end)
        {
            end = NextIndex(tokens, asIndex);
            var name = tokens[end].ToLowerInvariant();
            string size = null;
            if (Next(tokens, end) == "(")
            {
                var open = NextIndex(tokens, end);
                size = string.Concat(tokens.Skip(open + 1).TakeWhile(t => t != ")")).Trim();
            }

            switch (name)
            {
                case "bit":
                    type = "boolean";
                    return true;
                case "datetime":
                case "datetime2":
                    type = "timestamp";
                    break;
                case "nvarchar":
                case "varchar":
                    type = Is(size, "max") ? "text" : "varchar";
                    break;
                case "nchar":
                    type = "char";
                    break;
                default:
                    type = null;
                    return false;
            }

            if (size != null)
            {
                end = tokens.IndexOf(")", end);
                type += Is(size, "max") ? string.Empty : "(" + size + ")";
            }

            return true;
        }
    }
}
