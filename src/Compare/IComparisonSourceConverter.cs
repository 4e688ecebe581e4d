/*
 * Asynchronously turns a ComparisonSource into an engine IDatabase, using compare Options and a
 * working directory.
 */
using ZalriLio.Flyway.ComparisonCommandLine.Api;
using ZalriLio.SQLCompare.Engine;

namespace ZalriLio.Flyway.Comparison.SqlServer.Compare;

internal interface IComparisonSourceConverter
{
    Task<IDatabase> Convert(ComparisonSource comparisonSource, Options compareOptions, string workingDirectory);
}
