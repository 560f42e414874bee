// Stand-in for SQL Server (test and development use only): T-SQL tokens and expressions.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    public enum TokenKind { Word, QuotedName, String, Number, Symbol, Variable, End }

    public class Token
    {
        public TokenKind Kind;
        public string Text;
        public int Start;
        public int End;
    }

    public class Lexer
    {
        public readonly List<Token> Tokens = new List<Token>();

        public Lexer(string sql)
        {
            int i = 0;
            while (i < sql.Length)
            {
                char c = sql[i];
                int start = i;
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '-' && At(sql, i + 1) == '-') { while (i < sql.Length && sql[i] != '\n') i++; continue; }
                if (c == '/' && At(sql, i + 1) == '*')
                {
                    int close = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = close < 0 ? sql.Length : close + 2;
                    continue;
                }
                if (c == '\'' || ((c == 'N' || c == 'n') && At(sql, i + 1) == '\''))
                {
                    i = sql.IndexOf('\'', i) + 1;
                    var text = new StringBuilder();
                    while (true)
                    {
                        if (i >= sql.Length) throw new SqlError(105, "Unclosed quotation mark after the character string.");
                        if (sql[i] == '\'')
                        {
                            if (At(sql, i + 1) == '\'') { text.Append('\''); i += 2; continue; }
                            i++;
                            break;
                        }
                        text.Append(sql[i++]);
                    }
                    Add(TokenKind.String, text.ToString(), start, i);
                    continue;
                }
                if (c == '[' || c == '"')
                {
                    char close = c == '[' ? ']' : '"';
                    var text = new StringBuilder();
                    i++;
                    while (true)
                    {
                        if (i >= sql.Length) throw new SqlError(105, "Unclosed quotation mark after the name.");
                        if (sql[i] == close)
                        {
                            if (At(sql, i + 1) == close) { text.Append(close); i += 2; continue; }
                            i++;
                            break;
                        }
                        text.Append(sql[i++]);
                    }
                    Add(TokenKind.QuotedName, text.ToString(), start, i);
                    continue;
                }
                if (char.IsDigit(c) || (c == '.' && char.IsDigit(At(sql, i + 1))))
                {
                    while (i < sql.Length && (char.IsDigit(sql[i]) || sql[i] == '.')) i++;
                    if (i < sql.Length && (sql[i] == 'e' || sql[i] == 'E'))
                    {
                        i++;
                        if (i < sql.Length && (sql[i] == '+' || sql[i] == '-')) i++;
                        while (i < sql.Length && char.IsDigit(sql[i])) i++;
                    }
                    Add(TokenKind.Number, sql.Substring(start, i - start), start, i);
                    continue;
                }
                if (char.IsLetter(c) || c == '_' || c == '#' || c == '@')
                {
                    i++;
                    while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '@' || sql[i] == '#' || sql[i] == '$')) i++;
                    string word = sql.Substring(start, i - start);
                    Add(c == '@' ? TokenKind.Variable : TokenKind.Word, word, start, i);
                    continue;
                }
                string two = i + 1 < sql.Length ? sql.Substring(i, 2) : null;
                if (two == "<>" || two == "!=" || two == "<=" || two == ">=")
                {
                    Add(TokenKind.Symbol, two, start, i += 2);
                    continue;
                }
                Add(TokenKind.Symbol, c.ToString(), start, ++i);
            }
            Add(TokenKind.End, "", sql.Length, sql.Length);
        }

        private static char At(string s, int i) => i < s.Length ? s[i] : '\0';

        private void Add(TokenKind kind, string text, int start, int end) =>
            Tokens.Add(new Token { Kind = kind, Text = text, Start = start, End = end });
    }

    /// <summary>Walks a token list; statements and expressions are read from it.</summary>
    public class Parser
    {
        private readonly List<Token> tokens;
        private readonly string sql;
        public int Position;

        public Parser(List<Token> tokens, string sql)
        {
            this.tokens = tokens;
            this.sql = sql;
        }

        public Token Current => tokens[Position];
        public Token Next => tokens[Math.Min(Position + 1, tokens.Count - 1)];
        public bool AtEnd => Current.Kind == TokenKind.End;

        public bool Is(string word) => Current.Kind == TokenKind.Word && Names.Equal(Current.Text, word);
        public bool IsSymbol(string symbol) => Current.Kind == TokenKind.Symbol && Current.Text == symbol;

        public bool Accept(string word)
        {
            if (!Is(word)) return false;
            Position++;
            return true;
        }

        public bool AcceptSymbol(string symbol)
        {
            if (!IsSymbol(symbol)) return false;
            Position++;
            return true;
        }

        public void Expect(string word)
        {
            if (!Accept(word)) throw Syntax();
        }

        public void ExpectSymbol(string symbol)
        {
            if (!AcceptSymbol(symbol)) throw Syntax();
        }

        public SqlError Syntax() => new SqlError(102, "Incorrect syntax near '" + (AtEnd ? "end of batch" : Current.Text) + "'.");

        public string Name()
        {
            if (Current.Kind != TokenKind.Word && Current.Kind != TokenKind.QuotedName) throw Syntax();
            return tokens[Position++].Text;
        }

        /// <summary>Names joined by dots; ".." leaves an empty part, as in "exec ..sp_x".</summary>
        public string[] MultiPartName()
        {
            var parts = new List<string>();
            while (IsSymbol(".")) { parts.Add(""); Position++; }
            parts.Add(Name());
            while (AcceptSymbol("."))
            {
                parts.Add(IsSymbol(".") ? "" : Name());
            }
            return parts.ToArray();
        }

        /// <summary>The source text from token start up to the current token.</summary>
        public string TextFrom(int startToken) => sql.Substring(tokens[startToken].Start, tokens[Position - 1].End - tokens[startToken].Start);

        public string Parenthesized()
        {
            ExpectSymbol("(");
            int start = Position;
            SkipBalanced();
            string text = TextFrom(start);
            ExpectSymbol(")");
            return text;
        }

        /// <summary>Moves to the ")" that closes the current level.</summary>
        public void SkipBalanced()
        {
            int depth = 0;
            while (!AtEnd)
            {
                if (IsSymbol("(")) depth++;
                else if (IsSymbol(")")) { if (depth == 0) return; depth--; }
                Position++;
            }
            throw Syntax();
        }

        public void SkipOptionalParentheses()
        {
            if (AcceptSymbol("(")) { SkipBalanced(); ExpectSymbol(")"); }
        }

        public Expr Expression() => Or();

        private Expr Or()
        {
            var left = And();
            while (Accept("OR")) { var l = left; var r = And(); left = ctx => Logic.Truth(l(ctx)) == true || Logic.Truth(r(ctx)) == true ? true : Logic.Truth(l(ctx)) == false && Logic.Truth(r(ctx)) == false ? false : (object)null; }
            return left;
        }

        private Expr And()
        {
            var left = Not();
            while (Accept("AND")) { var l = left; var r = Not(); left = ctx => Logic.Truth(l(ctx)) == false || Logic.Truth(r(ctx)) == false ? false : Logic.Truth(l(ctx)) == true && Logic.Truth(r(ctx)) == true ? true : (object)null; }
            return left;
        }

        private Expr Not()
        {
            if (Accept("NOT")) { var e = Not(); return ctx => Logic.Truth(e(ctx)) is bool b ? !b : (object)null; }
            if (Accept("EXISTS"))
            {
                ExpectSymbol("(");
                var select = Statements.ParseSelect(this);
                ExpectSymbol(")");
                return ctx => select(ctx.Session).Rows.Count > 0;
            }
            return Comparison();
        }

        private Expr Comparison()
        {
            var left = Additive();
            if (Current.Kind == TokenKind.Symbol && new[] { "=", "<>", "!=", "<", ">", "<=", ">=" }.Contains(Current.Text))
            {
                string op = tokens[Position++].Text;
                var right = Additive();
                return ctx =>
                {
                    int? c = Logic.Compare(left(ctx), right(ctx));
                    if (c == null) return null;
                    switch (op)
                    {
                        case "=": return c == 0;
                        case "<": return c < 0;
                        case ">": return c > 0;
                        case "<=": return c <= 0;
                        case ">=": return c >= 0;
                        default: return c != 0;
                    }
                };
            }
            if (Accept("IS"))
            {
                bool not = Accept("NOT");
                Expect("NULL");
                return ctx => (left(ctx) == null) != not;
            }
            bool negate = Accept("NOT");
            if (Accept("LIKE"))
            {
                var pattern = Additive();
                return ctx =>
                {
                    object value = left(ctx), p = pattern(ctx);
                    if (value == null || p == null) return null;
                    return Logic.Like(Convert.ToString(value, CultureInfo.InvariantCulture), Convert.ToString(p, CultureInfo.InvariantCulture)) != negate;
                };
            }
            if (Accept("IN"))
            {
                ExpectSymbol("(");
                var items = new List<Expr> { Expression() };
                while (AcceptSymbol(",")) items.Add(Expression());
                ExpectSymbol(")");
                return ctx =>
                {
                    object value = left(ctx);
                    if (value == null) return null;
                    // A NULL list item never compares equal, so `2 NOT IN (1, NULL)` is true here.
                    // SQL Server gives unknown there, and a WHERE clause drops the row.
                    return items.Any(item => Logic.Compare(value, item(ctx)) == 0) != negate;
                };
            }
            if (negate) throw Syntax();
            return left;
        }

        private Expr Additive()
        {
            var left = Multiplicative();
            while (IsSymbol("+") || IsSymbol("-"))
            {
                string op = tokens[Position++].Text;
                var l = left;
                var r = Multiplicative();
                left = ctx => Logic.Arithmetic(op, l(ctx), r(ctx));
            }
            return left;
        }

        private Expr Multiplicative()
        {
            var left = Unary();
            while (IsSymbol("*") || IsSymbol("/") || IsSymbol("%"))
            {
                string op = tokens[Position++].Text;
                var l = left;
                var r = Unary();
                left = ctx => Logic.Arithmetic(op, l(ctx), r(ctx));
            }
            return left;
        }

        private Expr Unary()
        {
            if (AcceptSymbol("-")) { var e = Unary(); return ctx => Logic.Arithmetic("-", 0, e(ctx)); }
            if (AcceptSymbol("+")) return Unary();
            return Primary();
        }

        private Expr Primary()
        {
            var token = Current;
            switch (token.Kind)
            {
                case TokenKind.String:
                    Position++;
                    return ctx => token.Text;
                case TokenKind.Number:
                    Position++;
                    object number = Logic.ParseNumber(token.Text);
                    return ctx => number;
                case TokenKind.Variable:
                    Position++;
                    // Every @@ name yields 0 in this stub. SQL Server returns the real value
                    // instead, such as the affected row count for @@ROWCOUNT or a version string
                    // for @@VERSION.
                    if (token.Text.StartsWith("@@", StringComparison.Ordinal)) return ctx => 0;
                    return ctx => ctx.Session.Parameter(token.Text);
                case TokenKind.Symbol when token.Text == "(":
                    Position++;
                    var inner = Expression();
                    ExpectSymbol(")");
                    return inner;
            }
            if (Accept("NULL")) return ctx => null;
            if (Current.Kind == TokenKind.Word && Next.Kind == TokenKind.Symbol && Next.Text == "(")
            {
                string function = Name().ToUpperInvariant();
                ExpectSymbol("(");
                if ((function == "COUNT" || function == "COUNT_BIG") && AcceptSymbol("*"))
                {
                    ExpectSymbol(")");
                    return ctx => ctx.Count;
                }
                var args = new List<Expr>();
                if (!IsSymbol(")"))
                {
                    args.Add(Expression());
                    while (AcceptSymbol(",")) args.Add(Expression());
                }
                ExpectSymbol(")");
                switch (function)
                {
                    case "OBJECT_ID": return ctx => args[0](ctx) is string name ? ctx.Session.Database.ObjectId(name) : null;
                    case "GETDATE": return ctx => DateTime.Now;
                    case "ISNULL": return ctx => args[0](ctx) ?? args[1](ctx);
                    case "LEN": return ctx => args[0](ctx) is object v ? Convert.ToString(v, CultureInfo.InvariantCulture).TrimEnd().Length : (object)null;
                    case "UPPER": return ctx => args[0](ctx) is object v ? Convert.ToString(v, CultureInfo.InvariantCulture).ToUpperInvariant() : null;
                    case "LOWER": return ctx => args[0](ctx) is object v ? Convert.ToString(v, CultureInfo.InvariantCulture).ToLowerInvariant() : null;
                }
                // Only the six functions above exist here, and COUNT accepts only *. SQL Server
                // also knows functions such as COALESCE and CAST, and COUNT(expr). Here, COALESCE
                // and COUNT(expr) raise error 195, and CAST(x AS int) fails with a syntax error at
                // AS.
                throw new SqlError(195, "'" + function + "' is not a recognized built-in function name.");
            }
            var parts = MultiPartName();
            string column = parts[parts.Length - 1];
            return ctx => ctx.Column(column);
        }
    }

    public delegate object Expr(EvalContext context);

    /// <summary>What an expression sees: the session, the current row and the row count.</summary>
    public class EvalContext
    {
        public Session Session;
        public Func<string, object> Column = name => throw new SqlError(207, "Invalid column name '" + name + "'.");
        public object Count;
    }

    public static class Logic
    {
        /// <summary>
        /// A non-boolean value counts as true when it converts to a nonzero number, so `WHERE 1`
        /// keeps every row. SQL Server rejects a non-boolean condition with an error.
        /// </summary>
        public static bool? Truth(object value) => value == null ? (bool?)null : value is bool b ? b : Convert.ToDecimal(value, CultureInfo.InvariantCulture) != 0;

        public static object ParseNumber(string text)
        {
            if (text.IndexOfAny(new[] { 'e', 'E' }) >= 0) return double.Parse(text, CultureInfo.InvariantCulture);
            if (text.Contains('.')) return decimal.Parse(text, CultureInfo.InvariantCulture);
            long value = long.Parse(text, CultureInfo.InvariantCulture);
            // A whole-number literal above int.MaxValue becomes a long here. SQL Server types such
            // a literal as decimal (numeric), not bigint.
            return value <= int.MaxValue ? (object)(int)value : value;
        }

        private static bool IsNumber(object v) => v is int || v is long || v is short || v is byte || v is decimal || v is double || v is float || v is bool;

        /// <summary>Null when either side is null; text compares without case and trailing blanks.</summary>
        public static int? Compare(object a, object b)
        {
            if (a == null || b == null) return null;
            if (IsNumber(a) || IsNumber(b))
            {
                if (a is double || b is double || a is float || b is float)
                    return Convert.ToDouble(ToNumber(a), CultureInfo.InvariantCulture).CompareTo(Convert.ToDouble(ToNumber(b), CultureInfo.InvariantCulture));
                return Convert.ToDecimal(ToNumber(a), CultureInfo.InvariantCulture).CompareTo(Convert.ToDecimal(ToNumber(b), CultureInfo.InvariantCulture));
            }
            if (a is DateTime || b is DateTime)
                return ((DateTime)SqlType.Of("datetime").Coerce(a)).CompareTo((DateTime)SqlType.Of("datetime").Coerce(b));
            if (a is byte[] x && b is byte[] y)
                return x.SequenceEqual(y) ? 0 : Convert.ToBase64String(x).CompareTo(Convert.ToBase64String(y));
            // Text compares ordinally, ignoring case. SQL Server compares by collation, so
            // accented text and sort order can come out differently there.
            return string.Compare(Convert.ToString(a, CultureInfo.InvariantCulture).TrimEnd(), Convert.ToString(b, CultureInfo.InvariantCulture).TrimEnd(), StringComparison.OrdinalIgnoreCase);
        }

        private static object ToNumber(object v)
        {
            if (v is bool b) return b ? 1 : 0;
            if (v is string s)
            {
                if (decimal.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return d;
                throw new SqlError(245, "Conversion failed when converting the varchar value '" + s + "' to data type int.");
            }
            return v;
        }

        public static object Arithmetic(string op, object a, object b)
        {
            if (a == null || b == null) return null;
            // A string on either side makes + concatenate, so `1 + '2'` gives "12" here. SQL
            // Server converts the string to int by type precedence and gives 3.
            if (op == "+" && (a is string || b is string)) return Convert.ToString(a, CultureInfo.InvariantCulture) + Convert.ToString(b, CultureInfo.InvariantCulture);
            if (a is double || b is double)
            {
                double x = Convert.ToDouble(ToNumber(a)), y = Convert.ToDouble(ToNumber(b));
                // Float division or modulo by zero gives infinity or NaN here. SQL Server raises
                // divide-by-zero error 8134 for float as it does for exact types.
                return op == "+" ? x + y : op == "-" ? x - y : op == "*" ? x * y : op == "/" ? x / y : x % y;
            }
            decimal m = Convert.ToDecimal(ToNumber(a)), n = Convert.ToDecimal(ToNumber(b));
            if ((op == "/" || op == "%") && n == 0) throw new SqlError(8134, "Divide by zero error encountered.");
            bool integral = !(a is decimal) && !(b is decimal);
            decimal r = op == "+" ? m + n : op == "-" ? m - n : op == "*" ? m * n : op == "/" ? (integral ? Math.Truncate(m / n) : m / n) : m % n;
            // When both operands are int, a result outside int range silently becomes a long here.
            // SQL Server raises an arithmetic overflow error instead.
            return integral ? (r >= int.MinValue && r <= int.MaxValue ? (object)(int)r : (long)r) : r;
        }

        public static bool Like(string value, string pattern)
        {
            var regex = new StringBuilder("^");
            for (int i = 0; i < pattern.Length; i++)
            {
                char c = pattern[i];
                if (c == '%') regex.Append(".*");
                else if (c == '_') regex.Append('.');
                else if (c == '[')
                {
                    int close = pattern.IndexOf(']', i + 1);
                    if (close < 0) { regex.Append("\\["); continue; }
                    string set = pattern.Substring(i + 1, close - i - 1);
                    regex.Append('[').Append(set.Replace("\\", "\\\\")).Append(']');
                    i = close;
                }
                else regex.Append(Regex.Escape(c.ToString()));
            }
            return Regex.IsMatch(value.TrimEnd(), regex.Append("$").ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }
    }
}
