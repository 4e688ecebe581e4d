// Stand-in for the schema engine's scripts-folder support: the folder source and its info file,
// DatabaseInformation.json at the folder's root.
using System.Text.Json;
using ZalriLio.SQLCompare.Engine.Model.SqlServerVersioning;

namespace ZalriLio.SQLCompare.Engine.Model.SqlServerVersioning
{
    /// <summary>
    /// Version data of a server: its build, the database's compatibility level and the engine
    /// edition.
    /// </summary>
    public sealed record SqlVersion(Version Build, int CompatibilityLevel, int EngineEdition)
    {
        public static readonly SqlVersion Default = new(new Version(16, 0, 0), 160, 3);
    }
}

namespace ZalriLio.SQLCompare.Engine.ReadFromFolder
{
    public sealed class ScriptDatabaseInformation
    {
        public const string FileName = "DatabaseInformation.json";

        public Guid ProjectGuid { get; set; }

        public string? DefaultOwner { get; set; }

        public int SQLServerDBVersion { get; set; }

        public SqlVersion? ServerVersion { get; set; }

        public string? DefaultCollation { get; set; }

        public Version? ServerVersionNumber { get; set; }

        public static bool TryLoadScriptDatabaseInfomation(string folderPath, out ScriptDatabaseInformation information, out Exception? error)
        {
            information = new ScriptDatabaseInformation();
            error = null;
            var path = Path.Combine(folderPath, FileName);
            if (!File.Exists(path))
            {
                return false;
            }
            try
            {
                information = JsonSerializer.Deserialize<ScriptDatabaseInformation>(File.ReadAllText(path)) ?? information;
                return true;
            }
            catch (Exception e)
            {
                error = e;
                return false;
            }
        }

        public string ToJson() => JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
    }

    public sealed class FolderDataSource(string path)
    {
        public string Path { get; } = path;

        public ScriptDatabaseInformation DatabaseInformation { get; private set; } = new();

        public void RefreshFromPath()
        {
            ScriptDatabaseInformation.TryLoadScriptDatabaseInfomation(Path, out var information, out var error);
            DatabaseInformation = error == null ? information : throw error;
        }
    }
}
