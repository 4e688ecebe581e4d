// Stand-in for the schema engine's filter files: per object type an Include flag and an
// expression over @SCHEMA and @NAME (=, <>, LIKE, NOT LIKE, AND, OR, NOT, TRUE, FALSE, brackets).
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace ZalriLio.SQLCompare.Engine.Filter;

public sealed class NamedFilter
{
    private NamedFilter(DifferenceFilter filter) => Filter = filter;

    public DifferenceFilter Filter { get; }

    public static NamedFilter LoadFromDisk(string path)
    {
        using var stream = File.OpenRead(path);
        return new NamedFilter(DifferenceFilter.LoadFromStream(stream));
    }
}

public sealed class DifferenceFilter
{
    private readonly List<Rule> _rules;

    private DifferenceFilter(List<Rule> rules) => _rules = rules;

    /// <summary>
    /// Include True keeps the objects its expression matches, False drops them; a type with no rule
    /// keeps all.
    /// </summary>
    public IEnumerable<Difference> FilterDifferences(IEnumerable<Difference> differences) =>
        differences.Where(d =>
        {
            var databaseObject = (d.ObjectIn1 ?? d.ObjectIn2)!;
            var rule = _rules.FirstOrDefault(r => r.Type.Equals(databaseObject.ObjectType.ToString(), StringComparison.OrdinalIgnoreCase)
                || r.Type.Equals(databaseObject.GetType().Name, StringComparison.OrdinalIgnoreCase));
            return rule == null || rule.Include == Evaluate(rule.Expression, databaseObject.Owner ?? "", databaseObject.Name);
        });

    public void SaveToStream(Stream stream) =>
        new XDocument(new XElement("NamedFilter", new XElement("Filter", new XElement("Filters",
            _rules.Select(r => new XElement(r.Type, new XAttribute("version", "1"),
                new XElement("Include", r.Include ? "True" : "False"), new XElement("Expression", r.Expression))))))).Save(stream);

    public static DifferenceFilter LoadFromStream(Stream stream)
    {
        var filters = XDocument.Load(stream).Root?.Element("Filter")?.Element("Filters");
        return new DifferenceFilter(filters?.Elements().Select(e => new Rule(e.Name.LocalName,
            string.Equals(e.Element("Include")?.Value.Trim(), "True", StringComparison.OrdinalIgnoreCase),
            e.Element("Expression")?.Value ?? "")).ToList() ?? []);
    }

    /// <summary>
    /// An empty expression matches nothing.
    /// </summary>
    internal static bool Evaluate(string expression, string schema, string name)
    {
        var tokens = Regex.Matches(expression, @"'(?:[^']|'')*'|<>|[()=]|@?\w+").Select(m => m.Value).ToList();
        if (tokens.Count == 0)
        {
            return false;
        }
        var parser = new ExpressionParser(tokens, schema, name);
        var result = parser.Or();
        return parser.AtEnd ? result : throw new FormatException($"Unexpected '{tokens[parser.Position]}' in filter expression {expression}");
    }

    private sealed record Rule(string Type, bool Include, string Expression);

    private sealed class ExpressionParser(List<string> tokens, string schema, string name)
    {
        public int Position { get; private set; }

        public bool AtEnd => Position == tokens.Count;

        public bool Or()
        {
            var result = And();
            while (Accept("OR"))
            {
                result |= And();
            }
            return result;
        }

        private bool And()
        {
            var result = Not();
            while (Accept("AND"))
            {
                result &= Not();
            }
            return result;
        }

        private bool Not()
        {
            if (Accept("NOT"))
            {
                return !Not();
            }
            if (Accept("("))
            {
                var result = Or();
                return Accept(")") ? result : throw new FormatException("Missing ')' in filter expression");
            }
            if (Accept("TRUE"))
            {
                return true;
            }
            if (Accept("FALSE"))
            {
                return false;
            }
            var value = Next().ToUpperInvariant() switch
            {
                "@SCHEMA" => schema,
                "@NAME" => name,
                var other => throw new FormatException($"Unexpected '{other}' in filter expression"),
            };
            var negate = Accept("NOT");
            var op = Next().ToUpperInvariant();
            var literal = Next();
            if (literal.Length < 2 || literal[0] != '\'')
            {
                throw new FormatException($"Expected a quoted string in filter expression, found {literal}");
            }
            literal = literal[1..^1].Replace("''", "'");
            var matches = op switch
            {
                "=" => value.Equals(literal, StringComparison.OrdinalIgnoreCase),
                "<>" => !value.Equals(literal, StringComparison.OrdinalIgnoreCase),
                "LIKE" => Regex.IsMatch(value, "^" + Regex.Escape(literal).Replace("%", ".*").Replace("_", ".") + "$",
                    RegexOptions.IgnoreCase | RegexOptions.Singleline),
                _ => throw new FormatException($"Unexpected '{op}' in filter expression"),
            };
            return negate ? !matches : matches;
        }

        private bool Accept(string token)
        {
            if (!AtEnd && tokens[Position].Equals(token, StringComparison.OrdinalIgnoreCase))
            {
                Position++;
                return true;
            }
            return false;
        }

        private string Next() => AtEnd ? throw new FormatException("The filter expression ends too soon") : tokens[Position++];
    }
}
