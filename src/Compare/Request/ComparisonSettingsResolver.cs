/*
 * Builds the comparison settings from the user's SQL Server settings and exclusion patterns. It
 * combines the parsed options with two filters: one loaded from the filter file and one built from
 * the regex excludes. The regex filter matches case-sensitively only when the parsed options turn
 * on case-sensitive object definition.
 */
using System.Collections.Generic;
using ZalriLio.Flyway.Comparison.SqlServer.Filters;
using ZalriLio.Flyway.ComparisonCommandLine.Api.SqlServer;
using ZalriLio.SQLCompare.Engine;
using ComparisonApiFilterExpression = ZalriLio.Flyway.ComparisonCommandLine.Api.FilterExpression;

namespace ZalriLio.Flyway.Comparison.SqlServer.Compare.Request;

internal sealed class ComparisonSettingsResolver : IComparisonSettingsResolver
{
    private readonly IFilterFactory _filterFactory;
    private readonly IComparisonOptionsParser _comparisonOptionsParser;

    public ComparisonSettingsResolver(IFilterFactory filterFactory, IComparisonOptionsParser comparisonOptionsParser)
    {
        _filterFactory = filterFactory;
        _comparisonOptionsParser = comparisonOptionsParser;
    }

    public ComparisonSettings Resolve(SqlServerComparisonSettings comparisonSettings, IEnumerable<ComparisonApiFilterExpression> excludes, string workingDirectory)
    {
        // A null settings object is passed on as a null filter path and null options, leaving
        // defaults to the factory and parser.
        var filter = _filterFactory.CreateFilter(comparisonSettings?.FilterFile, workingDirectory);
        var options = _comparisonOptionsParser.ParseOptions(comparisonSettings?.Options);
	    var caseSensitiveObjectFilteringEnabled = options.IsOptionSet(Options.CaseSensitiveObjectDefinition.ToString());
		var ignoredRegexFilter = new RegexFilter(excludes, caseSensitiveObjectFilteringEnabled);


	    // The filter-file filter comes first in the array and the regex exclusion filter second.
	    return new ComparisonSettings(
		    options,
		    new IFilter[] { filter, ignoredRegexFilter });
    }
}
