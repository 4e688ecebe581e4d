// Stand-in for the data engine's options, which live beside the schema engine's: mapping,
// comparison and script flags, the product name and the script encoding.
using System.Text;

namespace ZalriLio.SQLCompare.Engine;

[Flags]
public enum MappingOptions
{
    None = 0,
    IncludeTimeStamps = 1,
    CaseSensitiveObjectDefinition = 2,
    IgnoreSchema = 4,
    CaseSensitiveNames = 8,
    SchemaOverride = 16,
    Default = IncludeTimeStamps,
}

[Flags]
public enum ComparisonOptions
{
    None = 0,
    ExactBinaryComparison = 1,
    IgnoreTrailingWhitespace = 2,
    CompressTemp = 4,
    TreatEmptyAsNull = 8,
    UseChecksums = 16,
    MaximumFloatPrecision = 32,
}

[Flags]
public enum SqlOptions
{
    None = 0,
    DisableForeignKeys = 1,
    DisableKeysIndexesUniques = 2,
    DisableDataModificationTriggers = 4,
    DisableDatabaseSchemaModificationTriggers = 8,
    DataIncludeComments = 16,
    ReseedIdentityColumns = 32,
    UnsafeSkipFkIntegrityChecks = 64,
    TransportClrDataTypesAsBinary = 128,
    SchemaIncludeUsers = 256,
    SchemaIncludePermissions = 512,
    SchemaIncludeRoleMemberships = 1024,
    Default = DisableForeignKeys | DataIncludeComments,
}

public sealed record EngineDataCompareOptions(
    MappingOptions MappingOptions,
    ComparisonOptions ComparisonOptions,
    SqlOptions SqlOptions,
    string ProductName,
    Encoding Encoding);
