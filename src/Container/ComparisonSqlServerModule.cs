/*
 * Registers with Autofac the services for the SQL Server comparison: request handlers keyed by
 * their request and response types, the strategies, generators, serializers and settings parsers
 * those handlers depend on, and shared infrastructure such as the file system and telemetry.
 * Callers resolve an IRequestHandler by its closed generic type, so the request type and the
 * response type together pick the handler. Nearly all registrations live per lifetime scope, so
 * collaborators resolved within one scope share instances and a new scope starts with fresh ones.
 */
using System.IO.Abstractions;
using Autofac;
using ZalriLio.Flyway.Comparison.SqlServer.Apply;
using ZalriLio.Flyway.Comparison.SqlServer.Compare;
using ZalriLio.Flyway.Comparison.SqlServer.Compare.Request;
using ZalriLio.Flyway.Comparison.SqlServer.Compare.StaticData;
using ZalriLio.Flyway.Comparison.SqlServer.CompareWork;
using ZalriLio.Flyway.Comparison.SqlServer.Filters;
using ZalriLio.Flyway.Comparison.SqlServer.GenerateScripts;
using ZalriLio.Flyway.Comparison.SqlServer.InvalidObjects;
using ZalriLio.Flyway.Comparison.SqlServer.Logging;
using ZalriLio.Flyway.Comparison.SqlServer.ReadDiffText;
using ZalriLio.Flyway.Comparison.SqlServer.ReadResult;
using ZalriLio.Flyway.Comparison.SqlServer.Selection;
using ZalriLio.Flyway.Comparison.SqlServer.Serialization;
using ZalriLio.Flyway.Comparison.SqlServer.Snapshot;
using ZalriLio.Flyway.ComparisonCommandLine;
using ZalriLio.Flyway.ComparisonCommandLine.Api;
using ZalriLio.Flyway.Dev.Telemetry;
using ZalriLio.SQLCompare.Engine.InvalidObjects;
using ZalriLio.SQLDataCompare.Engine.Serializers.ComparisonSession;

namespace ZalriLio.Flyway.Comparison.SqlServer.Container;

internal sealed class ComparisonSqlServerModule : Module
{
    /// <summary>
    /// Autofac calls Load when the module is registered on a ContainerBuilder, and these
    /// registrations take effect only once that builder builds the container.
    /// </summary>
    protected override void Load(ContainerBuilder builder)
    {
        // Components depend on IFileSystem rather than the static System.IO API, and this one
        // instance is handed out for every resolution in every scope.
        builder.RegisterInstance(new FileSystem()).As<IFileSystem>().SingleInstance();

        // The service is the closed generic interface, so a resolver must ask for exactly
        // ComparisonRequest<ReadResultRequest> with ReadResultResponse<object>; a request for any
        // other response type argument will not find this handler.
        builder.RegisterType<ReadResultRequestHandler>()
            .As<IRequestHandler<ComparisonRequest<ReadResultRequest>, ReadResultResponse<object>>>()
            .InstancePerLifetimeScope();

        // This handler and the compare handler share the response type
        // IReadOnlyCollection<ComparisonDifference>, but their request types differ, so the two
        // service types stay distinct and do not replace each other.
        builder.RegisterType<ReadDiffTextRequestHandler>()
            .As<IRequestHandler<ComparisonRequest<ReadDiffTextRequest>, IReadOnlyCollection<ComparisonDifference>>>()
            .InstancePerLifetimeScope();

        builder.RegisterType<SqlServerConnectionStringConverter>()
            .As<ISqlServerConnectionStringConverter>()
            .InstancePerLifetimeScope();

        builder.RegisterType<RequestExceptionHandler>()
            .As<IRequestExceptionHandler<ComparisonError>>()
            .InstancePerLifetimeScope();

        builder.RegisterAppInsights("flyway-dev-comparison-sqlserver");

        builder.RegisterType<SnapshotRequestHandler>()
            .As<IRequestHandler<ComparisonRequest<SnapshotRequest>, SnapshotSummary>>()
            .InstancePerLifetimeScope();
        builder.RegisterType<SnapshotSerializer>().As<ISnapshotSerializer>().InstancePerLifetimeScope();

        // The helpers only group registrations, and their order matters only where two components
        // share a service type, as the two apply strategies do.
        RegisterApplyTypes(builder);
        RegisterCompareTypes(builder);
        RegisterCompareWorkTypes(builder);
        RegisterGenerateScriptsTypes(builder);
        RegisterInvalidObjectTypes(builder);
        RegisterLoggingTypes(builder);
        RegisterSelectionTypes(builder);
        RegisterSerializationTypes(builder);
        RegisterSettingsTypes(builder);
    }

