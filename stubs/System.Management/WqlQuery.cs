// Stand-in for the WQL engine of WMI (the Windows host): parses
//   SELECT <* | prop, ...> FROM <class> [WHERE <condition>]
// where a condition is built from  prop = value, prop <> value (or !=), prop LIKE 'a%_', AND, OR
// and parentheses. Values: 'quoted' or "quoted" strings with \' and \\ escapes, numbers, True,
// False. Strings compare case-insensitively, as in WMI; null never equals anything.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    internal class WqlQuery
    {
        static readonly Regex _token = new Regex(@"\G\s*(?:'(?<s>(?:\\.|[^'\\])*)'|""(?<s>(?:\\.|[^""\\])*)""|(?<w>[A-Za-z_]\w*)|(?<n>-?\d+(?:\.\d+)?)|(?<o><>|!=|[=*,()]))\s*");

        readonly List<Match> _tokens = new List<Match>();
        readonly Func<IDictionary<string, object>, bool> _where;
        int _position;

        public string ClassName { get; }

        /// <summary>The selected property names; null for *.</summary>
        public string[] Properties { get; }

        public WqlQuery(string query)
        {
            query = query ?? "";
            for (var match = _token.Match(query); match.Success && match.Length > 0; match = match.NextMatch())
            {
                _tokens.Add(match);
            }
            if (_tokens.Sum(t => t.Length) != query.Length)
            {
                throw Invalid();
            }
            TakeWord("SELECT", true);
            if (!Take("o", "*"))
            {
                var properties = new List<string> { TakeName() };
                while (Take("o", ","))
                {
                    properties.Add(TakeName());
                }
                Properties = properties.ToArray();
            }
            TakeWord("FROM", true);
            ClassName = TakeName();
            _where = TakeWord("WHERE") ? ParseOr() : (o => true);
            if (_position != _tokens.Count)
            {
                throw Invalid();
            }
        }

        public bool Matches(IDictionary<string, object> properties)
        {
            return _where(properties);
        }

        static ManagementException Invalid()
        {
            return new ManagementException("Invalid query");
        }

        /// <summary>Takes the next token when it is of the given kind (s, w, n, o) and, if given, text.</summary>
        bool Take(string kind, string text = null)
        {
            if (_position < _tokens.Count && _tokens[_position].Groups[kind].Success
                && (text == null || string.Equals(_tokens[_position].Groups[kind].Value, text, StringComparison.OrdinalIgnoreCase)))
            {
                _position++;
                return true;
            }
            return false;
        }

        bool TakeWord(string word, bool required = false)
        {
            return Take("w", word) || (required ? throw Invalid() : false);
        }

        string TakeName()
        {
            return Take("w") ? _tokens[_position - 1].Groups["w"].Value : throw Invalid();
        }

        Func<IDictionary<string, object>, bool> ParseOr()
        {
            var left = ParseAnd();
            while (TakeWord("OR"))
            {
                var l = left;
                var r = ParseAnd();
                left = o => l(o) || r(o);
            }
            return left;
        }

        Func<IDictionary<string, object>, bool> ParseAnd()
        {
            var left = ParseCondition();
            while (TakeWord("AND"))
            {
                var l = left;
                var r = ParseCondition();
                left = o => l(o) && r(o);
            }
            return left;
        }

        Func<IDictionary<string, object>, bool> ParseCondition()
        {
            if (Take("o", "("))
            {
                var inner = ParseOr();
                return Take("o", ")") ? inner : throw Invalid();
            }
            var left = ParseOperand();
            if (TakeWord("LIKE"))
            {
                var pattern = ParseOperand()(null) as string ?? throw Invalid();
                // Brackets get no special meaning here, unlike WQL's LIKE, where [a-c] and [^a]
                // match one character from a set.
                var regex = new Regex("^" + Regex.Escape(pattern).Replace("%", ".*").Replace("_", ".") + "$",
                    RegexOptions.IgnoreCase | RegexOptions.Singleline);
                return o => left(o) is string s && regex.IsMatch(s);
            }
            // Only =, <> and != may follow a plain operand here. WMI's WQL also accepts <, >, <=,
            // >= and IS [NOT] NULL, which this stub rejects as an invalid query.
            bool equal = Take("o", "=");
            if (!equal && !Take("o", "<>") && !Take("o", "!="))
            {
                throw Invalid();
            }
            var right = ParseOperand();
            return o => AreEqual(left(o), right(o)) == equal;
        }

        Func<IDictionary<string, object>, object> ParseOperand()
        {
            if (Take("s"))
            {
                var text = Regex.Replace(_tokens[_position - 1].Groups["s"].Value, @"\\(.)", "$1");
                return o => text;
            }
            if (Take("n"))
            {
                var number = decimal.Parse(_tokens[_position - 1].Groups["n"].Value, CultureInfo.InvariantCulture);
                return o => number;
            }
            var name = TakeName();
            if (bool.TryParse(name, out var flag))
            {
                return o => flag;
            }
            return o => o != null && o.TryGetValue(name, out var value) ? value : null;
        }

        /// <summary>Null when the two cannot be compared (a null, an array or mixed kinds).</summary>
        static bool? AreEqual(object a, object b)
        {
            if (a == null || b == null || a is Array || b is Array)
            {
                return null;
            }
            var textA = Convert.ToString(a, CultureInfo.InvariantCulture);
            var textB = Convert.ToString(b, CultureInfo.InvariantCulture);
            if (a is bool || b is bool)
            {
                return bool.TryParse(textA, out var x) && bool.TryParse(textB, out var y) ? x == y : (bool?)null;
            }
            if (!(a is string && b is string)
                && decimal.TryParse(textA, NumberStyles.Float, CultureInfo.InvariantCulture, out var numberA)
                && decimal.TryParse(textB, NumberStyles.Float, CultureInfo.InvariantCulture, out var numberB))
            {
                return numberA == numberB;
            }
            return string.Equals(textA, textB, StringComparison.OrdinalIgnoreCase);
        }
    }
}
