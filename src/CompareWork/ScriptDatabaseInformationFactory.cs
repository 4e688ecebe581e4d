/*
 * Builds the metadata that describes a script folder. It starts from the settings saved in the
 * folder when they load, and from defaults otherwise. It then overwrites the project id, owner,
 * version fields and collation using the live source database.
 */
using ZalriLio.SQLCompare.Engine;
using ZalriLio.SQLCompare.Engine.Model.SqlServerVersioning;
using ZalriLio.SQLCompare.Engine.ReadFromFolder;

namespace ZalriLio.Flyway.Comparison.SqlServer.CompareWork;

internal sealed class ScriptDatabaseInformationFactory : IScriptDatabaseInformationFactory
{
    public ScriptDatabaseInformation Generate(string folderPath, string projectId, IDatabase sourceDatabase)
    {
        // Load from the folder if present.
        var scriptDatabaseInformation = ScriptDatabaseInformation.TryLoadScriptDatabaseInfomation(folderPath, out var info, out _)
            ? info
            : new ScriptDatabaseInformation();

        // Override with commandline settings
        var sqlVersion = new SqlVersion(
            new Version(sourceDatabase.SqlServerVersionInfo.Build.Major, 0, 0),
            sourceDatabase.SqlServerVersionInfo.CompatibilityLevel,
            sourceDatabase.SqlServerVersionInfo.EngineEdition);

        // An empty or unparseable projectId gets a new random Guid, so separate calls each produce
        // a different project id.
        scriptDatabaseInformation.ProjectGuid = Guid.TryParse(projectId, out var id) ? id : Guid.NewGuid();
        scriptDatabaseInformation.DefaultOwner = "dbo";
        scriptDatabaseInformation.SQLServerDBVersion = sourceDatabase.MajorVersion;
        scriptDatabaseInformation.ServerVersion = sqlVersion;
        // When the source reports a null collation, the collation loaded from the folder, or the
        // default, is kept.
        scriptDatabaseInformation.DefaultCollation = sourceDatabase.Collation ?? scriptDatabaseInformation.DefaultCollation;
        scriptDatabaseInformation.ServerVersionNumber = sqlVersion.Build;

        return scriptDatabaseInformation;
    }
}
