/*
 * Saves database models to snapshot files and loads them back. ToSnapshot writes a JSON object
 * holding the engine name "sqlserver" and the model's saved bytes as Base64. FromSnapshot reads
 * that form, or loads the file's bytes directly when they don't parse as this JSON.
 */
using System.Text.Json.Serialization;
using ZalriLio.SQLCompare.Engine;
using System.Text.Json;
using System.IO.Abstractions;

namespace ZalriLio.Flyway.Comparison.SqlServer.Snapshot;

internal sealed class SnapshotSerializer : ISnapshotSerializer
{
	private IFileSystem _fileSystem;

	public SnapshotSerializer(IFileSystem fileSystem)
	{
		_fileSystem = fileSystem;
	}

	public IDatabase FromSnapshot(string snapshotPath, Options compareOptions)
	{
		using var fs = _fileSystem.File.Open(snapshotPath, FileMode.Open, FileAccess.Read, FileShare.Read);
			
		SqlServerModel? model = null;
		try
		{
			// A parse exception leaves model null, which sends the file down the raw-format path
			// below.
			model = JsonSerializer.Deserialize<SqlServerModel?>(fs);
		}
		catch (Exception)
		{ }

		var database = new Database();
		if (model != null)
		{
			using var inner = new MemoryStream(Convert.FromBase64String(model.Snapshot));
			database.LoadFromStream(inner, compareOptions);
		}
		else
		{
			// Rewinds because the failed JSON read may have moved the stream position.
			fs.Seek(0, SeekOrigin.Begin);
			database.LoadFromStream(fs, compareOptions);
		}

		return database;
	}

	public void ToSnapshot(IDatabase database, string snapshotPath)
	{
		SqlServerModel model;

		using (var inner = new MemoryStream())
		{
			database.SaveToStream(inner);
			model = new SqlServerModel("sqlserver", Convert.ToBase64String(inner.ToArray()));
		}

		using (var fs = _fileSystem.File.Open(snapshotPath, FileMode.Create, FileAccess.Write, FileShare.None))
		{
			JsonSerializer.Serialize(fs, model);
		}
	}

	private sealed record SqlServerModel(
		[property: JsonPropertyName("database-engine")]
		string DatabaseEngine,
		string Snapshot);
}
