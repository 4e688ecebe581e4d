/*
 * Combines SQL Server comparison settings, the filter expressions to exclude and a working
 * directory into one ComparisonSettings.
 */
using ZalriLio.Flyway.ComparisonCommandLine.Api;
using ZalriLio.Flyway.ComparisonCommandLine.Api.SqlServer;

namespace ZalriLio.Flyway.Comparison.SqlServer.Compare.Request;

internal interface IComparisonSettingsResolver
{
    ComparisonSettings Resolve(SqlServerComparisonSettings comparisonSettings, IEnumerable<FilterExpression> excludes, string workingDirectory);
}
