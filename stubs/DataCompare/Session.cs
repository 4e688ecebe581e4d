// Stand-in for the data engine: table and column mappings between two models, and a session that
// compares the rows of the included tables into one results store per table.
using System.Collections;
using ZalriLio.SQLCompare.Engine;
using ZalriLio.SQLDataCompare.Engine.ResultsStore;
using SummaryRowType = ZalriLio.SQLDataCompare.Engine.ResultsStore.Row.RowType;

namespace ZalriLio.SQLDataCompare.Engine.ResultsStore.Row
{
    public enum RowType
    {
        UniqueRowInVersion1,
        UniqueRowInVersion2,
        UniqueRowInVersionNotEqual,
        AnyDifferenceSort,
    }
}

namespace ZalriLio.SQLDataCompare.Engine.ResultsStore
{
    /// <summary>
    /// Stands for the side of a row that has no row.
    /// </summary>
    public sealed class Missing
    {
        public static readonly Missing Value = new();

        private Missing()
        {
        }
    }

    public sealed record Blob(byte[] Bytes)
    {
        public override string ToString() => "0x" + Convert.ToHexString(Bytes);
    }

    public sealed record ResultsField(Field? Field1, Field? Field2, int OrdinalInResults1, int OrdinalInResults2, bool IsKey);

    /// <summary>
    /// The compared rows of one table; each row's Values hold both sides, at the fields' ordinals.
    /// </summary>
    public sealed class TableResults(IReadOnlyList<ResultsField> fields, IReadOnlyList<Engine.Row> rows) : IEnumerable<Engine.Row>
    {
        public IReadOnlyList<ResultsField> Fields { get; } = fields;

