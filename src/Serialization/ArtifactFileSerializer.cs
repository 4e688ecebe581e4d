/*
 * Reads and writes comparison artifacts as files, and delegates their encoding to an injected
 * artifact serializer. Relative paths are resolved against a working directory. In both
 * directions, unexpected failures are logged at verbose level with their stack trace and rethrown
 * as ComparisonException with a specific error code. Deserialize and DeserializeResult share one
 * generic reader and differ only in the delegate that decodes the stream.
 */
using System.IO.Abstractions;
using ZalriLio.Flyway.ComparisonCommandLine;
using ZalriLio.Flyway.ComparisonCommandLine.Api;

namespace ZalriLio.Flyway.Comparison.SqlServer.Serialization;

internal sealed class ArtifactFileSerializer : IArtifactFileSerializer
{
    public ArtifactFileSerializer(IArtifactSerializer artifactSerializer, IFileSystem fileSystem, ILogger logger)
    {
        _artifactSerializer = artifactSerializer;
        _fileSystem = fileSystem;
        _logger = logger;
    }

    public void Serialize(string artifactPath, string workingDirectory, ComparisonArtifact artifact)
    {
        try
        {
            var absoluteArtifactPath = GetAbsoluteArtifactPath(artifactPath, workingDirectory);

            // FileMode.Create truncates an existing file, and FileShare.None blocks other openers
            // while the artifact is written.
            using var fs = _fileSystem.File.Open(absoluteArtifactPath, FileMode.Create, FileAccess.Write, FileShare.None);
            _artifactSerializer.Serialize(artifact, fs);
        }
        catch (Exception e) when (e is not ComparisonException)
        {
            // The filter lets a ComparisonException from inside pass through unchanged. Any other
            // exception is wrapped with the serialization-failed code.
            _logger.LogVerbose(e.Message + Environment.NewLine + e.StackTrace);
            throw new ComparisonException(ComparisonError.Codes.ComparisonArtifactSerializationFailed, "Error writing comparison artifact: " + e.Message);
        }
    }

    public ComparisonArtifact Deserialize(string artifactPath, string workingDirectory)
    {
        return Deserialize<ComparisonArtifact>(artifactPath, workingDirectory, _artifactSerializer.Deserialize);
    }

    public ComparisonArtifactResult DeserializeResult(string artifactPath, string workingDirectory)
    {
        return Deserialize<ComparisonArtifactResult>(artifactPath, workingDirectory, _artifactSerializer.DeserializeResult);
    }

    private T Deserialize<T>(string artifactPath, string workingDirectory, Func<Stream, T> deserialize)
    {
        var absoluteArtifactPath = GetAbsoluteArtifactPath(artifactPath, workingDirectory);

        // This check sits outside the try, so a missing file gets the does-not-exist code rather
        // than being wrapped as a deserialization failure.
        if (!_fileSystem.File.Exists(absoluteArtifactPath))
        {
            throw new ComparisonException(ComparisonError.Codes.ComparisonArtifactDoesNotExist, "Cannot find " + absoluteArtifactPath);
        }

        try
        {
            using var fs = _fileSystem.File.Open(absoluteArtifactPath, FileMode.Open, FileAccess.Read, FileShare.Read);

            return deserialize(fs);
        }
        catch (Exception e)
        {
            _logger.LogVerbose(e.Message + Environment.NewLine + e.StackTrace);
            throw new ComparisonException(ComparisonError.Codes.ComparisonArtifactDeserializationFailed, "Error reading comparison artifact: " + e.Message);
        }
    }

    private string GetAbsoluteArtifactPath(string artifactPath, string workingDirectory)
    {
        // Example: "out/a.json" with working directory "/work" becomes "/work/out/a.json". A
        // rooted path is returned as is.
        if (!_fileSystem.Path.IsPathRooted(artifactPath))
        {
            return _fileSystem.Path.Combine(workingDirectory, artifactPath);
        }

        return artifactPath;
    }

    private IArtifactSerializer _artifactSerializer;

    private IFileSystem _fileSystem;

    private ILogger _logger;
}
