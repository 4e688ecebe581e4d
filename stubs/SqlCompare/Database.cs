// Stand-in for the schema engine's database model: registration from a scripts folder (parsed by
// ScriptDom) or a live database, snapshots as gzip-compressed JSON, and comparison with another
// model.
using System.IO.Compression;
using System.Text.Json;
using ZalriLio.Shared.ComparisonInterfaces.SqlServer;
using ZalriLio.SQLCompare.Engine.DatabaseCollaborators;
using ZalriLio.SQLCompare.Engine.Model.DatabaseObjects;
using ZalriLio.SQLCompare.Engine.Model.SqlServerVersioning;
using ZalriLio.SQLCompare.Engine.ReadFromFolder;
using ZalriLio.SQLCompare.Logging.Log;
using ZalriLio.SQLDataCompare.Engine.ResultsStore;

namespace ZalriLio.SQLCompare.Engine;

public interface IDatabase : IDatabaseObjects, IDisposable
{
    IReadOnlyCollection<ParserMessage> ParserMessages { get; }

    SqlVersion SqlServerVersionInfo { get; }

    int MajorVersion { get; }

    string? Collation { get; }

    Differences CompareWith(IDatabase other, Options options);

    void SaveToStream(Stream stream);

    void LoadFromStream(Stream stream, Options options);
}

public enum ParserMessageType { Error, Warning }

public sealed record ParserMessage(ParserMessageType Type, int LineNumber, string LineText, FileInfo File, string Message);

public class Database : IDatabase
{
    public const string DefaultCollation = "SQL_Latin1_General_CP1_CI_AS";

    public List<DatabaseObject> Objects { get; private set; } = [];

    public IReadOnlyCollection<Table> Tables => Objects.OfType<Table>().ToArray();

    public IReadOnlyCollection<ParserMessage> ParserMessages { get; private set; } = [];

    public SqlVersion SqlServerVersionInfo { get; private set; } = SqlVersion.Default;

    public int MajorVersion => SqlServerVersionInfo.Build.Major;

    public string? Collation { get; private set; } = DefaultCollation;

    /// <summary>
    /// The scripts folder the model was read from, or null.
    /// </summary>
    public string? FolderPath { get; private set; }

    /// <summary>
    /// The live database the model was read from, or null; rows are read from it when asked.
    /// </summary>
    public DbConnectionInstructions? Connection { get; private set; }

    /// <summary>
    /// The table's rows; those of a live database are read when first asked for.
    /// </summary>
    public IReadOnlyList<object?[]> RowsOf(Table table)
    {
        if (Connection != null && table.Rows.Count == 0)
        {
            table.Rows.AddRange(LiveDatabase.ReadRows(Connection, table));
        }
        return table.Rows;
    }

