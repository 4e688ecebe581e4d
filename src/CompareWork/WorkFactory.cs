/*
 * Builds schema deployment work from comparison differences, targeting either a database or a
 * script folder. Both paths create SERIALIZABLE work, build it with an initial result and call
 * SetImplicitlySelectedDifferences with null. The folder path also generates folder metadata from
 * the first database in the differences and validates the synchronization actions, logging any
 * failure and rethrowing it as a FolderUpdateValidationException.
 */
using ZalriLio.Flyway.ComparisonCommandLine;
using ZalriLio.SQLCompare.Engine;
using ZalriLio.SQLCompare.Engine.Deployment;

namespace ZalriLio.Flyway.Comparison.SqlServer.CompareWork;

internal sealed class WorkFactory : IWorkFactory
{
    private readonly IScriptDatabaseInformationFactory scriptDatabaseInformationFactory;
    private readonly ILogger logger;

    public WorkFactory(IScriptDatabaseInformationFactory scriptDatabaseInformationFactory, ILogger logger)
    {
        this.scriptDatabaseInformationFactory = scriptDatabaseInformationFactory;
        this.logger = logger;
    }

    public IWork FromComparison(Differences differences, Options comparisonOptions)
    {
        var work = new Work("SERIALIZABLE");
        work.BuildFromDifferences(
            differences,
            comparisonOptions,
            createInitialWorkResult: true);
        work.SetImplicitlySelectedDifferences(null);
        return work;
    }

    public IWork FromFolderComparison(string folderPath, string projectId, Differences differences, Options comparisonOptions)
    {
        var work = new Work("SERIALIZABLE");
        // Database1 serves as the source whose version and collation fill in the folder metadata.
        var scriptDatabaseInformation = scriptDatabaseInformationFactory.Generate(folderPath, projectId, differences.Database1);
        work.BuildFromDifferences(
            differences,
            comparisonOptions,
            createInitialWorkResult: true,
            scriptDatabaseInformation);
        work.SetImplicitlySelectedDifferences(null);

        try
        {
            // The check runs after the work is built and selected, so it sees the full set of
            // script actions.
            work.ScriptSynchronizationActions.Check();
        }
        catch (Exception exception)
        {
            // The message and stack trace are logged before wrapping, so these details stay
            // available even though a different exception type is thrown.
            logger.LogVerbose(exception.Message + Environment.NewLine + exception.StackTrace);
            throw FolderUpdateValidationException.FromException(exception);
        }
        return work;
    }
}
