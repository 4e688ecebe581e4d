// A small working replacement for the connection string converter: JDBC and jTDS SQL Server URLs
// parsed into models, and models turned into an ADO.NET connection string. An unknown key is a
// non-fatal error; a URL of another form gives no result.
using Microsoft.Data.SqlClient;
using ZalriLio.ConnectionStringConverter.Connection.SqlServer;

namespace ZalriLio.ConnectionStringConverter
{
    public sealed record ConversionError(string Key, string Message)
    {
        public string ToLogMessage() => $"{Key}: {Message}";
    }

    public sealed record ConversionResult<T>(T? Result, IReadOnlyCollection<ConversionError> Errors) where T : class
    {
        public T ResultOrThrow(Func<IEnumerable<ConversionError>, Exception> createError) => Result ?? throw createError(Errors);
    }

    internal static class UrlParser
    {
        /// <summary>
        /// Splits "prefix + server;key=value;..." into the server part and the properties, or null
        /// when the URL has another prefix.
        /// </summary>
        public static (string Server, Dictionary<string, string> Properties)? Parse(string url, string prefix)
        {
            if (!url.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            var parts = url[prefix.Length..].Split(';', StringSplitOptions.RemoveEmptyEntries);
            var properties = parts.Skip(1).Select(p => p.Split('=', 2))
                .ToDictionary(p => p[0].Trim(), p => p.Length > 1 ? p[1].Trim() : "", StringComparer.OrdinalIgnoreCase);
            return (parts.FirstOrDefault() ?? "", properties);
        }

        public static string? Take(Dictionary<string, string> properties, params string[] keys)
        {
            string? value = null;
            foreach (var key in keys)
            {
                if (properties.Remove(key, out var found))
                {
                    value ??= found;
                }
            }
            return value;
        }

        public static ConversionResult<AdoSqlServer> ToAdo(AdoSqlServer ado, Dictionary<string, string> properties, IReadOnlyDictionary<string, Action<string>> known)
        {
            var errors = new List<ConversionError>();
            foreach (var (key, value) in properties)
            {
                if (known.FirstOrDefault(k => k.Key.Equals(key, StringComparison.OrdinalIgnoreCase)).Value is { } apply)
                {
                    apply(value);
                }
                else
                {
                    errors.Add(new ConversionError(key, $"The property {key} is not supported and was ignored"));
                }
            }
            return new(ado, errors);
        }
    }
}

namespace ZalriLio.ConnectionStringConverter.Connection.SqlServer
{
    public sealed class JdbcSqlServer
    {
        public string Host { get; set; } = "";

        public string? Instance { get; set; }

        public int? Port { get; set; }

        public string? Database { get; set; }

        public string? UserName { get; set; }

        public string? Password { get; set; }

        public Dictionary<string, string> Properties { get; } = new(StringComparer.OrdinalIgnoreCase);
    }

    public sealed class JdbcJtdsSqlServer
    {
        public string Host { get; set; } = "";

        public int? Port { get; set; }

        public string? Database { get; set; }

        public string? User { get; set; }

        public string? Password { get; set; }

        public Dictionary<string, string> Properties { get; } = new(StringComparer.OrdinalIgnoreCase);
    }

    public sealed class AdoSqlServer
    {
        public required string DataSource { get; set; }

        public string? InitialCatalog { get; set; }

        public string? UserId { get; set; }

        public string? Password { get; set; }

        public bool IntegratedSecurity { get; set; }

        public bool? Encrypt { get; set; }

        public bool? TrustServerCertificate { get; set; }

        public int? ConnectTimeout { get; set; }

        public string? ApplicationName { get; set; }
    }
}

namespace ZalriLio.ConnectionStringConverter.StringConverters.SqlServer
{
    /// <summary>
    /// jdbc:sqlserver://host[\instance][:port][;key=value...]
    /// </summary>
    public sealed class JdbcSqlServerConnectionStringConverter
    {
        public ConversionResult<JdbcSqlServer> FromConnectionString(string url)
        {
            if (UrlParser.Parse(url, "jdbc:sqlserver://") is not ({ } server, { } properties))
            {
                return new(null, [new ConversionError("url", $"{url} is not a jdbc:sqlserver:// URL")]);
            }
            var (hostAndInstance, port) = server.Split(':', 2) is [var h, var p] ? (h, p) : (server, null);
            var (host, instance) = hostAndInstance.Split('\\', 2) is [var a, var b] ? (a, b) : (hostAndInstance, null);
            var model = new JdbcSqlServer
            {
                Host = UrlParser.Take(properties, "serverName") ?? host,
                Instance = UrlParser.Take(properties, "instanceName") ?? instance,
                Port = int.TryParse(UrlParser.Take(properties, "portNumber", "port") ?? port, out var number) ? number : null,
                Database = UrlParser.Take(properties, "databaseName", "database"),
                UserName = UrlParser.Take(properties, "user", "userName"),
                Password = UrlParser.Take(properties, "password"),
            };
            foreach (var (key, value) in properties)
            {
                model.Properties[key] = value;
            }
            return new(model, []);
        }
    }

