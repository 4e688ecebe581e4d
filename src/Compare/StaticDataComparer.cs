/*
 * Runs a row-level data comparison limited to the configured static-data tables, minus their
 * excluded columns. The public Compare builds case-insensitive "[schema].[table]" and
 * "[schema].[table].[column]" lookups. The private Compare then creates table mappings between
 * source and target, marks which tables and columns are included, and runs the session only when
 * at least one table remains. Engine failures are logged at verbose level and rethrown as
 * ComparisonException.
 */
using System.Collections.Immutable;
using ZalriLio.Flyway.Comparison.SqlServer.Compare.StaticData;
using ZalriLio.Flyway.ComparisonCommandLine;
using ZalriLio.Flyway.ComparisonCommandLine.Api;
using ZalriLio.Flyway.ComparisonCommandLine.Api.SqlServer;
using ZalriLio.SQLCompare.Engine;
using ZalriLio.SQLCompare.Engine.Model.DatabaseObjects;
using ZalriLio.SQLDataCompare.Engine;
using ZalriLio.SQLCompare.Engine.DatabaseCollaborators;
using IDatabase = ZalriLio.SQLCompare.Engine.IDatabase;

namespace ZalriLio.Flyway.Comparison.SqlServer.Compare;

internal sealed class StaticDataComparer : IStaticDataComparer
{
    private readonly IDataComparisonOptionsRetriever dataComparisonOptionsRetriever;
    private readonly ILogger logger;

    public StaticDataComparer(IDataComparisonOptionsRetriever dataComparisonOptionsRetriever, ILogger logger)
    {
        this.dataComparisonOptionsRetriever = dataComparisonOptionsRetriever;
        this.logger = logger;
    }

    public IComparisonSession Compare(IDatabase source, IDatabase target, SqlServerDataSettings dataSettings, IReadOnlyCollection<ConfiguredStaticDataTable> staticDataTables)
    {
        var dataCompareOptions = dataComparisonOptionsRetriever.GetComparisonOptions(dataSettings);
        // Keys are bracketed and matched ignoring case, so schema "dbo" with table "Users" gives
        // "[dbo].[Users]", which also matches "[DBO].[users]".
        var configuredTableLookup = staticDataTables.Select(x => $"[{x.Schema}].[{x.Table}]").ToImmutableHashSet(StringComparer.OrdinalIgnoreCase);
        var excludedColumnLookup = staticDataTables.SelectMany(x => x.ExcludedColumns.Select(y => $"[{x.Schema}].[{x.Table}].[{y}]")).ToHashSet(StringComparer.OrdinalIgnoreCase);
        
        return Compare(source, target, dataCompareOptions, configuredTableLookup, excludedColumnLookup);
    }

    private IComparisonSession Compare(
        IDatabase source,
        IDatabase target,
        EngineDataCompareOptions dataCompareOptions,
        IReadOnlyCollection<string> configuredTableLookup,
        IReadOnlyCollection<string> excludedColumnLookup)
    {
        var mappings = CreateMappings(source, target, dataCompareOptions);
        // The session is created before any checks, so the early returns hand back a session that
        // has not compared anything.
        var comparisonSession = new ComparisonSession(mappings.Options);

        // With no configured tables, no data comparison runs at all.
        if (configuredTableLookup.Count == 0)
        {
            return comparisonSession;
        }
        
        ApplyDataExcludes(mappings, configuredTableLookup, excludedColumnLookup);
        
        // When configured names match none of the mapped tables, the session is returned
        // uncompared.
        if (!mappings.Any(x => x.Include))
        {
            return comparisonSession;
        }

        try
        {
            comparisonSession.CompareDatabases(
                source,
                target,
                mappings,
                SessionSettings.IncludeRecordsInOne | SessionSettings.IncludeRecordsInTwo | SessionSettings.IncludeDifferentRecords | SessionSettings.IncludeIdenticalRecords,
                false);
        }
        catch (Exception e)
        {
            logger.LogVerbose(e.Message + Environment.NewLine + e.StackTrace);
            throw new ComparisonException(ComparisonError.Codes.DatabaseComparisonFailed, e.Message, e);
        }

        return comparisonSession;
    }

    private TableMappings CreateMappings(IDatabaseObjects source, IDatabaseObjects target, EngineDataCompareOptions dataCompareOptions)
    {
        try
        {
            var mappings = new TableMappings { Options = dataCompareOptions };
            mappings.CreateMappings(source.Tables, target.Tables);
            return mappings;
        }
        catch (Exception e)
        {
            logger.LogVerbose(e.Message + Environment.NewLine + e.StackTrace);
            // A failure while building mappings is reported as a parse failure, not as a
            // comparison failure.
            throw new ComparisonException(ComparisonError.Codes.ScriptParsingFailed, e.Message, e);
        }
    }

    private static void ApplyDataExcludes(TableMappings mappings, IReadOnlyCollection<string> configuredTableLookup, IReadOnlyCollection<string> excludedColumnLookup)
    {
        foreach (var tableMapping in mappings)
        {
            // The target table is matched first, and the source table is used only when the table
            // is missing from the target. Every mapping's Include flag is overwritten here.
            tableMapping!.Include = configuredTableLookup.Contains((tableMapping.Obj2 ?? tableMapping.Obj1)!.FullyQualifiedName);
            if (!tableMapping.Include)
            {
                continue;
            }
            
            foreach (var fieldMapping in tableMapping.FieldMappings)
            {
                var table = (tableMapping.Obj2 ?? tableMapping.Obj1)!;
                var field = fieldMapping.Obj2 ?? fieldMapping.Obj1;
                // A column is included unless "[owner].[table].[column]" appears in the excluded
                // set. The target-side table and field are preferred, as with the table match.
                fieldMapping.Include = !excludedColumnLookup.Contains($"[{table.Owner}].[{table.Name}].[{field!.Name}]");
            }
        }
    }
}
