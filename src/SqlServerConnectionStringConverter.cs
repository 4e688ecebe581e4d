/*
 * Turns a JDBC SQL Server URL plus optional credentials into an ADO.NET connection string. The URL
 * is first parsed as a Microsoft JDBC URL. If that produces no ADO model, it is parsed as a jTDS
 * URL instead. The resulting ADO model is then rendered as a string. Errors reported alongside
 * successful results are logged once the string is built, while a missing result raises a
 * ComparisonException carrying every error message.
 */
using ZalriLio.ConnectionStringConverter;
using ZalriLio.ConnectionStringConverter.Connection.SqlServer;
using ZalriLio.ConnectionStringConverter.StringConverters.SqlServer;
using ZalriLio.ConnectionStringConverter.ModelConverters.SqlServer;
using ZalriLio.Flyway.ComparisonCommandLine;
using ZalriLio.Flyway.ComparisonCommandLine.Api;
using ConnectionError = ZalriLio.ConnectionStringConverter.ConversionError;

namespace ZalriLio.Flyway.Comparison.SqlServer;

internal sealed class SqlServerConnectionStringConverter : ISqlServerConnectionStringConverter
{
	private ILogger _logger;

	public SqlServerConnectionStringConverter(ILogger logger)
	{
		_logger = logger;
		_stringToJdbc = new JdbcSqlServerConnectionStringConverter();
		_stringToJdbcJtds = new JdbcJtdsSqlServerConnectionStringConverter();
		_adoToJdbc = new AdoSqlServerToJdbcSqlServerConverter();
		_adoToJdbcJtds = new AdoSqlServerToJdbcJtdsSqlServerConverter();
		_adoToString = new AdoSqlServerConnectionStringConverter();
	}

	public string FromJdbcConnection(DatabaseSource source)
	{
		var adoConversion = TryFromJdbcConnection(source);
		if (adoConversion.Result == null)
		{
			// The fallback result replaces the first one entirely, so only the jTDS attempt's
			// errors are reported or logged.
			adoConversion = TryFromJdbcJtdsConnection(source);
		}
		var adoConnection = adoConversion.ResultOrThrow(CreateError);
		var connectionStringConversion = _adoToString.ToConnectionString(adoConnection);
		var connectionString = connectionStringConversion.ResultOrThrow(CreateError);
		// Logging happens only after both steps succeed. On failure, CreateError puts the messages
		// into the exception instead.
		LogResults(adoConversion.Errors, connectionStringConversion.Errors);
		return connectionString;
	}

	private ConversionResult<AdoSqlServer> TryFromJdbcConnection(DatabaseSource source)
	{
		var (jdbcResult, errorsResult) = _stringToJdbc.FromConnectionString(source.JdbcUrl);
		if (jdbcResult == null) return new(null, errorsResult);

		// Credentials given on the source override any in the URL, and a null source value keeps
		// the URL's.
		jdbcResult.UserName = source.Username ?? jdbcResult.UserName;
		jdbcResult.Password = source.Password ?? jdbcResult.Password;

		var (adoResult, errorsAdo) = _adoToJdbc.Convert(jdbcResult);

		// Parse and conversion errors are merged so the caller sees both steps' messages.
		var errors = errorsResult.Concat(errorsAdo).ToArray();
		return new(adoResult, errors);
	}

	private ConversionResult<AdoSqlServer> TryFromJdbcJtdsConnection(DatabaseSource source)
	{
		var (jdbcResult, errorsResult) = _stringToJdbcJtds.FromConnectionString(source.JdbcUrl);
		if (jdbcResult == null) return new(null, errorsResult);

		jdbcResult.User = source.Username ?? jdbcResult.User;
		jdbcResult.Password = source.Password ?? jdbcResult.Password;

		var (adoResult, errorsAdo) = _adoToJdbcJtds.Convert(jdbcResult);

		var errors = errorsResult.Concat(errorsAdo).ToArray();
		return new(adoResult, errors);
	}

	private void LogResults(params IEnumerable<ConnectionError>[] errors)
	{
		foreach (var error in errors.SelectMany(x => x))
		{
			_logger.LogImportantInfo(error.ToLogMessage());
		}
	}

	private static Exception CreateError(IEnumerable<ConnectionError> errors)
	{
		// Example: two errors whose log messages are "A" and "B" produce "A", a newline, then "B".
		var errorMessage = string.Join(Environment.NewLine, errors.Select(x => x.ToLogMessage()));
		return new ComparisonException(ComparisonError.Codes.ConnectionConversionFailed, errorMessage);
	}

	private readonly JdbcSqlServerConnectionStringConverter _stringToJdbc;
	private readonly JdbcJtdsSqlServerConnectionStringConverter _stringToJdbcJtds;
	private readonly AdoSqlServerToJdbcSqlServerConverter _adoToJdbc;
	private readonly AdoSqlServerToJdbcJtdsSqlServerConverter _adoToJdbcJtds;
	private readonly AdoSqlServerConnectionStringConverter _adoToString;
}
