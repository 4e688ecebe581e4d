/*
 * Turns a comparison source into an engine database model that can be compared. Convert picks a
 * path by source type: a live database, a scripts folder, a snapshot file, or an empty database
 * with default objects. The database and folder paths register the model with the engine and map
 * failures to ComparisonException error codes. Relative folder and snapshot paths are resolved
 * against the working directory through the injected file system.
 */
using System.Data;
using System.Data.Common;
using System.IO.Abstractions;
using System.Text;
using ZalriLio.ConnectionStringConverter;
using ZalriLio.Flyway.Comparison.SqlServer.Compare.Request;
using ZalriLio.Flyway.Comparison.SqlServer.ConnectionInstructions;
using ZalriLio.Flyway.Comparison.SqlServer.Snapshot;
using ZalriLio.Flyway.ComparisonCommandLine;
using ZalriLio.Flyway.ComparisonCommandLine.Api;
using ZalriLio.SQLCompare.Engine;
using ZalriLio.Shared.ComparisonInterfaces.SqlServer;
using ZalriLio.SQLCompare.Engine.Model.DatabaseObjects;
using ZalriLio.SQLCompare.Engine.ReadFromFolder;
using Microsoft.Data.SqlClient;
using IDatabase = ZalriLio.SQLCompare.Engine.IDatabase;

namespace ZalriLio.Flyway.Comparison.SqlServer.Compare;

internal sealed class ComparisonSourceConverter : IComparisonSourceConverter
{
    private readonly ISqlServerConnectionStringConverter connectionStringConverter;
    private readonly ISnapshotSerializer snapshotSerializer;
    private readonly IFileSystem fileSystem;
    private readonly ILogger logger;

    public ComparisonSourceConverter(
        ISqlServerConnectionStringConverter connectionStringConverter,
        ISnapshotSerializer snapshotSerializer,
        IFileSystem fileSystem,
        ILogger logger)
    {
        this.connectionStringConverter = connectionStringConverter;
        this.snapshotSerializer = snapshotSerializer;
        this.fileSystem = fileSystem;
        this.logger = logger;
    }
    
    /// <summary>
    /// The switch runs inside Task.Run, so an unsupported source type does not throw here. Its
    /// ArgumentOutOfRangeException faults the returned task and surfaces when the caller awaits it.
    /// </summary>
    public Task<IDatabase> Convert(ComparisonSource comparisonSource, Options compareOptions, string workingDirectory)
    {
        return Task.Run(() => comparisonSource switch
        {
            DatabaseSource databaseSource => ConvertDatabase(databaseSource, compareOptions),
            ScriptsFolderSource folderSource => ConvertScriptsFolder(folderSource, compareOptions, workingDirectory),
            SnapshotSource snapshotSource => snapshotSerializer.FromSnapshot(GetAbsolutePath(snapshotSource.Path, workingDirectory), compareOptions),
            EmptySource => ConvertEmpty(),
            _ => throw new ArgumentOutOfRangeException(nameof(comparisonSource))
        });
    }
    
    private IDatabase ConvertDatabase(DatabaseSource databaseSource, Options compareOptions)
    {
        // The JDBC-style source is turned into an ADO.NET connection string. The access token is
        // read separately and is null when the JDBC properties lack it.
        var connectionString = connectionStringConverter.FromJdbcConnection(databaseSource);
        var accessToken = databaseSource.JdbcProperties.GetValueOrDefault(SqlServerJdbcPropertyNames.AccessToken);
        
        var database = new Database();
        // The builder is used only to read the catalog and server names from the converted string.
        var connectionStringBuilder = new SqlConnectionStringBuilder(connectionString);
        
        var connectionInstructions = new DbConnectionInstructions(
            connectionStringBuilder.InitialCatalog, 
            _ => new SqlConnection(connectionString) { AccessToken = accessToken }, 
            new SqlServerLogRecorder(),
            connectionStringBuilder.DataSource);
        
        try
        {
            database.Register(connectionInstructions, compareOptions);
        }
        catch (Exception e)
        {
            logger.LogVerbose(e.Message + Environment.NewLine + e.StackTrace);
            // The full trace is logged only at verbose level. The thrown error keeps the message
            // and is classified by ConvertDatabaseRegistrationException.
            throw ConvertDatabaseRegistrationException(e);
        }

        return database;
    }
    
