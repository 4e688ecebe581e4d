/*
 * Runs an apply request: it picks the first registered strategy that accepts the target, reads the
 * comparison artifact from disk and then hands both to that strategy. The dry-run flag decides
 * whether the strategy applies the changes or only reports on them. Progress is reported at 10 and
 * 30 here, and the strategy gets a reporter partitioned to the 30–100 band.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZalriLio.Flyway.Comparison.SqlServer.Serialization;
using ZalriLio.Flyway.ComparisonCommandLine;
using ZalriLio.Flyway.ComparisonCommandLine.Api;
using ZalriLio.Flyway.ComparisonCommandLine.Api.Progress;

namespace ZalriLio.Flyway.Comparison.SqlServer.Apply;

internal sealed class ApplyRequestHandler : IRequestHandler<ComparisonRequest<ApplyRequest>, ComparisonApplySummary>
{
	private readonly IArtifactFileSerializer _artifactSerializer;
    private readonly IEnumerable<IApplyStrategy> _applyStrategies;
    private readonly IProgress<ProgressMessage> _progress;

	public ApplyRequestHandler(IArtifactFileSerializer artifactSerializer, IEnumerable<IApplyStrategy> applyStrategies, IProgress<ProgressMessage> progress)
    {
        _artifactSerializer = artifactSerializer;
	    _applyStrategies = applyStrategies;
        _progress = progress;
    }

    public async Task<ComparisonApplySummary> HandleRequest(ComparisonRequest<ApplyRequest> request, CancellationToken cancellationToken)
    {
        _progress.Report("Preparing to apply to target", 10);

        (var (artifactFilePath, changes, target, dryRun, options), string? workingDirectory) = request;
	    // The strategy is chosen before the artifact is read, so an unsupported target fails
	    // without deserializing anything.
	    var applyStrategy = GetApplyStrategy(target);
        _progress.Report("Reading comparison artifact", 30);
	    // The artifact is disposed when this method exits, and the strategy call is awaited before
	    // the return, so the artifact stays usable until the strategy finishes.
	    using var artifact = _artifactSerializer.Deserialize(artifactFilePath, workingDirectory);
        var progress = _progress.Partition(30, 100);

        return dryRun
	        ? await applyStrategy.DryRun(artifact, target, workingDirectory, changes, options, progress)
	        : await applyStrategy.Apply(artifact, target, workingDirectory, changes, options, progress);
    }

    private IApplyStrategy GetApplyStrategy(ComparisonSource target)
    {
	    // When several strategies accept the target, the first in the injected order wins. When
	    // none accepts it, a ComparisonException with InvalidOptions is thrown.
	    return _applyStrategies.FirstOrDefault(x => x.IsApplicableForSource(target)) ?? throw new ComparisonException(ComparisonError.Codes.InvalidOptions, "Cannot apply to given comparison source");
    }
}
