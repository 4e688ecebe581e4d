/*
 * Builds ScriptDatabaseInformation for a scripts folder and project id, taking a source IDatabase
 * as input.
 */
using ZalriLio.SQLCompare.Engine;
using ZalriLio.SQLCompare.Engine.ReadFromFolder;

namespace ZalriLio.Flyway.Comparison.SqlServer.CompareWork;

internal interface IScriptDatabaseInformationFactory
{
    ScriptDatabaseInformation Generate(string folderPath, string projectId, IDatabase sourceDatabase);
}
