/*
 * Holds the JDBC property key that is read as the SQL Server access token.
 */
namespace ZalriLio.Flyway.Comparison.SqlServer.Compare.Request;

internal sealed class SqlServerJdbcPropertyNames
{
	public const string AccessToken = "accessToken";
}
