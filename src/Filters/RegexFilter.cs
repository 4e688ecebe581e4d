/*
 * Drops schema-comparison differences whose object type, schema and name all match one of a set of
 * regular-expression triples. The filter can also save its configuration in a memento record that
 * rebuilds an equivalent filter. The patterns are compiled once in the constructor, and the Where
 * clause tests each difference only as the result is enumerated.
 */
using System.Text.RegularExpressions;
using ZalriLio.Flyway.ComparisonCommandLine.Api;
using ZalriLio.Shared.ComparisonInterfaces;
using ZalriLio.SQLCompare.Engine;

namespace ZalriLio.Flyway.Comparison.SqlServer.Filters;

internal sealed class RegexFilter : IFilter
{
    private readonly IReadOnlyCollection<ExcludePattern> _filterExpressions;
    private readonly bool _caseSensitive;

    public RegexFilter(IEnumerable<FilterExpression> filterExpressions, bool caseSensitive)
    {
        // Case sensitivity governs only the schema and name patterns; the object type pattern is
        // always case-insensitive, so a lowercase type pattern still matches the type's name.
        var regexOptions = caseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase;
        _filterExpressions = filterExpressions
            .Select(x =>
            {
                return new ExcludePattern(
                    new Regex(x.ObjectTypePattern, RegexOptions.IgnoreCase),
                    new Regex(x.SchemaPattern, regexOptions),
                    new Regex(x.NamePattern, regexOptions)
                );
            })
            .ToArray();
        _caseSensitive = caseSensitive;
    }

    public IEnumerable<Difference> FilterDifferences(IEnumerable<Difference> differences)
    {
        return differences.Where(NotExcluded);
    }

    /// <summary>
    /// Regex.ToString returns the pattern text, so the memento holds the original strings, and the
    /// regex options are rebuilt from CaseSensitive when the filter is recreated.
    /// </summary>
    public FilterMemento CreateMemento()
    {
        return new Memento(
            _filterExpressions.Select(x =>
                {
                    return new FilterExpression(
                        x.ObjectTypePattern.ToString(),
                        x.SchemaPattern.ToString(),
                        x.NamePattern.ToString()
                    );
                })
                .ToArray(),
            _caseSensitive
        );
    }

    private bool NotExcluded(Difference difference)
    {
        // A difference is removed when any single triple matches on all three parts. IsMatch is
        // unanchored, so the schema pattern "dbo" also matches "dbo_old" unless the pattern is
        // written with anchors.
        return !_filterExpressions.Any(x =>
            MatchesObjectTypePattern(x.ObjectTypePattern, difference) &&
            MatchesSchemaPattern(x.SchemaPattern, difference) &&
            MatchesNamePattern(x.NamePattern, difference)
        );
    }

    private static bool MatchesObjectTypePattern(Regex objectTypePattern, IDifference difference)
    {
        return objectTypePattern.IsMatch(difference.DatabaseObjectType.ToString());
    }

    private static bool MatchesSchemaPattern(Regex schemaPattern, Difference difference)
    {
        var objectSchema = GetObjectSchema(difference);
        // If neither side has an owner, the schema check fails, so such a difference is never
        // excluded.
        return objectSchema != null && schemaPattern.IsMatch(objectSchema);
    }

    private static bool MatchesNamePattern(Regex namePattern, Difference difference)
    {
        return namePattern.IsMatch(GetObjectName(difference));
    }

    private static string? GetObjectSchema(Difference difference)
    {
        // The object on the first side is preferred, with the second side as the fallback when the
        // first is absent; GetObjectName below uses the same order.
        return difference.ObjectIn1?.Owner ?? difference.ObjectIn2?.Owner;
    }

    private static string GetObjectName(Difference difference)
    {
        return difference.ObjectIn1?.Name ?? difference.ObjectIn2.Name;
    }

    private sealed record ExcludePattern(Regex ObjectTypePattern, Regex SchemaPattern, Regex NamePattern);

    internal sealed record Memento(IReadOnlyCollection<FilterExpression> FilterExpressions, bool CaseSensitive)
        : FilterMemento
    {
        public override FilterType FilterType => FilterType.Regex;

        internal override IFilter CreateFilter()
        {
            return new RegexFilter(FilterExpressions, CaseSensitive);
        }
    }
}