    /// <summary>
    /// jdbc:jtds:sqlserver://host[:port][/database][;key=value...]
    /// </summary>
    public sealed class JdbcJtdsSqlServerConnectionStringConverter
    {
        public ConversionResult<JdbcJtdsSqlServer> FromConnectionString(string url)
        {
            if (UrlParser.Parse(url, "jdbc:jtds:sqlserver://") is not ({ } server, { } properties))
            {
                return new(null, [new ConversionError("url", $"{url} is not a jdbc:jtds:sqlserver:// URL")]);
            }
            var (hostAndPort, database) = server.Split('/', 2) is [var h, var d] ? (h, d) : (server, null);
            var (host, port) = hostAndPort.Split(':', 2) is [var a, var p] ? (a, p) : (hostAndPort, null);
            var model = new JdbcJtdsSqlServer
            {
                Host = host,
                Port = int.TryParse(port, out var number) ? number : null,
                Database = UrlParser.Take(properties, "databaseName") ?? database,
                User = UrlParser.Take(properties, "user"),
                Password = UrlParser.Take(properties, "password"),
            };
            foreach (var (key, value) in properties)
            {
                model.Properties[key] = value;
            }
            return new(model, []);
        }
    }

    public sealed class AdoSqlServerConnectionStringConverter
    {
        public ConversionResult<string> ToConnectionString(AdoSqlServer ado)
        {
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = ado.DataSource,
                IntegratedSecurity = ado.IntegratedSecurity,
            };
            if (ado.InitialCatalog != null) builder.InitialCatalog = ado.InitialCatalog;
            if (ado.UserId != null) builder.UserID = ado.UserId;
            if (ado.Password != null) builder.Password = ado.Password;
            if (ado.Encrypt != null) builder.Encrypt = ado.Encrypt.Value ? SqlConnectionEncryptOption.Mandatory : SqlConnectionEncryptOption.Optional;
            if (ado.TrustServerCertificate != null) builder.TrustServerCertificate = ado.TrustServerCertificate.Value;
            if (ado.ConnectTimeout != null) builder.ConnectTimeout = ado.ConnectTimeout.Value;
            if (ado.ApplicationName != null) builder.ApplicationName = ado.ApplicationName;
            return new(builder.ConnectionString, []);
        }
    }
}

namespace ZalriLio.ConnectionStringConverter.ModelConverters.SqlServer
{
    public sealed class AdoSqlServerToJdbcSqlServerConverter
    {
        public ConversionResult<AdoSqlServer> Convert(JdbcSqlServer jdbc)
        {
            var ado = new AdoSqlServer
            {
                DataSource = jdbc.Host + (jdbc.Instance != null ? "\\" + jdbc.Instance : "") + (jdbc.Port != null ? "," + jdbc.Port : ""),
                InitialCatalog = jdbc.Database,
                UserId = jdbc.UserName,
                Password = jdbc.Password,
            };
            return UrlParser.ToAdo(ado, jdbc.Properties, new Dictionary<string, Action<string>>
            {
                ["encrypt"] = v => ado.Encrypt = !v.Equals("false", StringComparison.OrdinalIgnoreCase),
                ["trustServerCertificate"] = v => ado.TrustServerCertificate = bool.Parse(v),
                ["integratedSecurity"] = v => ado.IntegratedSecurity = bool.Parse(v),
                ["loginTimeout"] = v => ado.ConnectTimeout = int.Parse(v),
                ["applicationName"] = v => ado.ApplicationName = v,
            });
        }
    }

    public sealed class AdoSqlServerToJdbcJtdsSqlServerConverter
    {
        public ConversionResult<AdoSqlServer> Convert(JdbcJtdsSqlServer jtds)
        {
            var ado = new AdoSqlServer
            {
                DataSource = jtds.Host + (jtds.Port != null ? "," + jtds.Port : ""),
                InitialCatalog = jtds.Database,
                UserId = jtds.User,
                Password = jtds.Password,
            };
            return UrlParser.ToAdo(ado, jtds.Properties, new Dictionary<string, Action<string>>
            {
                ["instance"] = v => ado.DataSource = jtds.Host + "\\" + v + (jtds.Port != null ? "," + jtds.Port : ""),
                ["ssl"] = v => ado.Encrypt = !v.Equals("off", StringComparison.OrdinalIgnoreCase),
                ["loginTimeout"] = v => ado.ConnectTimeout = int.Parse(v),
            });
        }
    }
}
