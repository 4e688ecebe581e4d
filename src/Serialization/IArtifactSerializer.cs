/*
 * Writes a ComparisonArtifact to a stream, and reads one, or a ComparisonArtifactResult, from a
 * stream.
 */
namespace ZalriLio.Flyway.Comparison.SqlServer.Serialization;

internal interface IArtifactSerializer
{
    void Serialize(ComparisonArtifact artifact, Stream stream);

    ComparisonArtifact Deserialize(Stream stream);

    ComparisonArtifactResult DeserializeResult(Stream stream);
}
