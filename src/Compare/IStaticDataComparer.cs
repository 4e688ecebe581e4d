/*
 * Compares data between two IDatabase objects for the configured static data tables under SQL
 * Server data settings, and returns an IComparisonSession.
 */
using ZalriLio.Flyway.ComparisonCommandLine.Api;
using ZalriLio.Flyway.ComparisonCommandLine.Api.SqlServer;
using ZalriLio.SQLCompare.Engine;
using ZalriLio.SQLDataCompare.Engine;

namespace ZalriLio.Flyway.Comparison.SqlServer.Compare;

internal interface IStaticDataComparer
{
    IComparisonSession Compare(IDatabase source, IDatabase target, SqlServerDataSettings dataSettings, IReadOnlyCollection<ConfiguredStaticDataTable> staticDataTables);
}
