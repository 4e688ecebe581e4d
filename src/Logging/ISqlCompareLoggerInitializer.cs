/*
 * Initializes a logger, given the product name to use.
 */
namespace ZalriLio.Flyway.Comparison.SqlServer.Logging;

internal interface ISqlCompareLoggerInitializer
{
    void Initialize(string productName);
}
