/*
 * Turns schema Difference and data TableDifference results, given a list of IFilter objects, into
 * ComparisonDifference records; the second call also takes compare Options to fetch the difference
 * text.
 */
using ZalriLio.Flyway.Comparison.SqlServer.Filters;
using ZalriLio.Flyway.ComparisonCommandLine.Api;
using ZalriLio.SQLCompare.Engine;
using ZalriLio.SQLDataCompare.Engine;

namespace ZalriLio.Flyway.Comparison.SqlServer.Compare;

internal interface IComparisonResultCreator
{
    IReadOnlyCollection<ComparisonDifference> ConvertResults(IEnumerable<Difference> schemaDifferences, IEnumerable<TableDifference> dataDifferences, IEnumerable<IFilter> filters);

    IReadOnlyCollection<ComparisonDifference> ConvertResultsAndFetchDiffText(IEnumerable<Difference> schemaDifferences, IEnumerable<TableDifference> dataDifferences, Options options, IEnumerable<IFilter> filters);
}
