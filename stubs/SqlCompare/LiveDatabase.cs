// Part of the schema engine stand-in: reads a live SQL Server database's catalog, rows and
// invalid references. Values travel as parameters and identifiers are quoted.
using System.Data.Common;
using System.Globalization;
using System.Text;
using ZalriLio.Shared.ComparisonInterfaces.SqlServer;
using ZalriLio.SQLCompare.Engine.Model.SqlServerVersioning;
using ZalriLio.SQLCompare.Logging.Log;
using ZalriLio.SQLDataCompare.Engine.ResultsStore;

namespace ZalriLio.SQLCompare.Engine
{
    internal static class LiveDatabase
    {
        private const string ModulesQuery = """
            SELECT m.definition FROM sys.sql_modules m JOIN sys.objects o ON o.object_id = m.object_id
            WHERE o.is_ms_shipped = 0 AND o.type IN ('V', 'P', 'FN', 'IF', 'TF') ORDER BY o.object_id
            """;

        private const string SchemasQuery = "SELECT name FROM sys.schemas WHERE schema_id BETWEEN 5 AND 16383 ORDER BY name";

        private const string ColumnsQuery = """
            SELECT s.name, t.name, t.is_memory_optimized, c.name, TYPE_NAME(c.user_type_id), c.max_length, c.precision, c.scale, c.is_nullable,
                CAST(CASE WHEN EXISTS (SELECT 1 FROM sys.indexes i JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id
                    WHERE i.object_id = t.object_id AND i.is_primary_key = 1 AND ic.column_id = c.column_id) THEN 1 ELSE 0 END AS bit)
            FROM sys.tables t JOIN sys.schemas s ON s.schema_id = t.schema_id JOIN sys.columns c ON c.object_id = t.object_id
            WHERE t.is_ms_shipped = 0 ORDER BY s.name, t.name, c.column_id
            """;

        private const string VersionQuery = """
            SELECT CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(128)), d.compatibility_level, CAST(SERVERPROPERTY('EngineEdition') AS int), d.collation_name
            FROM sys.databases d WHERE d.name = @database
            """;

        /// <summary>
        /// Adds the database's schemas, modules and tables (as CREATE TABLE text) to the reader's
        /// model and returns its version data.
        /// </summary>
        public static (SqlVersion, string?) Read(DbConnectionInstructions instructions, ScriptReader reader) =>
            Run(instructions, connection =>
            {
                foreach (var schema in Query(connection, SchemasQuery, r => r.GetString(0)))
                {
                    reader.Read($"CREATE SCHEMA {Quote(schema)}", null, null);
                }
                foreach (var module in Query(connection, ModulesQuery, r => r.GetString(0)))
                {
                    reader.Read(module, null, null);
                }
                var columns = Query(connection, ColumnsQuery, r => (Table: $"{Quote(r.GetString(0))}.{Quote(r.GetString(1))}",
                    MemoryOptimized: r.GetBoolean(2), Column: ColumnText(r), Key: r.GetBoolean(9) ? Quote(r.GetString(3)) : null));
                foreach (var table in columns.GroupBy(c => c.Table))
                {
                    var keys = table.Where(c => c.Key != null).Select(c => c.Key).ToList();
                    reader.Read($"CREATE TABLE {table.Key} ({Environment.NewLine}    " + string.Join("," + Environment.NewLine + "    ", table.Select(c => c.Column)
                        .Concat(keys.Count > 0 ? [$"PRIMARY KEY ({string.Join(", ", keys)})"] : [])) + $"{Environment.NewLine})"
                        + (table.First().MemoryOptimized ? " WITH (MEMORY_OPTIMIZED = ON)" : ""), null, null);
                }
                reader.Complete();
                return Query(connection, VersionQuery, r => (new SqlVersion(Version.Parse(r.GetString(0)), r.GetByte(1), r.GetInt32(2)), r.IsDBNull(3) ? null : r.GetString(3)),
                    ("@database", instructions.Database)).Single();
            });