    /// <summary>
    /// Reads every *.sql file below the folder.
    /// </summary>
    public void Register(string path, ScriptDatabaseInformation information, Options options)
    {
        Logger.Log("Registration", $"Reading scripts folder {path}");
        FolderPath = path;
        var reader = new ScriptReader(Objects);
        foreach (var file in Directory.EnumerateFiles(path, "*.sql", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            reader.Read(File.ReadAllText(file), Path.GetRelativePath(path, file), new FileInfo(file));
        }
        reader.Complete();
        ParserMessages = reader.Messages;
        SqlServerVersionInfo = information.ServerVersion ?? SqlServerVersionInfo;
        Collation = information.DefaultCollation ?? Collation;
        DatabaseDefaults.CreateDefaultObjects(this);
        Logger.Log("Registration", $"Read {Objects.Count} objects and {ParserMessages.Count} parser messages");
    }

    public void Register(DbConnectionInstructions instructions, Options options)
    {
        Logger.Log("Registration", $"Registering {instructions.Database} on {instructions.DataSource}");
        Connection = instructions;
        var reader = new ScriptReader(Objects);
        (SqlServerVersionInfo, Collation) = LiveDatabase.Read(instructions, reader);
        ParserMessages = reader.Messages;
        DatabaseDefaults.CreateDefaultObjects(this);
    }

    public Differences CompareWith(IDatabase other, Options options)
    {
        Logger.Log("Comparison", "Comparing the two models");
        return new Differences(this, (Database)other, options);
    }

    public void SaveToStream(Stream stream)
    {
        using var gzip = new GZipStream(stream, CompressionLevel.Optimal, leaveOpen: true);
        JsonSerializer.Serialize(gzip, new SavedModel(Objects.Select(SavedObject.From).ToList(), SqlServerVersionInfo, Collation));
    }

    public void LoadFromStream(Stream stream, Options options)
    {
        using var gzip = new GZipStream(stream, CompressionMode.Decompress, leaveOpen: true);
        var model = JsonSerializer.Deserialize<SavedModel>(gzip) ?? throw new InvalidDataException("The snapshot is empty");
        Objects = model.Objects.Select(o => o.ToObject()).ToList();
        SqlServerVersionInfo = model.Version;
        Collation = model.Collation;
    }

    public void Dispose()
    {
    }

    private sealed record SavedModel(List<SavedObject> Objects, SqlVersion Version, string? Collation);

    private sealed record SavedObject(ObjectType Type, string Name, string? Owner, string Definition, string? File, bool Flag,
        List<string>? Fields, List<string>? PrimaryKey, List<string?[]>? Rows, string? DataFile)
    {
        public static SavedObject From(DatabaseObject o) => o switch
        {
            Table t => new SavedObject(o.ObjectType, o.Name, o.Owner, o.Definition, o.File, t.IsMemoryOptimized,
                t.Fields.Select(f => f.Name).ToList(), t.PrimaryKey, t.Rows.Select(r => r.Select(CellText.Save).ToArray()).ToList(), t.DataFile),
            StoredProcedure p => new SavedObject(o.ObjectType, o.Name, o.Owner, o.Definition, o.File, p.NativelyCompiled, null, null, null, null),
            Function f => new SavedObject(o.ObjectType, o.Name, o.Owner, o.Definition, o.File, f.NativelyCompiled, null, null, null, null),
            _ => new SavedObject(o.ObjectType, o.Name, o.Owner, o.Definition, o.File, false, null, null, null, null),
        };

        public DatabaseObject ToObject() => Type switch
        {
            ObjectType.Table => new Table
            {
                Name = Name, Owner = Owner, Definition = Definition, File = File, IsMemoryOptimized = Flag, DataFile = DataFile,
                Fields = Fields!.Select(f => new Field(f)).ToList(), PrimaryKey = PrimaryKey!,
                Rows = Rows!.Select(r => r.Select(CellText.Load).ToArray()).ToList(),
            },
            ObjectType.View => new View { Name = Name, Owner = Owner, Definition = Definition, File = File },
            ObjectType.Procedure => new StoredProcedure { Name = Name, Owner = Owner, Definition = Definition, File = File, NativelyCompiled = Flag },
            ObjectType.Function => new Function { Name = Name, Owner = Owner, Definition = Definition, File = File, NativelyCompiled = Flag },
            _ => new Schema { Name = Name, Definition = Definition, File = File },
        };
    }
}

/// <summary>
/// Row values as text with a kind prefix: s: a string, x: SQL text, b: binary in hex, m: missing;
/// null stays null.
/// </summary>
internal static class CellText
{
    public static string? Save(object? value) => value switch
    {
        null => null,
        Missing => "m:",
        string s => "s:" + s,
        Blob b => "b:" + Convert.ToHexString(b.Bytes),
        _ => "x:" + value,
    };

    public static object? Load(string? value) => value?[..2] switch
    {
        null => null,
        "m:" => Missing.Value,
        "s:" => value[2..],
        "b:" => new Blob(Convert.FromHexString(value[2..])),
        _ => new SqlText(value[2..]),
    };
}

public static class EmptyDatabase
{
    public static Database GetInstance() => new();
}
