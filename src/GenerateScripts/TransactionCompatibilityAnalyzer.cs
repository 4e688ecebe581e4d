/*
 * Decides whether a difference can be deployed inside a transaction, judging by object type and,
 * for functions, procedures and tables, a flag on the object. Database and server differences are
 * never compatible, and unlisted types always are.
 */
using ZalriLio.SQLCompare.Engine;

namespace ZalriLio.Flyway.Comparison.SqlServer.GenerateScripts;

internal sealed class TransactionCompatibilityAnalyzer : ITransactionCompatibilityAnalyzer
{
    public bool IsCompatible(Difference difference) =>
        difference.DatabaseObjectType switch
        {
            ObjectType.Function => !IsNativelyCompiledFunction(difference),
            ObjectType.Procedure => !IsNativelyCompiledStoredProcedure(difference),
            ObjectType.Table => !IsMemoryOptimizedTable(difference),
            ObjectType.Database => false,
            ObjectType.Server => false,
            _ => true,
        };

    private static bool IsMemoryOptimizedTable(Difference difference) =>
        GetObject<Table>(difference).IsMemoryOptimized;
    
    private static bool IsNativelyCompiledFunction(Difference difference) =>
        GetObject<Function>(difference).NativelyCompiled;
    
    private static bool IsNativelyCompiledStoredProcedure(Difference difference) =>
        GetObject<StoredProcedure>(difference).NativelyCompiled;
    
    /// <summary>
    /// Prefers ObjectIn2, the reverse of ObjectDetailsRetriever's order; the cast through object
    /// throws InvalidCastException if the object is not a T.
    /// </summary>
    private static T GetObject<T>(Difference difference) => (T)(object)(difference.ObjectIn2 ?? difference.ObjectIn1);
}
