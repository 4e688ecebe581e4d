/*
 * Checks how SqlServerConnectionStringConverter turns JDBC URLs into SqlClient connection strings,
 * and how an unreachable server surfaces from compare and find-invalid-objects. The shared URL
 * points at port 1 on localhost with a two-second login timeout, so the connection attempts are
 * expected to fail quickly. A small list logger captures what the converter reports about URL
 * properties it ignores.
 */
using Microsoft.Data.SqlClient;
using Xunit;
using ZalriLio.Flyway.ComparisonCommandLine;
using ZalriLio.Flyway.ComparisonCommandLine.Api;

namespace ZalriLio.Flyway.Comparison.SqlServer.Tests;

public sealed class LiveSqlServerTests
{
    private const string RefusedUrl = "jdbc:sqlserver://localhost:1;databaseName=Dev;user=sa;password=x;loginTimeout=2";

    /// <summary>
    /// Records both log levels into one list in call order, so a test can assert the exact lines.
    /// </summary>
    private sealed class ListLogger : ILogger
    {
        public List<string> Lines { get; } = [];

        public LogLevel LogLevel => LogLevel.Normal;

        public void LogImportantInfo(string message) => Lines.Add(message);

        public void LogVerbose(string message) => Lines.Add(message);
    }

    /// <summary>
    /// Builds a JDBC source with no extra properties; the username and password are optional
    /// overrides.
    /// </summary>
    private static DatabaseSource Source(string url, string? username = null, string? password = null) =>
        new(ComparisonSourceType.Jdbc, url, username, password, new Dictionary<string, string>());

    [Fact]
    public void JdbcCredentialsOnTheSourceWinAndUnknownPropertiesAreLogged()
    {
        var logger = new ListLogger();
        var converter = new SqlServerConnectionStringConverter(logger);

        // An unknown property is appended to an otherwise valid URL to trigger the converter's
        // ignore message.
        var fromUrl = new SqlConnectionStringBuilder(converter.FromJdbcConnection(Source(RefusedUrl + ";fancy=1")));
        var fromSource = new SqlConnectionStringBuilder(converter.FromJdbcConnection(Source(RefusedUrl, "app", "secret")));

        // The host and port become the SqlClient form "localhost,1", and loginTimeout maps to
        // ConnectTimeout.
        Assert.Equal(("localhost,1", "Dev", "sa", "x", 2), (fromUrl.DataSource, fromUrl.InitialCatalog, fromUrl.UserID, fromUrl.Password, fromUrl.ConnectTimeout));
        // Credentials given on the source take precedence over those in the URL.
        Assert.Equal(("app", "secret"), (fromSource.UserID, fromSource.Password));
        // Exactly one line is logged, for fancy alone; the known properties produce none.
        Assert.Equal(["fancy: The property fancy is not supported and was ignored"], logger.Lines);
    }

    [Fact]
    public void AJtdsUrlIsTheFallbackAndAnyOtherUrlFailsWithTheConvertersMessages()
    {
        var converter = new SqlServerConnectionStringConverter(new ListLogger());

        // jTDS form host:port/database;instance=… becomes "db\SQL1,1433", and the password comes
        // from the source.
        var jtds = new SqlConnectionStringBuilder(converter.FromJdbcConnection(Source("jdbc:jtds:sqlserver://db:1433/Dev;instance=SQL1;user=sa", password: "p")));
        var error = Assert.Throws<ComparisonException>(() => converter.FromJdbcConnection(Source("jdbc:oracle:thin:@x")));

        Assert.Equal(("db\\SQL1,1433", "Dev", "sa", "p"), (jtds.DataSource, jtds.InitialCatalog, jtds.UserID, jtds.Password));
        Assert.Equal(ComparisonError.Codes.ConnectionConversionFailed, error.Code);
        // A URL of any other scheme fails, and the message names the url field and the expected
        // jTDS prefix.
        Assert.Equal("url: jdbc:oracle:thin:@x is not a jdbc:jtds:sqlserver:// URL", error.Message);
    }

    [Fact]
    public void ARefusedConnectionIsAConnectionErrorForCompareAndFindInvalidObjects()
    {
        var directory = ProgramRunner.NewDirectory();
        // One anonymous source object is reused, so both verbs see the same failing URL.
        var source = new { type = "Jdbc", jdbcUrl = RefusedUrl, jdbcProperties = new { } };

        var (compareExitCode, compared, _) = ProgramRunner.Run("compare", new
        {
            projectId = "p", source, target = new { type = "Empty" }, comparisonSettings = new { }, excludes = Array.Empty<object>(), fetchDiffText = false,
        }, directory);
        var (findExitCode, found, _) = ProgramRunner.Run("find-invalid-objects", new { connectionDetails = source }, directory);

        Assert.Equal(1, compareExitCode);
        Assert.Equal(nameof(ComparisonError.Codes.UnknownConnectionError), (string)compared!["code"]!);
        // compare reports the connection failure directly under UnknownConnectionError.
        Assert.Contains("error occurred while establishing a connection to SQL Server", (string)compared["message"]!);
        Assert.Equal(1, findExitCode);
        Assert.Equal(nameof(ComparisonError.Codes.ErrorRetrievingInvalidObjects), (string)found!["code"]!);
        // find-invalid-objects wraps the same failure, so its text is found under innerError.
        Assert.Contains("error occurred while establishing a connection to SQL Server", (string)found["innerError"]!["message"]!);
    }
}