        public IEnumerator<Engine.Row> GetEnumerator() => rows.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace ZalriLio.SQLDataCompare.Engine
{
    [Flags]
    public enum SessionSettings
    {
        None = 0,
        IncludeRecordsInOne = 1,
        IncludeRecordsInTwo = 2,
        IncludeDifferentRecords = 4,
        IncludeIdenticalRecords = 8,
    }

    [Flags]
    public enum SqlSynchronization
    {
        None = 0,
        NoChange = None,
        NonQuotedRows = 1,
        KeyColumnQuotedRows = 2,
        KeyColumnNonQuotedRows = 4,
        DataBecomesEqual = 7,
    }

    public sealed class Row(Row.RowType type, object?[] values)
    {
        public enum RowType { Obj1Only, Obj2Only, Different, Obj1Equal2 }

        public RowType Type { get; } = type;

        public object Values { get; } = values;
    }

    public sealed class DifferencesSummary(IReadOnlyDictionary<Row.RowType, int> counts)
    {
        /// <summary>
        /// The number of compared rows of each kind, whichever rows the results store keeps.
        /// </summary>
        public IReadOnlyDictionary<Row.RowType, int> Counts { get; } = counts;

        public int DifferenceCount(SummaryRowType rowType) => rowType switch
        {
            SummaryRowType.UniqueRowInVersion1 => Counts.GetValueOrDefault(Row.RowType.Obj1Only),
            SummaryRowType.UniqueRowInVersion2 => Counts.GetValueOrDefault(Row.RowType.Obj2Only),
            SummaryRowType.UniqueRowInVersionNotEqual => Counts.GetValueOrDefault(Row.RowType.Different),
            _ => Counts.GetValueOrDefault(Row.RowType.Obj1Only) + Counts.GetValueOrDefault(Row.RowType.Obj2Only) + Counts.GetValueOrDefault(Row.RowType.Different),
        };
    }

    public interface IHasTableDifferencesSummary
    {
        DifferencesSummary DifferencesSummary { get; }
    }

    public sealed class FieldMapping(Field? obj1, Field? obj2)
    {
        public Field? Obj1 { get; } = obj1;

        public Field? Obj2 { get; } = obj2;

        public bool Include { get; set; } = true;
    }

    public sealed class TableMapping(Table obj1, Table? obj2)
    {
        public Table Obj1 { get; } = obj1;

        public Table? Obj2 { get; } = obj2;

        public bool Include { get; set; } = true;

        /// <summary>
        /// One per column of the first table, then one per column found only in the second.
        /// </summary>
        public List<FieldMapping> FieldMappings { get; } =
            obj1.Fields.Select(f => new FieldMapping(f, obj2?.Fields.FirstOrDefault(g => g.Name.Equals(f.Name, StringComparison.OrdinalIgnoreCase))))
                .Concat((obj2?.Fields ?? []).Where(g => !obj1.Fields.Any(f => f.Name.Equals(g.Name, StringComparison.OrdinalIgnoreCase))).Select(g => new FieldMapping(null, g)))
                .ToList();
    }

    public sealed class TableMappings : IEnumerable<TableMapping>
    {
        private readonly List<TableMapping> _mappings = [];

        public EngineDataCompareOptions Options { get; set; } = null!;

        /// <summary>
        /// One mapping per table of the first model, with the same-named table of the second.
        /// </summary>
        public void CreateMappings(IEnumerable<Table> tables1, IEnumerable<Table> tables2)
        {
            var second = tables2.ToList();
            _mappings.AddRange(tables1.Select(t => new TableMapping(t, second.FirstOrDefault(s => s.FullyQualifiedName.Equals(t.FullyQualifiedName, StringComparison.OrdinalIgnoreCase)))));
        }

        public IEnumerator<TableMapping> GetEnumerator() => _mappings.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class TableDifference(TableMapping tableMapping, DifferencesSummary differencesSummary, TableResults resultsStore) : IHasTableDifferencesSummary
    {
        public TableMapping TableMapping { get; } = tableMapping;

        public DifferencesSummary DifferencesSummary { get; } = differencesSummary;

        public TableResults ResultsStore { get; } = resultsStore;

        public SqlSynchronization SqlSynchronization { get; set; }
    }

    public interface IComparisonSession : IDisposable
    {
        EngineDataCompareOptions Options { get; }

        IReadOnlyCollection<TableDifference> TableDifferences { get; }
    }

    public sealed class ComparisonSession(EngineDataCompareOptions options) : IComparisonSession
    {
        private readonly List<TableDifference> _tableDifferences = [];

        public EngineDataCompareOptions Options { get; } = options;

        public IReadOnlyCollection<TableDifference> TableDifferences => _tableDifferences;

        internal void Add(TableDifference tableDifference) => _tableDifferences.Add(tableDifference);

        /// <summary>
        /// Compares the rows of each included mapping: matched on the primary key (all compared
        /// columns when there is none), compared as text on the included columns.
        /// </summary>
        public void CompareDatabases(IDatabase database1, IDatabase database2, TableMappings mappings, SessionSettings settings, bool _)
        {
            foreach (var mapping in mappings.Where(m => m.Include))
            {
                var included = mapping.FieldMappings.Where(f => f.Include).ToList();
                var compared = included.Where(f => f.Obj1 != null && f.Obj2 != null).ToList();
                var primaryKey = (mapping.Obj2 ?? mapping.Obj1).PrimaryKey;
                var keys = compared.Where(f => primaryKey.Contains(f.Obj1!.Name, StringComparer.OrdinalIgnoreCase)).ToList();
                keys = keys.Count > 0 ? keys : compared;
                var fields = included.Select((f, i) => new ResultsField(f.Obj1, f.Obj2, i, included.Count + i, keys.Contains(f))).ToList();

                var rows1 = Project(((Database)database1).RowsOf(mapping.Obj1), mapping.Obj1, included.Select(f => f.Obj1).ToList());
                var rows2 = mapping.Obj2 == null ? [] : Project(((Database)database2).RowsOf(mapping.Obj2), mapping.Obj2, included.Select(f => f.Obj2).ToList());
                var unmatched = rows2.ToList();
                var results = new List<Row>();
                foreach (var row1 in rows1)
                {
                    var row2 = unmatched.FirstOrDefault(r => keys.All(k => Same(row1[included.IndexOf(k)], r[included.IndexOf(k)])));
                    if (row2 == null)
                    {
                        results.Add(new Row(Row.RowType.Obj1Only, [.. row1, .. Enumerable.Repeat(Missing.Value, included.Count)]));
                        continue;
                    }
                    unmatched.Remove(row2);
                    var equal = compared.All(f => Same(row1[included.IndexOf(f)], row2[included.IndexOf(f)]));
                    results.Add(new Row(equal ? Row.RowType.Obj1Equal2 : Row.RowType.Different, [.. row1, .. row2]));
                }
                results.AddRange(unmatched.Select(r => new Row(Row.RowType.Obj2Only, [.. Enumerable.Repeat(Missing.Value, included.Count), .. r])));

                var counts = results.GroupBy(r => r.Type).ToDictionary(g => g.Key, g => g.Count());
                var kept = results.Where(r => settings.HasFlag(r.Type switch
                {
                    Row.RowType.Obj1Only => SessionSettings.IncludeRecordsInOne,
                    Row.RowType.Obj2Only => SessionSettings.IncludeRecordsInTwo,
                    Row.RowType.Different => SessionSettings.IncludeDifferentRecords,
                    _ => SessionSettings.IncludeIdenticalRecords,
                })).ToList();
                _tableDifferences.Add(new TableDifference(mapping, new DifferencesSummary(counts), new TableResults(fields, kept)));
            }
        }

        private static List<object?[]> Project(IReadOnlyList<object?[]> rows, Table table, List<Field?> fields)
        {
            var ordinals = fields.Select(f => f == null ? -1 : table.Fields.IndexOf(f)).ToList();
            return rows.Select(r => ordinals.Select(o => o < 0 ? null : r[o]).ToArray()).ToList();
        }

        private bool Same(object? value1, object? value2) => string.Equals(Text(value1), Text(value2), StringComparison.Ordinal);

        private string? Text(object? value)
        {
            var text = value?.ToString();
            if (text != null && Options.ComparisonOptions.HasFlag(ComparisonOptions.IgnoreTrailingWhitespace))
            {
                text = text.TrimEnd();
            }
            return text == "" && Options.ComparisonOptions.HasFlag(ComparisonOptions.TreatEmptyAsNull) ? null : text;
        }

        public void Dispose()
        {
        }
    }
}
