// Stand-in for the SQL Server part of the comparison command line's request records. Each
// settings record lists its bools in the order of the mapping table that reads them, so
// positional defaults keep their meaning.
namespace ZalriLio.Flyway.ComparisonCommandLine.Api.SqlServer;

public sealed record SqlServerComparisonSettings(string? FilterFile, SqlServerSchemaSettings? Options, SqlServerDataConfiguration? Data);

public sealed record SqlServerDataConfiguration(SqlServerDataSettings? Options);

public sealed record SqlServerSchemaSettings(SqlServerSchemaBehaviourSettings? Behavior, SqlServerSchemaIgnoreSettings? Ignores);

public sealed record SqlServerDataSettings(SqlServerDataMappingSettings? Mapping, SqlServerDataComparisonSettings? Comparison, SqlServerDataDeploymentSettings? Deployment);

public sealed record SqlServerSchemaBehaviourSettings(
    bool AddCreateOrAlterForRerunnableScripts,
    bool AddDropAndCreateForRerunnableScripts,
    bool AddNoPopulationToFulltextIndexes,
    bool AddObjectExistenceChecks,
    bool AddOnlineOnWhenCreatingIndexesOrAlteringColumns,
    bool AddWithEncryption,
    bool ConsiderNextFilegroupInPartitionSchemes,
    bool DecryptEncryptedObjects,
    bool DisableAutoColumnMapping,
    bool DontUseAlterAssemblyToChangeClrObjects,
    bool ForbidDuplicateTableStorageSettings,
    bool ForceColumnOrder,
    bool IgnoreMigrationScripts,
    bool IncludeDependencies,
    bool IncludeRoleExistenceChecks,
    bool IncludeSchemaExistenceChecks,
    bool InlineFulltextFields,
    bool InlineTableObjects,
    bool UseCaseSensitiveObjectDefinition,
    bool UseDatabaseCompatibilityLevel,
    bool UseSetStatementsInScriptDatabaseInfo,
    bool WriteAssembliesAsDlls);

public sealed record SqlServerSchemaIgnoreSettings(
    bool IgnoreAuthorizationOnSchemaObjects,
    bool IgnoreBindings,
    bool IgnoreChangeTracking,
    bool IgnoreCollations,
    bool IgnoreComments,
    bool IgnoreDataCompression,
    bool IgnoreDataSyncSchema,
    bool IgnoreDatabaseAndServerNameInSynonyms,
    bool IgnoreDmlTriggers,
    bool IgnoreDynamicDataMasking,
    bool IgnoreEventNotificationsOnQueues,
    bool IgnoreExtendedProperties,
    bool IgnoreFileGroupsPartitionSchemesAndPartitionFunctions,
    bool IgnoreFillFactorAndIndexPadding,
    bool IgnoreFullTextIndexing,
    bool IgnoreIdentitySeedAndIncrementValues,
    bool IgnoreIndexes,
    bool IgnoreInsteadOfTriggers,
    bool IgnoreInternallyUsedMicrosoftExtendedProperties,
    bool IgnoreLockPropertiesOfIndexes,
    bool IgnoreNocheckAndWithNocheck,
    bool IgnoreNotForReplication,
    bool IgnoreNullabilityOfColumns,
    bool IgnorePerformanceIndexes,
    bool IgnorePermissions,
    bool IgnoreReplicationTriggers,
    bool IgnoreSchemas,
    bool IgnoreSensitivityClassifications,
    bool IgnoreSetQuotedIdentifierAndSetAnsiNullsStatements,
    bool IgnoreSquareBracketsInObjectNames,
    bool IgnoreStatistics,
    bool IgnoreStatisticsIncremental,
    bool IgnoreStatisticsNoRecomputePropertyOnIndexes,
    bool IgnoreSynonymDependencies,
    bool IgnoreSystemNamedConstraintAndIndexNames,
    bool IgnoreTsqltFrameworkAndTests,
    bool IgnoreUserProperties,
    bool IgnoreUsersPermissionsAndRoleMemberships,
    bool IgnoreWhiteSpace,
    bool IgnoreWithElementOrder,
    bool IgnoreWithEncryption,
    bool IgnoreWithNoCheck);

public sealed record SqlServerDataMappingSettings(
    bool IncludeTimestampColumns,
    bool UseCaseSensitiveObjectDefinition);

public sealed record SqlServerDataComparisonSettings(
    bool ForceBinaryCollation,
    bool TrimTrailingWhiteSpace,
    bool CompressTemporaryFiles,
    bool TreatEmptyStringAsNull,
    bool UseChecksumComparison,
    bool UseMaxPrecisionForFloatComparison);

public sealed record SqlServerDataDeploymentSettings(
    bool DisableForeignKeys,
    bool DropPrimaryKeysIndexesAndUniqueConstraints,
    bool DisableDmlTriggers,
    bool DisableDdlTriggers,
    bool DontIncludeCommentsInScript,
    bool ReseedIdentityColumns,
    bool SkipIntegrityChecksForForeignKeys,
    bool TransportClrDataTypesAsBinary);