    private IDatabase ConvertScriptsFolder(ScriptsFolderSource folderSource, Options compareOptions, string workingDirectory)
    {
        var database = new Database();
        var correctedFolderPath = GetAbsolutePath(folderSource.Path, workingDirectory);

        // A missing folder is created on disk before reading, so a new path is read as an empty
        // folder; this is a side effect on the file system.
        if (!fileSystem.Directory.Exists(correctedFolderPath))
        {
            fileSystem.Directory.CreateDirectory(correctedFolderPath);
        }

        var dataSource = new FolderDataSource(correctedFolderPath);
        
        try
        {
            dataSource.RefreshFromPath();
            database.Register(
                dataSource.Path,
                dataSource.DatabaseInformation,
                compareOptions);
        }
        catch (AggregateException e)
        {
            // An aggregate holding exactly one inner exception is unwrapped so the user sees that
            // exception's message. With two or more inner exceptions, the aggregate itself is
            // reported.
            var exception = e.InnerExceptions.Count == 1 ? e.InnerExceptions.First() : e;
            throw new ComparisonException(ComparisonError.Codes.ScriptParsingFailed, exception.Message, exception);
        }
        catch (Exception e)
        {
            logger.LogVerbose(e.Message + Environment.NewLine + e.StackTrace);
            throw new ComparisonException(ComparisonError.Codes.ScriptParsingFailed, e.Message, e);
        }

        var disableSyntaxCheckEnvVar =
            Environment.GetEnvironmentVariable("FLYWAY_DESKTOP_COMPARE_DISABLE_SQLSERVER_SYNTAX_CHECK");
        // Any non-empty value of this environment variable skips the syntax check. Parser warnings
        // never block, and only Error-type messages do.
        if (string.IsNullOrEmpty(disableSyntaxCheckEnvVar) && database.ParserMessages.Any(m => m.Type == ParserMessageType.Error))
        {
            // All error messages go into one ComparisonException: a header naming the folder, then
            // the line number, file name and line text for each error.
            var messageBuilder = new StringBuilder().AppendLine($"Syntax Error in {dataSource.Path}");

            foreach (var message in database.ParserMessages.Where(m => m.Type == ParserMessageType.Error))
            {
                messageBuilder.AppendLine($"Invalid Syntax found on line {message.LineNumber} in {message.File.Name}")
                    .AppendLine($"Line Text: {message.LineText}");
            }

            throw new ComparisonException(ComparisonError.Codes.ScriptParsingFailed, messageBuilder.ToString());
        }

        return database;
    }

    private static IDatabase ConvertEmpty()
    {
        var database = EmptyDatabase.GetInstance();
        // Create default objects
        DatabaseDefaults.CreateDefaultObjects(database);
        return database;
    }

    private static ComparisonException ConvertDatabaseRegistrationException(Exception e)
    {
        // A single-inner AggregateException is unwrapped recursively, so nested single wrappers
        // reduce to the innermost cause.
        if (e is AggregateException {InnerExceptions: {Count: 1}} aggregateException)
        {
            return ConvertDatabaseRegistrationException(aggregateException.InnerExceptions.First());
        }

        // Database-driver errors and the named authentication exception type become connection
        // errors, and the inner exception is not attached. Type.GetType returns null when that
        // name does not resolve, which makes the second test false.
        if (e is DbException || e.GetType().IsAssignableFrom(Type.GetType("com.microsoft.aad.adal4j.AuthenticationException")))
        {
            return new ComparisonException(ComparisonError.Codes.UnknownConnectionError, e.Message);
        }
        
        // Any other registration failure is reported as a parse failure and keeps the original
        // exception as its inner exception.
        return new ComparisonException(ComparisonError.Codes.ScriptParsingFailed, e.Message, e);
    }

    private string GetAbsolutePath(string path, string workingDirectory)
    {
        // For example, "migrations" with working directory "/work" becomes "/work/migrations",
        // while a rooted "/abs/snap" is returned unchanged.
        return fileSystem.Path.IsPathRooted(path) ? path : fileSystem.Path.Combine(workingDirectory, path);
    }
}
