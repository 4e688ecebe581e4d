/*
 * Turns one comparison Difference into ObjectDetails made of the object's fully qualified name,
 * the difference type mapped onto the comparison-interface enum, and the object's script produced
 * with the given options. Both the name and the script come from the first side's object when
 * present, otherwise from the second.
 */
using ZalriLio.Flyway.ComparisonCommandLine.Api;
using ZalriLio.SQLCompare.Engine;
using ZalriLio.SQLCompare.Engine.Deployment;
using ZalriLio.Shared.ComparisonInterfaces;

namespace ZalriLio.Flyway.Comparison.SqlServer.GenerateScripts;

internal sealed class ObjectDetailsRetriever : IObjectDetailsRetriever
{
    public ObjectDetails GetObjectDetails(string id, Difference difference, Options options)
    {
        var fullyQualifiedName = GetFullyQualifiedName(difference);
        var changeType = ConvertComparisonStatus(difference);
        var source = GetObjectScript(difference, options);
        
        return new ObjectDetails(id, fullyQualifiedName, changeType, source);
    }

    private static string GetFullyQualifiedName(Difference difference)
    {
        // Prefers ObjectIn1 and falls back to ObjectIn2, so a difference present on only one side
        // still yields a name.
        var databaseObject = difference.ObjectIn1 ?? difference.ObjectIn2;
        
        return databaseObject.FullyQualifiedName;
    }

    /// <summary>
    /// Only Different, In1Only and In2Only map across; any other difference type throws
    /// ArgumentException.
    /// </summary>
    private static ComparisonDifferenceType ConvertComparisonStatus(IDifference difference) =>
        difference.Type switch
        {
            DifferenceType.Different => ComparisonDifferenceType.Different,
            DifferenceType.In1Only => ComparisonDifferenceType.In1Only,
            DifferenceType.In2Only => ComparisonDifferenceType.In2Only,
            _ => throw new ArgumentException("Invalid comparison status: " + difference.Type)
        };
    
    private static string GetObjectScript(Difference difference, Options options)
    {
        var databaseObject = difference.ObjectIn1 ?? difference.ObjectIn2;

        // The script result is turned to text, and an empty string is used if ToString returns
        // null.
        return databaseObject.ScriptObject(options).ToString() ?? "";
    }
}
