/*
 * Packs a comparison artifact into a zip archive and reads it back. The archive holds a JSON entry
 * with the result and settings, one snapshot entry each for the source and target databases, and
 * static data entries under a subfolder. Reading follows a fixed order: the JSON entry comes
 * first, because its parsed options are needed to load both databases. The databases come before
 * the static data session, which is rebuilt against them. A missing entry, a JSON entry of another
 * format version or a null JSON document stops the read with an exception.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZalriLio.SQLCompare.Engine;
using ZalriLio.SQLDataCompare.Engine;
using ZalriLio.SQLDataCompare.Engine.SerializedEntryStore;
using ZalriLio.SQLDataCompare.Engine.Serializers.ComparisonSession;

namespace ZalriLio.Flyway.Comparison.SqlServer.Serialization;

internal sealed class ArtifactSerializer : IArtifactSerializer
{
    private IDatabaseSerializer _serializer;
    private IComparisonSessionSerializer _comparisonSessionSerializer;

    public ArtifactSerializer(IDatabaseSerializer serializer, IComparisonSessionSerializer comparisonSessionSerializer)
    {
        _serializer = serializer;
        _comparisonSessionSerializer = comparisonSessionSerializer;
    }

    /// <summary>
    /// A new options object is built on every access. CamelCase names and enums written as strings
    /// must match between writing and reading.
    /// </summary>
    private static JsonSerializerOptions JsonOptions => new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() }
    };

    private const string SourceEntryName = "source.snp";
    private const string TargetEntryName = "target.snp";
    private const string ParametersEntryName = "comparison.json";
    private const string StaticDataSubFolder = "StaticData";
    /// <summary>
    /// Written into every artifact and required on read; an artifact with any other value is
    /// rejected.
    /// </summary>
    private const int FormatVersion = 3;

    public void Serialize(ComparisonArtifact artifact, Stream stream)
    {
        // Options are stored as their string form, or an empty string if ToString gives null.
        // Filters are stored as mementos, so both can be rebuilt on read.
        var artifactJsonBlob = new ArtifactJsonBlob(
            FormatVersion,
            artifact.ProjectId,
            artifact.ComparisonResult,
            artifact.ComparisonSettings.Options.ToString() ?? "",
            artifact.ComparisonSettings.Filters.Select(x => x.CreateMemento()).ToArray(),
            artifact.UserData);
        // leaveOpen keeps the caller's stream usable once the archive is disposed and its central
        // directory is written.
        using var archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true);
        SerializeArtifact(artifactJsonBlob, archive.CreateEntry(ParametersEntryName));
        SerializeDatabase(artifact.Source, archive.CreateEntry(SourceEntryName));
        SerializeDatabase(artifact.Target, archive.CreateEntry(TargetEntryName));
        SerializeStaticDataDifferences(artifact.StaticDataDifferences, archive);
    }

    public ComparisonArtifact Deserialize(Stream stream)
    {
        // Without leaveOpen, the caller's stream is disposed together with the archive.
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
        var (artifact, artifactSettings) = DeserializeArtifact(RequireEntry(archive, ParametersEntryName));
        var source = DeserializeDatabase(RequireEntry(archive, SourceEntryName), artifactSettings);
        var target = DeserializeDatabase(RequireEntry(archive, TargetEntryName), artifactSettings);
        var staticDataDifferences =
            DeserializeStaticDataDifferences(archive, source, target);
        return new ComparisonArtifact(
            artifact.ProjectId,
            source,
            target,
            staticDataDifferences,
            artifact.ComparisonResult,
            artifactSettings, artifact.UserData);
    }

    /// <summary>
    /// Reads only the JSON entry and skips the database snapshots and static data.
    /// </summary>
    public ComparisonArtifactResult DeserializeResult(Stream stream)
    {
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
        var (artifact, artifactSettings) = DeserializeArtifact(RequireEntry(archive, ParametersEntryName));
        return new ComparisonArtifactResult(
            artifact.ProjectId,
            artifact.ComparisonResult,
            artifactSettings, artifact.UserData);
    }
    
    private void SerializeDatabase(IDatabase source, ZipArchiveEntry entry)
    {
        using var stream = entry.Open();
        _serializer.Serialize(source, stream);
    }

    private IDatabase DeserializeDatabase(ZipArchiveEntry entry, ComparisonSettings details)
    {
        using var stream = ReadEntryToMemory(entry);
        return _serializer.Deserialize(stream, details);
    }

    private static void SerializeArtifact(ArtifactJsonBlob artifactJsonBlob, ZipArchiveEntry entry)
    {
        using var stream = entry.Open();
        JsonSerializer.Serialize(stream, artifactJsonBlob, JsonOptions);
    }

    /// <summary>
    /// Maps static data entry names into the StaticData folder; reading a name that was never
    /// written throws.
    /// </summary>
    private sealed class SerializedEntryStore(ZipArchive zipArchive)
        : ISerializedEntryStore
    {
        public Stream Write(string entryName) =>
            zipArchive.CreateEntry($"{StaticDataSubFolder}/{entryName}").Open();


        public Stream Read(string entryName) =>
            (zipArchive.GetEntry($"{StaticDataSubFolder}/{entryName}") ??
             throw new Exception($"Unexpected format of comparison artifact. Missing entry for '{entryName}'."))
            .Open();
    }

    private void SerializeStaticDataDifferences(IComparisonSession staticDataDifferences, ZipArchive archive)
    {
        _comparisonSessionSerializer.SerializeComparisonSession(staticDataDifferences, new SerializedEntryStore(archive));
    }

    private static (ArtifactJsonBlob, ComparisonSettings) DeserializeArtifact(ZipArchiveEntry entry)
    {
        using var stream = entry.Open();
        var artifact = JsonSerializer.Deserialize<ArtifactJsonBlob>(stream, JsonOptions);
        // A null document and a version mismatch both land here, since a null artifact gives a
        // null version.
        if (artifact?.FormatVersion != FormatVersion)
            throw new Exception($"Unexpected version/format of comparison artifact: {artifact?.FormatVersion}");
        var artifactSettings = new ComparisonSettings(
            Options.FromString(artifact.Options),
            artifact.Filters.Select(x => x.CreateFilter()).ToArray()
        );
        return (artifact, artifactSettings);
    }

    private IComparisonSession DeserializeStaticDataDifferences(ZipArchive archive, IDatabase source, IDatabase target)
    {
        return _comparisonSessionSerializer
            .DeserializeComparisonSession(new SerializedEntryStore(archive), source, target);
    }


    /// <summary>
    /// Copies the entry into memory and rewinds to position 0, giving the MemoryStream that the
    /// database serializer requires. Without the seek, the load would start at the end.
    /// </summary>
    private static MemoryStream ReadEntryToMemory(ZipArchiveEntry entry)
    {
        var stream = new MemoryStream();
        using var entryStream = entry.Open();
        entryStream.CopyTo(stream);
        stream.Seek(0, SeekOrigin.Begin);
        return stream;
    }

    /// <summary>
    /// Returns the named entry, or throws when the archive lacks it.
    /// </summary>
    private static ZipArchiveEntry RequireEntry(ZipArchive archive, string name) =>
        archive.GetEntry(name) ??
        throw new Exception($"Unexpected format of comparison artifact. Missing entry for '{name}'.");
}
