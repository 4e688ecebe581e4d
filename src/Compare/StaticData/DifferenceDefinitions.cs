using ZalriLio.Flyway.ComparisonCommandLine.Api;

namespace ZalriLio.Flyway.Comparison.SqlServer.Compare.StaticData;

/// <summary>
///     Tuple holder for source and target definitions of a difference
/// </summary>
/// <param name="SourceDefinition">Source definition</param>
/// <param name="TargetDefinition">Target definition</param>
internal sealed record DifferenceDefinitions(
    ComparisonDifferenceObject SourceDefinition,
    ComparisonDifferenceObject TargetDefinition);
