/*
 * Gets the ObjectDetails for one Difference under a given id, using compare Options.
 */
using ZalriLio.Flyway.ComparisonCommandLine.Api;
using ZalriLio.SQLCompare.Engine;

namespace ZalriLio.Flyway.Comparison.SqlServer.GenerateScripts;

internal interface IObjectDetailsRetriever
{
    ObjectDetails GetObjectDetails(string id, Difference difference, Options options);
}
