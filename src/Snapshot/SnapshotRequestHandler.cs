/*
 * Handles a snapshot request. It resolves SQL Server comparison settings with no filter
 * expressions, converts the requested source into a database model using those options, and writes
 * that model to the output path through the snapshot serializer. A relative output path is joined
 * onto the request's working directory. On success it returns an empty SnapshotSummary.
 */
using ComparisonSettings = ZalriLio.Flyway.Comparison.SqlServer.ComparisonSettings;
using ZalriLio.Flyway.Comparison.SqlServer.Compare;
using ZalriLio.Flyway.Comparison.SqlServer.Compare.Request;
using ZalriLio.Flyway.ComparisonCommandLine;
using ZalriLio.Flyway.ComparisonCommandLine.Api;
using ZalriLio.SQLCompare.Engine;

namespace ZalriLio.Flyway.Comparison.SqlServer.Snapshot;

internal sealed class SnapshotRequestHandler : IRequestHandler<ComparisonRequest<SnapshotRequest>, SnapshotSummary>
{
	private IComparisonSettingsResolver _comparisonSettingsResolver;

	public SnapshotRequestHandler(
		IComparisonSourceConverter comparisonSourceConverter,
		IComparisonSettingsResolver comparisonSettingsResolver,
		ISnapshotSerializer snapshotSerializer)
	{
		_comparisonSourceConverter = comparisonSourceConverter;
		_comparisonSettingsResolver = comparisonSettingsResolver;
		_snapshotSerializer = snapshotSerializer;
	}

	public async Task<SnapshotSummary> HandleRequest(ComparisonRequest<SnapshotRequest> request,
		CancellationToken cancellationToken)
	{
		ComparisonSettings settings = _comparisonSettingsResolver.Resolve(request.Request.ComparisonSettings.Sqlserver, Array.Empty<FilterExpression>(), request.WorkingDirectory);
		// Conversion runs before the try block, so its failures surface as thrown rather than as
		// CreateSnapshotFailed.
		var snapshot = await _comparisonSourceConverter.Convert(request.Request.Source, settings.Options, request.WorkingDirectory);

		try
		{
			// Example: OutputPath "snap.json" under working directory "/w" resolves to
			// "/w/snap.json", while a rooted OutputPath is used as given.
			var snapshotDestinationPath = Path.IsPathRooted(request.Request.OutputPath)
				? request.Request.OutputPath
				: Path.Join(request.WorkingDirectory, request.Request.OutputPath);

			_snapshotSerializer.ToSnapshot(snapshot, snapshotDestinationPath);
		}
		catch (Exception e)
		{
			throw new ComparisonException(ComparisonError.Codes.CreateSnapshotFailed, "Failed to save snapshot to disk", e);
		}

		return new SnapshotSummary();
	}

	private IComparisonSourceConverter _comparisonSourceConverter;

	private ISnapshotSerializer _snapshotSerializer;
}
