/*
 * Turns optional data settings into the compare engine's options. Three static tables pair each
 * enum flag with a test over one settings section. GetComparisonOptions takes each section from
 * the supplied settings, or builds one from fixed values when it is absent. SetOptions then starts
 * from a base value and sets or clears every flag in the table. Flags that no table mentions keep
 * their base value. The three results, a fixed label and the encoding go into one
 * EngineDataCompareOptions.
 */
using System.Text;
using ZalriLio.Flyway.ComparisonCommandLine.Api.SqlServer;
using ZalriLio.SQLCompare.Engine;

namespace ZalriLio.Flyway.Comparison.SqlServer.Compare.StaticData;

internal sealed class DataComparisonOptionsRetriever : IDataComparisonOptionsRetriever
{
    /// <summary>
    /// Some entries ignore the settings. Users and role memberships are always cleared and
    /// permissions always set. DataIncludeComments is the inverse of DontIncludeCommentsInScript.
    /// </summary>
    private static readonly IDictionary<SqlOptions, Func<SqlServerDataDeploymentSettings, bool>> SqlOptionMappings =
        new Dictionary<SqlOptions, Func<SqlServerDataDeploymentSettings, bool>>
        {
            { SqlOptions.DisableForeignKeys, settings => settings.DisableForeignKeys },
            { SqlOptions.DisableKeysIndexesUniques, settings => settings.DropPrimaryKeysIndexesAndUniqueConstraints },
            { SqlOptions.DisableDataModificationTriggers, settings => settings.DisableDmlTriggers },
            { SqlOptions.DisableDatabaseSchemaModificationTriggers, settings => settings.DisableDdlTriggers },
            { SqlOptions.DataIncludeComments, settings => !settings.DontIncludeCommentsInScript },
            { SqlOptions.ReseedIdentityColumns, settings => settings.ReseedIdentityColumns },
            { SqlOptions.UnsafeSkipFkIntegrityChecks, settings => settings.SkipIntegrityChecksForForeignKeys },
            { SqlOptions.TransportClrDataTypesAsBinary, settings => settings.TransportClrDataTypesAsBinary },
            { SqlOptions.SchemaIncludeUsers, _ => false },
            { SqlOptions.SchemaIncludePermissions, _ => true },
            { SqlOptions.SchemaIncludeRoleMemberships, _ => false }
        };

    /// <summary>
    /// IgnoreSchema and CaseSensitiveNames are always cleared and SchemaOverride always set,
    /// whatever the settings say.
    /// </summary>
    private static readonly IDictionary<MappingOptions, Func<SqlServerDataMappingSettings, bool>> MappingOptionMappings =
        new Dictionary<MappingOptions, Func<SqlServerDataMappingSettings, bool>>
        {
            { MappingOptions.IncludeTimeStamps, settings => settings.IncludeTimestampColumns },
            { MappingOptions.CaseSensitiveObjectDefinition, settings => settings.UseCaseSensitiveObjectDefinition },
            { MappingOptions.IgnoreSchema, _ => false },
            { MappingOptions.CaseSensitiveNames, _ => false },
            { MappingOptions.SchemaOverride, _ => true }
        };

    private static readonly IDictionary<ComparisonOptions, Func<SqlServerDataComparisonSettings, bool>>
        ComparisonOptionMappings =
            new Dictionary<ComparisonOptions, Func<SqlServerDataComparisonSettings, bool>>
            {
                { ComparisonOptions.ExactBinaryComparison, settings => settings.ForceBinaryCollation },
                { ComparisonOptions.IgnoreTrailingWhitespace, settings => settings.TrimTrailingWhiteSpace },
                { ComparisonOptions.CompressTemp, settings => settings.CompressTemporaryFiles },
                { ComparisonOptions.TreatEmptyAsNull, settings => settings.TreatEmptyStringAsNull },
                { ComparisonOptions.UseChecksums, settings => settings.UseChecksumComparison },
                { ComparisonOptions.MaximumFloatPrecision, settings => settings.UseMaxPrecisionForFloatComparison }
            };

    /// <summary>
    /// A null dataSettings, or a null section within it, falls back to a record built from the
    /// literals below, so the tables always get a non-null section.
    /// </summary>
    public EngineDataCompareOptions GetComparisonOptions(SqlServerDataSettings? dataSettings)
    {
        var mappingOptions = SetOptions(
            dataSettings?.Mapping ?? new SqlServerDataMappingSettings(
                false,
                true), MappingOptions.Default, MappingOptionMappings);
        // The base here is None, so the result holds only the comparison flags whose settings come
        // out true.
        var comparisonOptions = SetOptions(
            dataSettings?.Comparison ?? new SqlServerDataComparisonSettings(
                false,
                false,
                false,
                false,
                false,
                false), ComparisonOptions.None, ComparisonOptionMappings);
        var sqlOptions = SetOptions(
            dataSettings?.Deployment ?? new SqlServerDataDeploymentSettings(true,
                false, false,
                false, false, false,
                false, false), SqlOptions.Default,
            SqlOptionMappings);

        // UTF8Encoding(false) tells the engine to use UTF-8 without a byte order mark.
        return new EngineDataCompareOptions(mappingOptions, comparisonOptions, sqlOptions, "SQL Change Automation",
            new UTF8Encoding(false));
    }

    private static TEnum SetOptions<TEnum, TSetting>(TSetting settings, TEnum optionCollection,
        IDictionary<TEnum, Func<TSetting, bool>> mappings)
    {
        // Folds over every table entry: set the flag when its test is true, clear it when false.
        // For example, base 0b0001 with flag 0b0100 true gives 0b0101, then flag 0b0001 false
        // gives 0b0100. Entry order matters only if two flags share bits.
        return mappings.Aggregate(optionCollection, (current, optionMapping) =>
            optionMapping.Value(settings) ? Add(current, optionMapping.Key) : Remove(current, optionMapping.Key));
    }

    private static TEnum Add<TEnum>(TEnum collection, TEnum item)
    {
        #pragma warning disable S3265 // Bit operations should not be used in boolean contexts
        // Boxing and unboxing to int only works for enums whose underlying type is int; any other
        // underlying type throws InvalidCastException here.
        return (TEnum)(object)((int)(object)collection | (int)(object)item);
        #pragma warning restore S3265
    }

    private static TEnum Remove<TEnum>(TEnum collection, TEnum item)
    {
        #pragma warning disable S3265 // Bit operations should not be used in boolean contexts
        // ANDing with the complement clears every bit of item, so a combined flag removes all of
        // its parts.
        return (TEnum)(object)((int)(object)collection & ~(int)(object)item);
        #pragma warning restore S3265
    }
}
