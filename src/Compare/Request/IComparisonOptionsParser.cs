/*
 * Maps SQL Server schema settings onto the compare engine's Options object.
 */
using ZalriLio.Flyway.ComparisonCommandLine.Api.SqlServer;
using ZalriLio.SQLCompare.Engine;

namespace ZalriLio.Flyway.Comparison.SqlServer.Compare.Request;

internal interface IComparisonOptionsParser
{
    Options ParseOptions(SqlServerSchemaSettings settings);
}