        public static List<object?[]> ReadRows(DbConnectionInstructions instructions, Table table) =>
            Run(instructions, connection => Query(connection,
                $"SELECT {string.Join(", ", table.Fields.Select(f => Quote(f.Name)))} FROM {Quote(table.Owner!)}.{Quote(table.Name)}",
                r => Enumerable.Range(0, r.FieldCount).Select(i => ValueOf(r.GetValue(i))).ToArray()));

        public static T Run<T>(DbConnectionInstructions instructions, Func<DbConnection, T> read)
        {
            using var connection = instructions.Connect(instructions.Database);
            Logger.Log("Registration", $"Connecting to {instructions.Database} on {instructions.DataSource}");
            connection.Open();
            var session = instructions.LogRecorder.StartSession(connection, message => Logger.Log("Server", message));
            try
            {
                return read(connection);
            }
            finally
            {
                session.StopRecording();
            }
        }

        public static List<T> Query<T>(DbConnection connection, string sql, Func<DbDataReader, T> read, params (string Name, object Value)[] parameters)
        {
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            foreach (var (name, value) in parameters)
            {
                var parameter = command.CreateParameter();
                parameter.ParameterName = name;
                parameter.Value = value;
                command.Parameters.Add(parameter);
            }
            using var reader = command.ExecuteReader();
            var results = new List<T>();
            while (reader.Read())
            {
                results.Add(read(reader));
            }
            return results;
        }

        private static string ColumnText(DbDataReader r)
        {
            var type = r.GetString(4);
            var length = r.GetInt16(5);
            var size = type switch
            {
                "varchar" or "char" or "varbinary" or "binary" => length == -1 ? "(max)" : $"({length})",
                "nvarchar" or "nchar" => length == -1 ? "(max)" : $"({length / 2})",
                "decimal" or "numeric" => $"({r.GetByte(6)}, {r.GetByte(7)})",
                "datetime2" or "time" or "datetimeoffset" => $"({r.GetByte(7)})",
                _ => "",
            };
            return $"{Quote(r.GetString(3))} [{type}]{size} {(r.GetBoolean(8) ? "NULL" : "NOT NULL")}";
        }

        private static string Quote(string name) => $"[{name.Replace("]", "]]")}]";

        private static object? ValueOf(object value) => value switch
        {
            DBNull => null,
            byte[] bytes => new Blob(bytes),
            bool b => new SqlText(b ? "1" : "0"),
            string or DateTime or DateTimeOffset or TimeSpan or Guid => Convert.ToString(value, CultureInfo.InvariantCulture),
            _ => new SqlText(Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""),
        };
    }
}

namespace ZalriLio.SQLCompare.Engine.InvalidObjects
{
    public sealed record InvalidObject(string SchemaName, string ObjectName, string ObjectType, string QueryType);

    public interface IInvalidObjectsDetector
    {
        IEnumerable<InvalidObject> FindInvalidObjects(DbConnectionInstructions connectionInstructions);
    }

    /// <summary>
    /// Lists the objects whose references do not resolve to an object.
    /// </summary>
    public sealed class InvalidObjectsDetector : IInvalidObjectsDetector
    {
        private const string Query = """
            SELECT DISTINCT s.name, o.name, o.type, d.referenced_server_name, d.referenced_database_name
            FROM sys.sql_expression_dependencies d JOIN sys.objects o ON o.object_id = d.referencing_id JOIN sys.schemas s ON s.schema_id = o.schema_id
            WHERE d.referenced_id IS NULL AND d.is_ambiguous = 0 AND o.is_ms_shipped = 0
            """;

        public IEnumerable<InvalidObject> FindInvalidObjects(DbConnectionInstructions connectionInstructions) =>
            LiveDatabase.Run(connectionInstructions, connection => LiveDatabase.Query(connection, Query, r => new InvalidObject(
                r.GetString(0),
                r.GetString(1),
                r.GetString(2).Trim() switch
                {
                    "V" => nameof(ObjectType.View),
                    "P" => nameof(ObjectType.Procedure),
                    "FN" or "IF" or "TF" => nameof(ObjectType.Function),
                    "U" => nameof(ObjectType.Table),
                    var other => other,
                },
                !r.IsDBNull(3) ? "Linked Server" : !r.IsDBNull(4) ? "Cross DB" : "Local")));
    }
}