    private static void RegisterApplyTypes(ContainerBuilder builder)
    {
        builder.RegisterType<ApplyRequestHandler>()
            .As<IRequestHandler<ComparisonRequest<ApplyRequest>, ComparisonApplySummary>>()
            .InstancePerLifetimeScope();

        // ApplyToDatabaseStrategy and ApplyToFolderStrategy are both registered as IApplyStrategy,
        // so resolving IEnumerable<IApplyStrategy> yields both in registration order. Resolving a
        // single IApplyStrategy returns the last one registered, the folder strategy, so moving
        // these lines changes that result.
        builder.RegisterType<ApplyToDatabaseStrategy>().As<IApplyStrategy>().InstancePerLifetimeScope();
        builder.RegisterType<ApplyToDatabaseSummaryGenerator>()
            .As<IApplyToDatabaseSummaryGenerator>()
            .InstancePerLifetimeScope();
        builder.RegisterType<ApplyToFolderStrategy>().As<IApplyStrategy>().InstancePerLifetimeScope();
        builder.RegisterType<ApplyToFolderSummaryGenerator>().As<IApplyToFolderSummaryGenerator>().InstancePerLifetimeScope();
        builder.RegisterType<ExecutionBlockRunner>().As<IExecutionBlockRunner>().InstancePerLifetimeScope();
    }

    private static void RegisterCompareTypes(ContainerBuilder builder)
    {
        builder.RegisterType<ComparisonRequestHandler>()
            .As<IRequestHandler<ComparisonRequest<CompareRequest>, IReadOnlyCollection<ComparisonDifference>>>()
            .InstancePerLifetimeScope();

        builder.RegisterType<ComparisonResultCreator>().As<IComparisonResultCreator>().InstancePerLifetimeScope();
        builder.RegisterType<ComparisonSourceConverter>().As<IComparisonSourceConverter>().InstancePerLifetimeScope();
        builder.RegisterType<DatabaseComparer>().As<IDatabaseComparer>().InstancePerLifetimeScope();
        builder.RegisterType<DataComparisonOptionsRetriever>().As<IDataComparisonOptionsRetriever>()
            .InstancePerLifetimeScope();
        // DifferenceRowToCsvConverter is the only IDifferenceRowToStringConverter registered here,
        // so any component asking for that interface gets CSV output.
        builder.RegisterType<DifferenceRowToCsvConverter>().As<IDifferenceRowToStringConverter>()
            .InstancePerLifetimeScope();
        builder.RegisterType<StaticDataComparer>().As<IStaticDataComparer>().InstancePerLifetimeScope();
        builder.RegisterType<StaticDataDifferenceTextExtractor>().As<IStaticDataDifferenceTextExtractor>()
            .InstancePerLifetimeScope();
    }

    private static void RegisterCompareWorkTypes(ContainerBuilder builder)
    {
        builder.RegisterType<WorkFactory>().As<IWorkFactory>().InstancePerLifetimeScope();
        builder.RegisterType<ScriptDatabaseInformationFactory>().As<IScriptDatabaseInformationFactory>()
            .InstancePerLifetimeScope();
        builder.RegisterType<StaticDataApplyAdapter>().As<IStaticDataApplyAdapter>().InstancePerLifetimeScope();
    }

