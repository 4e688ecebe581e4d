/*
 * Answers a read-result request by splitting it into the request body and working directory,
 * deserializing only the stored result of the named artifact, and returning its comparison result
 * and user data. The work is synchronous, so the answer is wrapped in an already completed task.
 */
using ZalriLio.Flyway.Comparison.SqlServer.Serialization;
using ZalriLio.Flyway.ComparisonCommandLine;
using ZalriLio.Flyway.ComparisonCommandLine.Api;

namespace ZalriLio.Flyway.Comparison.SqlServer.ReadResult;

internal sealed class ReadResultRequestHandler : IRequestHandler<ComparisonRequest<ReadResultRequest>, ReadResultResponse<object>>
{
    private IArtifactFileSerializer _artifactSerializer;

    public ReadResultRequestHandler(IArtifactFileSerializer artifactSerializer)
    {
        _artifactSerializer = artifactSerializer;
    }
    
    public Task<ReadResultResponse<object>> HandleRequest(ComparisonRequest<ReadResultRequest> request, CancellationToken cancellationToken)
    {
        var (readResultRequest, workingDirectory) = request;
        var artifactResult = _artifactSerializer.DeserializeResult(readResultRequest.Artifact, workingDirectory);
        return Task.FromResult(new ReadResultResponse<object>(artifactResult.ComparisonResult, artifactResult.UserData));
    }
}
