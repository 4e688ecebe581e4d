/*
 * Marks which schema and data differences will be deployed, given the hash ids of the changes the
 * caller wants. Schema flags are set first, from filters and ids, and then widened to
 * dependencies. Data differences are then chosen by reading those schema flags, so the two steps
 * must run in this order. The caller gets whether any schema change is selected, plus the
 * implicitly selected dependencies.
 */
using ZalriLio.Flyway.Comparison.SqlServer.Compare;
using ZalriLio.Flyway.Comparison.SqlServer.Filters;
using ZalriLio.Shared.ComparisonInterfaces;
using ZalriLio.SQLCompare.Engine;
using ZalriLio.SQLCompare.Engine.Deployment;
using ZalriLio.SQLDataCompare.Engine;
using Array = System.Array;

namespace ZalriLio.Flyway.Comparison.SqlServer.Selection;

internal sealed record SelectionOutput(bool SchemaDifferencesSelected, IReadOnlyCollection<Difference> IncludedDependencies);

internal sealed class DifferencesSelector : IDifferencesSelector
{
    public SelectionOutput SetDifferencesSelected(Differences schemaDifferences,
        IEnumerable<TableDifference> dataDifferences, IEnumerable<IFilter> filters,
        IEnumerable<string> changesToInclude, Options options)
    {
        // Duplicate ids collapse here, and an empty list leaves no difference explicitly selected.
        var differenceHashesToInclude = changesToInclude.ToHashSet();
        SetSchemaDifferenceSelections(schemaDifferences, filters, differenceHashesToInclude, options);
        SetDataDifferenceSelections(schemaDifferences, dataDifferences, differenceHashesToInclude);
        var schemaDifferencesSelected = schemaDifferences.Any(x => x.Selected || x.SelectedImplicitly);
        var dependencies = schemaDifferences.Where(x => x.SelectedImplicitly).ToArray();
        return new SelectionOutput(schemaDifferencesSelected, dependencies);
    }

    private static void SetSchemaDifferenceSelections(Differences differences, IEnumerable<IFilter> filters,
        IReadOnlyCollection<string> differenceHashesToInclude, Options options)
    {
        // Every flag is cleared first, so differences selected by an earlier run do not linger.
        foreach (var difference in differences)
        {
            difference.Selected = false;
        }

        // Filters narrow the set one after another; with no filters, all differences stay
        // candidates.
        var currentDifferences = filters.Aggregate((IEnumerable<Difference>)differences,
            (current, filter) => filter.FilterDifferences(current));
        foreach (var difference in currentDifferences
                     .Where(difference => differenceHashesToInclude.Contains(DeterministicIdGenerator.GenerateSchemaId(difference)))
                     .ToList())
        {
            difference.Selected = true;
        }

        // Work is built over all differences only after the explicit flags are final, so the
        // implicit selection read afterwards follows the new choice.
        var work = new Work("SERIALIZABLE");
        work.BuildFromDifferences(differences, options, true);
        work.SetImplicitlySelectedDifferences(null);
    }

    private static void SetDataDifferenceSelections(
        Differences schemaDifferences, IEnumerable<TableDifference> dataDifferences,
        IReadOnlyCollection<string> differenceHashesToInclude)
    {
        // Ids of selected schema differences of type OnlyIn1. A data difference sharing one of
        // these ids gets no row synchronization, even when its own data id was asked for.
        var schemaDifferenceIdsPerformingRebuild = schemaDifferences
            .Where(x => (x.Selected || x.SelectedImplicitly)
                        && x.Type == DifferenceType.OnlyIn1)
            .Select(DeterministicIdGenerator.GenerateSchemaId)
            .ToHashSet();
        foreach (var dataDifference in dataDifferences)
        {
            var schemaDifferenceId = DeterministicIdGenerator.GenerateSchemaId(dataDifference);
            var dataDifferenceId = DeterministicIdGenerator.GenerateDataId(dataDifference);
            dataDifference.SqlSynchronization =
                differenceHashesToInclude.Contains(dataDifferenceId)
                && !schemaDifferenceIdsPerformingRebuild.Contains(schemaDifferenceId)
                    ? SqlSynchronization.NonQuotedRows | SqlSynchronization.KeyColumnQuotedRows |
                      SqlSynchronization.KeyColumnNonQuotedRows
                    : SqlSynchronization.None;
        }
    }
}
