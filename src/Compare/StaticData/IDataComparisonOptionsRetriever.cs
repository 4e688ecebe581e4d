/*
 * Turns SQL Server data settings into EngineDataCompareOptions; the settings argument may be null.
 */
using ZalriLio.Flyway.ComparisonCommandLine.Api.SqlServer;
using ZalriLio.SQLCompare.Engine;

namespace ZalriLio.Flyway.Comparison.SqlServer.Compare.StaticData;

internal interface IDataComparisonOptionsRetriever
{
    EngineDataCompareOptions GetComparisonOptions(SqlServerDataSettings? dataSettings);
}
