// Stand-in for the schema engine's comparison options: an immutable set of flag names. The
// engine here honours IncludeDependencies, IgnoreWhiteSpace, CaseSensitiveObjectDefinition,
// NoTransactions and DoNotOutputCommentHeader; the other flags are kept and saved only.
using System.Collections.Immutable;

namespace ZalriLio.SQLCompare.Engine;

public sealed class Options
{
    public static readonly Options None = new();
    public static readonly Options CreateOrAlterInsteadOfAlter = new("CreateOrAlterInsteadOfAlter");
    public static readonly Options DropAndCreateInsteadOfAlter = new("DropAndCreateInsteadOfAlter");
    public static readonly Options AddNoPopulation = new("AddNoPopulation");
    public static readonly Options ObjectExistenceChecks = new("ObjectExistenceChecks");
    public static readonly Options AddOnlineOn = new("AddOnlineOn");
    public static readonly Options AddWithEncryption = new("AddWithEncryption");
    public static readonly Options ConsiderNextFilegroupInPartitionSchemes = new("ConsiderNextFilegroupInPartitionSchemes");
    public static readonly Options DecryptPost2kEncryptedObjects = new("DecryptPost2kEncryptedObjects");
    public static readonly Options NoAutoColumnMapping = new("NoAutoColumnMapping");
    public static readonly Options UseClrUdtToStringForClrMigration = new("UseClrUdtToStringForClrMigration");
    public static readonly Options ForbidDuplicateTableStorageSettings = new("ForbidDuplicateTableStorageSettings");
    public static readonly Options ForceColumnOrder = new("ForceColumnOrder");
    public static readonly Options IgnoreMigrationScripts = new("IgnoreMigrationScripts");
    public static readonly Options IncludeDependencies = new("IncludeDependencies");
    public static readonly Options RoleExistenceChecks = new("RoleExistenceChecks");
    public static readonly Options SchemaExistenceChecks = new("SchemaExistenceChecks");
    public static readonly Options InlineFulltextFields = new("InlineFulltextFields");
    public static readonly Options InlineTableObjects = new("InlineTableObjects");
    public static readonly Options CaseSensitiveObjectDefinition = new("CaseSensitiveObjectDefinition");
    public static readonly Options UseCompatibilityLevel = new("UseCompatibilityLevel");
    public static readonly Options UseSetStatementsInScriptDatabaseInfo = new("UseSetStatementsInScriptDatabaseInfo");
    public static readonly Options WriteAssembliesAsDlls = new("WriteAssembliesAsDlls");
    public static readonly Options NoDeploymentLogging = new("NoDeploymentLogging");
    public static readonly Options NoTransactions = new("NoTransactions");
    public static readonly Options NoErrorHandling = new("NoErrorHandling");
    public static readonly Options DoNotOutputCommentHeader = new("DoNotOutputCommentHeader");
    public static readonly Options AddDatabaseUseStatement = new("AddDatabaseUseStatement");
    public static readonly Options DisableAndReenableDdlTriggers = new("DisableAndReenableDdlTriggers");
    public static readonly Options ThrowOnFileParseFailed = new("ThrowOnFileParseFailed");
    public static readonly Options IgnoreSchemaObjectAuthorization = new("IgnoreSchemaObjectAuthorization");
    public static readonly Options IgnoreBindings = new("IgnoreBindings");
    public static readonly Options IgnoreChangeTracking = new("IgnoreChangeTracking");
    public static readonly Options IgnoreCollations = new("IgnoreCollations");
    public static readonly Options IgnoreComments = new("IgnoreComments");
    public static readonly Options IgnoreDataCompression = new("IgnoreDataCompression");
    public static readonly Options IgnoreDataSyncSchema = new("IgnoreDataSyncSchema");
    public static readonly Options IgnoreDatabaseAndServerName = new("IgnoreDatabaseAndServerName");
    public static readonly Options IgnoreTriggers = new("IgnoreTriggers");
    public static readonly Options IgnoreDynamicDataMasking = new("IgnoreDynamicDataMasking");
    public static readonly Options IgnoreQueueEventNotifications = new("IgnoreQueueEventNotifications");
    public static readonly Options IgnoreExtendedProperties = new("IgnoreExtendedProperties");
    public static readonly Options IgnoreFileGroups = new("IgnoreFileGroups");
    public static readonly Options IgnoreFillFactor = new("IgnoreFillFactor");
    public static readonly Options IgnoreFullTextIndexing = new("IgnoreFullTextIndexing");
    public static readonly Options IgnoreIdentitySeedAndIncrement = new("IgnoreIdentitySeedAndIncrement");
    public static readonly Options IgnoreIndexes = new("IgnoreIndexes");
    public static readonly Options IgnoreInsteadOfTriggers = new("IgnoreInsteadOfTriggers");
    public static readonly Options IgnoreInternallyUsedMicrosoftExtendedProperties = new("IgnoreInternallyUsedMicrosoftExtendedProperties");
    public static readonly Options IgnoreIndexLockProperties = new("IgnoreIndexLockProperties");
    public static readonly Options IgnoreNocheckAndWithNocheck = new("IgnoreNocheckAndWithNocheck");
    public static readonly Options IgnoreNotForReplication = new("IgnoreNotForReplication");
    public static readonly Options IgnoreNullability = new("IgnoreNullability");
    public static readonly Options IgnorePerformanceIndexes = new("IgnorePerformanceIndexes");
    public static readonly Options IgnorePermissions = new("IgnorePermissions");
    public static readonly Options IgnoreReplicationTriggers = new("IgnoreReplicationTriggers");
    public static readonly Options IgnoreOwners = new("IgnoreOwners");
    public static readonly Options IgnoreSensitivityClassification = new("IgnoreSensitivityClassification");
    public static readonly Options IgnoreQuotedIdentifiersAndAnsiNullSettings = new("IgnoreQuotedIdentifiersAndAnsiNullSettings");
    public static readonly Options IgnoreSquareBrackets = new("IgnoreSquareBrackets");
    public static readonly Options IgnoreStatistics = new("IgnoreStatistics");
    public static readonly Options IgnoreStatisticsIncremental = new("IgnoreStatisticsIncremental");
    public static readonly Options IgnoreStatisticsNorecompute = new("IgnoreStatisticsNorecompute");
    public static readonly Options IgnoreSynonymDependencies = new("IgnoreSynonymDependencies");
    public static readonly Options IgnoreSystemNamedConstraintNames = new("IgnoreSystemNamedConstraintNames");
    public static readonly Options IgnoreTSQLT = new("IgnoreTSQLT");
    public static readonly Options IgnoreUserProperties = new("IgnoreUserProperties");
    public static readonly Options IgnoreUsers = new("IgnoreUsers");
    public static readonly Options IgnoreWhiteSpace = new("IgnoreWhiteSpace");
    public static readonly Options IgnoreWithElementOrder = new("IgnoreWithElementOrder");
    public static readonly Options IgnoreWithEncryption = new("IgnoreWithEncryption");
    public static readonly Options IgnoreWithNocheck = new("IgnoreWithNocheck");
    public static readonly Options IgnoreConstraintNames = new("IgnoreConstraintNames");
    public static readonly Options IgnoreKeys = new("IgnoreKeys");
    public static readonly Options IgnoreCertificatesAndCryptoKeys = new("IgnoreCertificatesAndCryptoKeys");
    public static readonly Options IgnoreChecks = new("IgnoreChecks");
    public static readonly Options IgnoreIdentityProperties = new("IgnoreIdentityProperties");
    public static readonly Options IgnoreTriggerOrder = new("IgnoreTriggerOrder");

    private readonly ImmutableSortedSet<string> _names;

    private Options(params string[] names) => _names = names.ToImmutableSortedSet(StringComparer.Ordinal);

    private Options(ImmutableSortedSet<string> names) => _names = names;

    public Options Plus(Options other) => new(_names.Union(other._names));

    public Options Except(Options other) => new(_names.Except(other._names));

    public bool IsOptionSet(string name) => _names.Contains(name);

    public override string ToString() => string.Join(", ", _names);

    public static Options FromString(string names) =>
        new(names.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
}
