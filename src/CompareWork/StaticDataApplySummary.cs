/*
 * Carries the messages, the warnings and, when applied to a folder, the changed file names.
 */
using ZalriLio.Shared.ComparisonInterfaces.Deployment;

namespace ZalriLio.Flyway.Comparison.SqlServer.CompareWork;

internal sealed record StaticDataApplySummary(
    IReadOnlyCollection<IDeploymentMessage> Messages,
    IReadOnlyCollection<IDeploymentMessage> Warnings,
    IReadOnlyCollection<string>? FilesChanged
);
