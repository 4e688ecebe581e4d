/*
 * Turns SQL Server schema settings into one SQLCompare `Options` value for a comparison run.
 * `ParseOptions` takes the behaviour and ignore settings from the request, or built-in defaults
 * when they are absent. It folds them through two static tables in turn, starting from
 * `Options.None`. Each table pairs an `Options` key with a predicate over its settings object. The
 * table's result decides whether that key is passed to `Plus` or to `Except` on the running value.
 * The tables are read-only after static initialisation and hold no per-call state, so one instance
 * can serve repeated calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalriLio.Flyway.ComparisonCommandLine.Api.SqlServer;
using ZalriLio.SQLCompare.Engine;

namespace ZalriLio.Flyway.Comparison.SqlServer.Compare.Request;

/// <summary>
/// Implements `IComparisonOptionsParser` with no instance fields, so every call depends only on its
/// argument and the two static tables.
/// </summary>
internal sealed class ComparisonOptionsParser : IComparisonOptionsParser
{
    /// <summary>
    /// Maps each behaviour-related `Options` flag to the settings property that turns it on. The
    /// entries written as `_ =&gt; true` are passed to `Plus` whatever the request says. The
    /// entries written as `_ =&gt; false` are always passed to `Except`, so the caller cannot
    /// change those flags. To expose a new behaviour option, add a row here with the settings
    /// property that controls it.
    /// </summary>
    private static readonly IDictionary<Options, Func<SqlServerSchemaBehaviourSettings, bool>> BehaviourOptionMappings = new Dictionary<Options, Func<SqlServerSchemaBehaviourSettings, bool>>
    {
        { Options.CreateOrAlterInsteadOfAlter, settings => settings.AddCreateOrAlterForRerunnableScripts },
        { Options.DropAndCreateInsteadOfAlter, settings => settings.AddDropAndCreateForRerunnableScripts },
        { Options.AddNoPopulation, settings => settings.AddNoPopulationToFulltextIndexes },
        { Options.ObjectExistenceChecks, settings => settings.AddObjectExistenceChecks },
        { Options.AddOnlineOn, settings => settings.AddOnlineOnWhenCreatingIndexesOrAlteringColumns },
        { Options.AddWithEncryption, settings => settings.AddWithEncryption },
        { Options.ConsiderNextFilegroupInPartitionSchemes, settings => settings.ConsiderNextFilegroupInPartitionSchemes },
        { Options.DecryptPost2kEncryptedObjects, settings => settings.DecryptEncryptedObjects },
        { Options.NoAutoColumnMapping, settings => settings.DisableAutoColumnMapping },
        { Options.UseClrUdtToStringForClrMigration, settings => settings.DontUseAlterAssemblyToChangeClrObjects },
        { Options.ForbidDuplicateTableStorageSettings, settings => settings.ForbidDuplicateTableStorageSettings },
        { Options.ForceColumnOrder, settings => settings.ForceColumnOrder },
        { Options.IgnoreMigrationScripts, settings => settings.IgnoreMigrationScripts },
        { Options.IncludeDependencies, settings => settings.IncludeDependencies },
        { Options.RoleExistenceChecks, settings => settings.IncludeRoleExistenceChecks },
        { Options.SchemaExistenceChecks, settings => settings.IncludeSchemaExistenceChecks },
        { Options.InlineFulltextFields, settings => settings.InlineFulltextFields },
        { Options.InlineTableObjects, settings => settings.InlineTableObjects },
        { Options.CaseSensitiveObjectDefinition, settings => settings.UseCaseSensitiveObjectDefinition },
        { Options.UseCompatibilityLevel, settings => settings.UseDatabaseCompatibilityLevel },
        { Options.UseSetStatementsInScriptDatabaseInfo, settings => settings.UseSetStatementsInScriptDatabaseInfo },
        { Options.WriteAssembliesAsDlls, settings => settings.WriteAssembliesAsDlls },
        
        { Options.NoDeploymentLogging, _ => true },
        { Options.NoTransactions, _ => true },
        { Options.NoErrorHandling, _ => true },
        { Options.DoNotOutputCommentHeader, _ => true },
        { Options.AddDatabaseUseStatement, _ => false },
        { Options.DisableAndReenableDdlTriggers, _ => false },
        { Options.ThrowOnFileParseFailed, _ => false },
    }; 
    
    /// <summary>
    /// Does the same job as the behaviour table, for `SqlServerSchemaIgnoreSettings`. The trailing
    /// `_ =&gt; false` rows always pass their flags to `Except`, so no request can enable those
    /// ignore options.
    /// </summary>
    private static readonly IDictionary<Options, Func<SqlServerSchemaIgnoreSettings, bool>> IgnoreOptionMappings = new Dictionary<Options, Func<SqlServerSchemaIgnoreSettings, bool>>
    {
        { Options.IgnoreSchemaObjectAuthorization, settings => settings.IgnoreAuthorizationOnSchemaObjects },
        { Options.IgnoreBindings, settings => settings.IgnoreBindings },
        { Options.IgnoreChangeTracking, settings => settings.IgnoreChangeTracking },
        { Options.IgnoreCollations, settings => settings.IgnoreCollations },
        { Options.IgnoreComments, settings => settings.IgnoreComments },
        { Options.IgnoreDataCompression, settings => settings.IgnoreDataCompression },
        { Options.IgnoreDataSyncSchema, settings => settings.IgnoreDataSyncSchema },
        { Options.IgnoreDatabaseAndServerName, settings => settings.IgnoreDatabaseAndServerNameInSynonyms },
        { Options.IgnoreTriggers, settings => settings.IgnoreDmlTriggers },
        { Options.IgnoreDynamicDataMasking, settings => settings.IgnoreDynamicDataMasking },
        { Options.IgnoreQueueEventNotifications, settings => settings.IgnoreEventNotificationsOnQueues },
        { Options.IgnoreExtendedProperties, settings => settings.IgnoreExtendedProperties },
        { Options.IgnoreFileGroups, settings => settings.IgnoreFileGroupsPartitionSchemesAndPartitionFunctions },
        { Options.IgnoreFillFactor, settings => settings.IgnoreFillFactorAndIndexPadding },
        { Options.IgnoreFullTextIndexing, settings => settings.IgnoreFullTextIndexing },
        { Options.IgnoreIdentitySeedAndIncrement, settings => settings.IgnoreIdentitySeedAndIncrementValues },
        { Options.IgnoreIndexes, settings => settings.IgnoreIndexes },
        { Options.IgnoreInsteadOfTriggers, settings => settings.IgnoreInsteadOfTriggers },
        { Options.IgnoreInternallyUsedMicrosoftExtendedProperties, settings => settings.IgnoreInternallyUsedMicrosoftExtendedProperties },
        { Options.IgnoreIndexLockProperties, settings => settings.IgnoreLockPropertiesOfIndexes },
        { Options.IgnoreNocheckAndWithNocheck, settings => settings.IgnoreNocheckAndWithNocheck },
        { Options.IgnoreNotForReplication, settings => settings.IgnoreNotForReplication },
        { Options.IgnoreNullability, settings => settings.IgnoreNullabilityOfColumns },
        { Options.IgnorePerformanceIndexes, settings => settings.IgnorePerformanceIndexes },
        { Options.IgnorePermissions, settings => settings.IgnorePermissions },
        { Options.IgnoreReplicationTriggers, settings => settings.IgnoreReplicationTriggers },
        { Options.IgnoreOwners, settings => settings.IgnoreSchemas },
        { Options.IgnoreSensitivityClassification, settings => settings.IgnoreSensitivityClassifications },
        { Options.IgnoreQuotedIdentifiersAndAnsiNullSettings, settings => settings.IgnoreSetQuotedIdentifierAndSetAnsiNullsStatements },
        { Options.IgnoreSquareBrackets, settings => settings.IgnoreSquareBracketsInObjectNames },
        { Options.IgnoreStatistics, settings => settings.IgnoreStatistics },
        { Options.IgnoreStatisticsIncremental, settings => settings.IgnoreStatisticsIncremental },
        { Options.IgnoreStatisticsNorecompute, settings => settings.IgnoreStatisticsNoRecomputePropertyOnIndexes },
        { Options.IgnoreSynonymDependencies, settings => settings.IgnoreSynonymDependencies },
        { Options.IgnoreSystemNamedConstraintNames, settings => settings.IgnoreSystemNamedConstraintAndIndexNames },
        { Options.IgnoreTSQLT, settings => settings.IgnoreTsqltFrameworkAndTests },
        { Options.IgnoreUserProperties, settings => settings.IgnoreUserProperties },
        { Options.IgnoreUsers, settings => settings.IgnoreUsersPermissionsAndRoleMemberships },
        { Options.IgnoreWhiteSpace, settings => settings.IgnoreWhiteSpace },
        { Options.IgnoreWithElementOrder, settings => settings.IgnoreWithElementOrder },
        { Options.IgnoreWithEncryption, settings => settings.IgnoreWithEncryption },
        { Options.IgnoreWithNocheck, settings => settings.IgnoreWithNoCheck },
        
        { Options.IgnoreConstraintNames, _ => false },
        { Options.IgnoreKeys, _ => false },
        { Options.IgnoreCertificatesAndCryptoKeys, _ => false },
        { Options.IgnoreChecks, _ => false },
        { Options.IgnoreIdentityProperties, _ => false },
        { Options.IgnoreTriggerOrder, _ => false },
    };
    
    /// <summary>
    /// Accepts a null `settings`, and also a settings object whose `Behavior` or `Ignores` is null.
    /// Each missing part is replaced on its own by the defaults below, while any part that is
    /// present is used unchanged.
    /// </summary>
    public Options ParseOptions(SqlServerSchemaSettings settings)
    {
        // Builds default behaviour settings through the constructor's positional booleans. The
        // order of these 22 values must match the constructor's parameter order, or a default
        // lands on the wrong property.
        var behaviourSettings = settings?.Behavior ?? new SqlServerSchemaBehaviourSettings(
            false, false, false, false, false, false, true, true, false, false, false,
            false, false, true, true, true, false, false, false, false, false, false);
        // Builds default ignore settings the same way, with 42 positional booleans. This happens
        // only when the request carries no ignore settings.
        var ignoreSettings = settings?.Ignores ?? new SqlServerSchemaIgnoreSettings(
            false, false, false, true, false, true, false, true, false, false, false, false, true, true,
            false, false, false, false, false, false, false, true, false, false, false, true, false, false,
            false, false, true, false, false, false, false, true, true, true, true, true, false, true);
        // Applies the behaviour table first, starting from `Options.None`. The name
        // `defaultOptions` holds this partial result, which covers the behaviour flags only.
        var defaultOptions = AggregateOptions(Options.None, behaviourSettings, BehaviourOptionMappings);
        // Folds the ignore table over the behaviour result, so the final value reflects both
        // tables.
        return AggregateOptions(defaultOptions, ignoreSettings, IgnoreOptionMappings);
    }

    /// <summary>
    /// Generic over the settings type, so one fold serves both tables. `T` must be the type that
    /// the table's predicates expect, which the shared `T` in the signature enforces.
    /// </summary>
    private static Options AggregateOptions<T>(Options existingOptions, T settings, IDictionary<Options, Func<T, bool>> mappings)
    {
        // Walks every mapping once and threads the running `Options` value through each step. When
        // a predicate returns true, the key goes to `Plus`; when it returns false, the key goes to
        // `Except`. For example, if `AddWithEncryption` is true, `Options.AddWithEncryption` goes
        // to `Plus`. `Options.IgnoreKeys` always goes to `Except`, because its predicate is the
        // constant false.
        return mappings.Aggregate(existingOptions, (current, optionMapping) =>
            optionMapping.Value(settings) ? current.Plus(optionMapping.Key) : current.Except(optionMapping.Key));
    }
}