    private static void RegisterGenerateScriptsTypes(ContainerBuilder builder)
    {
        builder.RegisterType<DeploymentDetailsSummaryGenerator>().As<IDeploymentDetailsSummaryGenerator>()
            .InstancePerLifetimeScope();

        builder.RegisterType<GenerateScriptsRequestHandler>()
            .As<IRequestHandler<ComparisonRequest<GenerateScriptsRequest>, GenerateScriptsSummary>>()
            .InstancePerLifetimeScope();

        builder.RegisterType<DeploymentScriptGenerator>().As<IDeploymentScriptGenerator>().InstancePerLifetimeScope();
        builder.RegisterType<ObjectDetailsSummaryGenerator>().As<IObjectDetailsSummaryGenerator>()
            .InstancePerLifetimeScope();
        builder.RegisterType<ObjectDetailsRetriever>().As<IObjectDetailsRetriever>().InstancePerLifetimeScope();
        builder.RegisterType<StaticDataGenerateScriptsAdapter>().As<IStaticDataGenerateScriptsAdapter>()
            .InstancePerLifetimeScope();
        builder.RegisterType<TransactionCompatibilityAnalyzer>().As<ITransactionCompatibilityAnalyzer>()
            .InstancePerLifetimeScope();
    }

    private static void RegisterInvalidObjectTypes(ContainerBuilder builder)
    {
        builder.RegisterType<FilterObjectsRequestHandler>()
            .As<IRequestHandler<ComparisonRequest<FilterObjectsRequest>, FilterObjectsSummary>>()
            .InstancePerLifetimeScope();

        builder.RegisterType<InvalidObjectsDetector>().As<IInvalidObjectsDetector>().InstancePerLifetimeScope();

        builder.RegisterType<InvalidObjectsRequestHandler>()
            .As<IRequestHandler<ComparisonRequest<InvalidObjectsRequest>, InvalidObjectsSummary>>()
            .InstancePerLifetimeScope();
    }

    private static void RegisterLoggingTypes(ContainerBuilder builder)
    {
        // No lifetime is given, so Autofac's default applies and every resolution creates a new
        // initializer instead of one per scope.
        builder.RegisterType<SqlCompareLoggerInitializer>().As<ISqlCompareLoggerInitializer>();
    }

    private static void RegisterSelectionTypes(ContainerBuilder builder)
    {
        builder.RegisterType<DifferencesSelector>().As<IDifferencesSelector>().InstancePerLifetimeScope();
    }

    /// <summary>
    /// These serializers are scoped like the handlers that use them, so a handler and its
    /// serializers resolved in the same scope share one instance of each.
    /// </summary>
    private static void RegisterSerializationTypes(ContainerBuilder builder)
    {
        builder.RegisterType<DatabaseSerializer>().As<IDatabaseSerializer>().InstancePerLifetimeScope();
        builder.RegisterType<ArtifactSerializer>().As<IArtifactSerializer>().InstancePerLifetimeScope();
        builder.RegisterType<ArtifactFileSerializer>().As<IArtifactFileSerializer>().InstancePerLifetimeScope();
        builder.RegisterType<SystemTextJsonSerializer>().As<IJsonSerializer>().InstancePerLifetimeScope();
        builder.RegisterType<ComparisonSessionSerializer>().As<IComparisonSessionSerializer>().InstancePerLifetimeScope();
    }

    private static void RegisterSettingsTypes(ContainerBuilder builder)
    {
        builder.RegisterType<ComparisonOptionsParser>().As<IComparisonOptionsParser>().InstancePerLifetimeScope();
        builder.RegisterType<ComparisonSettingsResolver>().As<IComparisonSettingsResolver>().InstancePerLifetimeScope();
        builder.RegisterType<FilterFactory>().As<IFilterFactory>().InstancePerLifetimeScope();
        builder.RegisterType<FilterFileFactory>().As<IFilterFileFactory>().InstancePerLifetimeScope();
    }
}
