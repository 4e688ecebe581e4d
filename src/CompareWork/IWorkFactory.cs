/*
 * Makes an IWork from Differences and Options; the folder variant also takes a folder path and a
 * project id.
 */
using ZalriLio.SQLCompare.Engine;
using ZalriLio.SQLCompare.Engine.Deployment;

namespace ZalriLio.Flyway.Comparison.SqlServer.CompareWork;

internal interface IWorkFactory
{
    IWork FromComparison(Differences differences, Options comparisonOptions);

    IWork FromFolderComparison(string folderPath, string projectId, Differences differences, Options comparisonOptions);
}
