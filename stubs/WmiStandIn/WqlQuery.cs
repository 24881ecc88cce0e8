// Stand-in for WMI's query engine: WQL data queries,
//   SELECT * | property, ... FROM class [WHERE condition]
// where a condition joins comparisons with AND, OR, NOT and parentheses. A comparison is
// `property op literal` (op: = <> != < > <= >=), `property [NOT] LIKE 'pattern'` (% any text,
// _ one character, [abc] one of a set) or `property IS [NOT] NULL`. Literals are strings in single
// or double quotes (a backslash escapes the next character), numbers, TRUE and FALSE. Strings
// compare without regard to case, as in WMI.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management
{
    /// <summary>
    /// Only SELECT data queries over one class file are parsed, so WQL's ASSOCIATORS OF, REFERENCES
    /// OF, ISA and WITHIN all end in Invalid query here, while WMI accepts them. A class's
    /// properties are only those found in its instances, and a name is only checked when a filter
    /// or selection reaches an instance. A misspelled property in a class file with no instances,
    /// or one behind a short-circuited OR, therefore gives an empty or normal result where WMI
    /// checks names against the class.
    /// </summary>
    internal class WqlQuery
    {
        static readonly Regex TokenPattern = new Regex(@"\G\s*(?:(?<s>""(?:\\.|[^""\\])*""|'(?:\\.|[^'\\])*')|(?<n>-?\d+(?:\.\d+)?)|(?<w>[A-Za-z_][A-Za-z0-9_]*)|(?<o><>|!=|<=|>=|[=<>,*()]))");

        readonly List<Match> _tokens = new List<Match>();
        int _next;
        readonly List<string> _selected;
        readonly string _className;
        readonly Func<ManagementBaseObject, bool> _where = o => true;

        public WqlQuery(string query)
        {
            int end = 0;
            for (Match m = TokenPattern.Match(query ?? ""); m.Success; m = m.NextMatch())
            {
                _tokens.Add(m);
                end = m.Index + m.Length;
            }
            if ((query ?? "").Substring(end).Trim().Length > 0)
            {
                throw Invalid();
            }

            Expect("SELECT");
            if (!Accept("*"))
            {
                _selected = new List<string> { Word() };
                while (Accept(","))
                {
                    _selected.Add(Word());
                }
            }
            Expect("FROM");
            _className = Word();
            if (Accept("WHERE"))
            {
                _where = Or();
            }
            if (_next < _tokens.Count)
            {
                throw Invalid();
            }
        }

        public List<ManagementObject> Run(string scope)
        {
            try
            {
                return WmiData.Instances(WmiData.ClassFile(scope, _className)).Where(o => _where(o))
                    .Select(o => _selected == null ? o : new ManagementObject(_selected.Select(name => Property(o, name)))).ToList();
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
            {
                throw Invalid();
            }
        }

        static ManagementException Invalid() => new ManagementException("Invalid query");

        static PropertyData Property(ManagementBaseObject o, string name) => o.Properties.Find(name) ?? throw Invalid();

        Match Peek() => _next < _tokens.Count ? _tokens[_next] : null;

        bool Accept(string keyword)
        {
            Match token = Peek();
            if (token == null || token.Groups["s"].Success || !string.Equals(token.Value.Trim(), keyword, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            _next++;
            return true;
        }

        void Expect(string keyword)
        {
            if (!Accept(keyword))
            {
                throw Invalid();
            }
        }

        string Word()
        {
            Match token = Peek();
            if (token == null || !token.Groups["w"].Success)
            {
                throw Invalid();
            }
            _next++;
            return token.Groups["w"].Value;
        }

        Func<ManagementBaseObject, bool> Or()
        {
            Func<ManagementBaseObject, bool> left = And();
            while (Accept("OR"))
            {
                Func<ManagementBaseObject, bool> l = left, r = And();
                left = o => l(o) || r(o);
            }
            return left;
        }

        Func<ManagementBaseObject, bool> And()
        {
            Func<ManagementBaseObject, bool> left = Not();
            while (Accept("AND"))
            {
                Func<ManagementBaseObject, bool> l = left, r = Not();
                left = o => l(o) && r(o);
            }
            return left;
        }

        Func<ManagementBaseObject, bool> Not()
        {
            if (Accept("NOT"))
            {
                Func<ManagementBaseObject, bool> inner = Not();
                return o => !inner(o);
            }
            if (Accept("("))
            {
                Func<ManagementBaseObject, bool> inner = Or();
                Expect(")");
                return inner;
            }
            return Comparison();
        }

        Func<ManagementBaseObject, bool> Comparison()
        {
            string name = Word();
            if (Accept("IS"))
            {
                bool not = Accept("NOT");
                Expect("NULL");
                return o => (Property(o, name).Value == null) != not;
            }
            bool notLike = Accept("NOT");
            if (Accept("LIKE"))
            {
                Regex pattern = LikePattern(Literal() as string ?? throw Invalid());
                return o => Property(o, name).Value is string value && pattern.IsMatch(value) != notLike;
            }
            if (notLike)
            {
                throw Invalid();
            }
            Match op = Peek();
            if (op == null || !op.Groups["o"].Success || !new[] { "=", "<>", "!=", "<", ">", "<=", ">=" }.Contains(op.Groups["o"].Value))
            {
                throw Invalid();
            }
            _next++;
            string oper = op.Groups["o"].Value;
            object literal = Literal();
            return o =>
            {
                object value = Property(o, name).Value;
                if (value == null)
                {
                    return false;
                }
                int c = Compare(value, literal);
                return oper == "=" ? c == 0 : oper == "<" ? c < 0 : oper == ">" ? c > 0 : oper == "<=" ? c <= 0 : oper == ">=" ? c >= 0 : c != 0;
            };
        }

        object Literal()
        {
            Match token = Peek();
            if (token != null && token.Groups["s"].Success)
            {
                _next++;
                string quoted = token.Groups["s"].Value;
                return Regex.Replace(quoted.Substring(1, quoted.Length - 2), @"\\(.)", "$1");
            }
            if (token != null && token.Groups["n"].Success)
            {
                _next++;
                return decimal.Parse(token.Groups["n"].Value, CultureInfo.InvariantCulture);
            }
            if (Accept("TRUE"))
            {
                return true;
            }
            if (Accept("FALSE"))
            {
                return false;
            }
            throw Invalid();
        }

        static int Compare(object value, object literal)
        {
            if (value is string)
            {
                return string.Compare((string)value, Convert.ToString(literal, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
            }
            if (value is bool)
            {
                return ((bool)value).CompareTo(Convert.ToBoolean(literal, CultureInfo.InvariantCulture));
            }
            return Convert.ToDecimal(value, CultureInfo.InvariantCulture).CompareTo(Convert.ToDecimal(literal, CultureInfo.InvariantCulture));
        }

        static Regex LikePattern(string like)
        {
            StringBuilder pattern = new StringBuilder("^");
            for (int i = 0; i < like.Length; i++)
            {
                int close = like[i] == '[' ? like.IndexOf(']', i + 1) : -1;
                if (close > i)
                {
                    pattern.Append('[').Append(like.Substring(i + 1, close - i - 1).Replace(@"\", @"\\")).Append(']');
                    i = close;
                }
                else
                {
                    pattern.Append(like[i] == '%' ? ".*" : like[i] == '_' ? "." : Regex.Escape(like[i].ToString()));
                }
            }
            return new Regex(pattern.Append('$').ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }
    }
}
