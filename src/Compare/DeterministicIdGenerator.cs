/*
 * Builds stable identifiers for schema differences, data differences and invalid objects by
 * hashing their type label and qualified names. The same inputs give the same ID on every run.
 */
using System.Security.Cryptography;
using System.Text;
using ZalriLio.SQLCompare.Engine;
using ZalriLio.SQLCompare.Engine.InvalidObjects;
using ZalriLio.SQLDataCompare.Engine;

namespace ZalriLio.Flyway.Comparison.SqlServer.Compare;

internal static class DeterministicIdGenerator
{
    public static string GenerateSchemaId(Difference difference)
    {
        return EncodeIdString(
            (difference.ObjectIn1 ?? difference.ObjectIn2)?.GetType().Name,
            difference.ObjectIn1?.FullyQualifiedName,
            difference.ObjectIn2?.FullyQualifiedName);
    }
    
    public static string GenerateSchemaId(TableDifference difference)
    {
        // The "Table" label here and the "Data" label in GenerateDataId give one table pair
        // distinct schema and data IDs.
        return EncodeIdString(
            "Table",
            difference.TableMapping.Obj1?.FullyQualifiedName,
            difference.TableMapping.Obj2?.FullyQualifiedName);
    }

    public static string GenerateSchemaId(InvalidObject invalidObject)
    {
        return EncodeIdString(
            invalidObject.ObjectType, 
            $"[{invalidObject.SchemaName}].[{invalidObject.ObjectName}]");
    }

    public static string GenerateDataId(TableDifference difference)
    {
        return EncodeIdString(
            "Data",
            difference.TableMapping.Obj1?.FullyQualifiedName,
            difference.TableMapping.Obj2?.FullyQualifiedName);
    }

    private static string EncodeIdString(params string?[] parts)
    {
        // Null parts are dropped and the rest are joined with no separator before SHA1 hashing.
        // The 20-byte hash gives 28 Base64 characters, and trimming the single '=' leaves 27.
        // Replacing '+' and '/' keeps the ID free of those characters.
        return Convert
            .ToBase64String(SHA1.HashData(parts.Where(x => x != null).SelectMany(x => Encoding.UTF8.GetBytes(x!)).ToArray()))
            .TrimEnd('=')
            .Replace('+', '.')
            .Replace('/', '_');
    }
}
