/*
 * Turns a JDBC-based DatabaseSource into a SQL Server connection string.
 */
using ZalriLio.Flyway.ComparisonCommandLine.Api;

namespace ZalriLio.Flyway.Comparison.SqlServer;

internal interface ISqlServerConnectionStringConverter
{
    string FromJdbcConnection(DatabaseSource source);
}
