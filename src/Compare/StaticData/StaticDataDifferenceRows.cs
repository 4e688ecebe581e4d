namespace ZalriLio.Flyway.Comparison.SqlServer.Compare.StaticData;

/// <summary>
///     Tuple holder for rows
/// </summary>
/// <param name="SourceRows">Rows from the source side</param>
/// <param name="TargetRows">Rows from the target side</param>
internal sealed record StaticDataDifferenceRows(
    IEnumerable<IEnumerable<string?>> SourceRows,
    IEnumerable<IEnumerable<string?>> TargetRows);
