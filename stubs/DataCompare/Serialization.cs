// Stand-in for the data engine's session serializer: writes a session's table differences into
// named entries and reads them back bound to the tables of the deserialized source and target.
using System.Text;
using ZalriLio.SQLCompare.Engine;
using ZalriLio.SQLDataCompare.Engine.ResultsStore;
using ZalriLio.SQLDataCompare.Engine.SerializedEntryStore;
using Session = ZalriLio.SQLDataCompare.Engine.ComparisonSession;

namespace ZalriLio.SQLDataCompare.Engine.SerializedEntryStore
{
    public interface ISerializedEntryStore
    {
        Stream Write(string entryName);

        Stream Read(string entryName);
    }
}

namespace ZalriLio.SQLDataCompare.Engine.Serializers.ComparisonSession
{
    public interface IJsonSerializer
    {
        string Serialize(object obj);

        T? Deserialize<T>(string json);
    }

    public interface IComparisonSessionSerializer
    {
        void SerializeComparisonSession(IComparisonSession session, ISerializedEntryStore store);

        IComparisonSession DeserializeComparisonSession(ISerializedEntryStore store, IDatabase source, IDatabase target);
    }

    public sealed class ComparisonSessionSerializer(IJsonSerializer jsonSerializer) : IComparisonSessionSerializer
    {
        private const string EntryName = "session.json";

        public void SerializeComparisonSession(IComparisonSession session, ISerializedEntryStore store)
        {
            var saved = new SavedSession((int)session.Options.MappingOptions, (int)session.Options.ComparisonOptions, (int)session.Options.SqlOptions, session.Options.ProductName,
                session.TableDifferences.Select(t => new SavedTable(t.TableMapping.Obj1.FullyQualifiedName, t.TableMapping.Obj2?.FullyQualifiedName,
                    t.ResultsStore.Fields.Select(f => new SavedField(f.Field1?.Name, f.Field2?.Name, f.OrdinalInResults1, f.OrdinalInResults2, f.IsKey)).ToList(),
                    t.ResultsStore.Select(r => new SavedRow(r.Type, ((object?[])r.Values).Select(CellText.Save).ToList())).ToList(),
                    t.DifferencesSummary.Counts.ToDictionary(),
                    (int)t.SqlSynchronization)).ToList());
            using var writer = new StreamWriter(store.Write(EntryName), new UTF8Encoding(false));
            writer.Write(jsonSerializer.Serialize(saved));
        }

        public IComparisonSession DeserializeComparisonSession(ISerializedEntryStore store, IDatabase source, IDatabase target)
        {
            using var reader = new StreamReader(store.Read(EntryName));
            var saved = jsonSerializer.Deserialize<SavedSession>(reader.ReadToEnd()) ?? throw new InvalidDataException("The static data session is empty");
            var session = new Session(new EngineDataCompareOptions((MappingOptions)saved.MappingOptions, (ComparisonOptions)saved.ComparisonOptions,
                (SqlOptions)saved.SqlOptions, saved.ProductName, new UTF8Encoding(false)));
            foreach (var table in saved.Tables)
            {
                var obj1 = source.Tables.First(t => t.FullyQualifiedName == table.Obj1);
                var obj2 = target.Tables.FirstOrDefault(t => t.FullyQualifiedName == table.Obj2);
                var fields = table.Fields.Select(f => new ResultsField(obj1.Fields.FirstOrDefault(x => x.Name == f.Field1), obj2?.Fields.FirstOrDefault(x => x.Name == f.Field2),
                    f.OrdinalInResults1, f.OrdinalInResults2, f.IsKey)).ToList();
                var rows = table.Rows.Select(r => new Row(r.Type, r.Values.Select(CellText.Load).ToArray())).ToList();
                session.Add(new TableDifference(new TableMapping(obj1, obj2), new DifferencesSummary(table.Counts), new TableResults(fields, rows))
                {
                    SqlSynchronization = (SqlSynchronization)table.SqlSynchronization,
                });
            }
            return session;
        }

        private sealed record SavedSession(int MappingOptions, int ComparisonOptions, int SqlOptions, string ProductName, List<SavedTable> Tables);

        private sealed record SavedTable(string Obj1, string? Obj2, List<SavedField> Fields, List<SavedRow> Rows, Dictionary<Row.RowType, int> Counts, int SqlSynchronization);

        private sealed record SavedField(string? Field1, string? Field2, int OrdinalInResults1, int OrdinalInResults2, bool IsKey);

        private sealed record SavedRow(Row.RowType Type, List<string?> Values);
    }
}
