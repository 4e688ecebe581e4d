/*
 * Writes a ComparisonArtifact to an artifact path with a working directory, and reads it back;
 * DeserializeResult reads only a ComparisonArtifactResult from such a path.
 */
namespace ZalriLio.Flyway.Comparison.SqlServer.Serialization;

internal interface IArtifactFileSerializer
{
    void Serialize(string artifactPath, string workingDirectory, ComparisonArtifact artifact);

    ComparisonArtifact Deserialize(string artifactPath, string workingDirectory);

    ComparisonArtifactResult DeserializeResult(string artifactPath, string workingDirectory);
}
