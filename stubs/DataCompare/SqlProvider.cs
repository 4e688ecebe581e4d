// Stand-in for the data engine's script provider: for the tables chosen for synchronisation, a
// script that makes one side's rows equal the other's, its messages and warnings, and the data
// file rewrites for a scripts-folder target.
using System.Text;
using ZalriLio.Shared.ComparisonInterfaces.Deployment;
using ZalriLio.SQLCompare.Engine;
using ZalriLio.SQLDataCompare.Engine.ResultsStore;

namespace ZalriLio.SQLDataCompare.Engine;

public sealed record DataFileAction(string FileName, string Content);

public sealed class SqlProvider(string isolationLevel)
{
    private readonly List<IDeploymentMessage> _messages = [];
    private readonly List<IDeploymentMessage> _warnings = [];

    public IReadOnlyCollection<IDeploymentMessage> Messages => _messages;

    public IReadOnlyCollection<IDeploymentMessage> Warnings => _warnings;

    /// <summary>
    /// One action per data file of the folder target, keyed by the table's name.
    /// </summary>
    public Dictionary<string, DataFileAction> Actions { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Forward makes the second side's rows equal the first's; otherwise the reverse.
    /// </summary>
    public IExecutionBlock GetMigrationSQL(IComparisonSession session, bool forward, IDatabase? folderTarget = null)
    {
        _messages.Clear();
        _warnings.Clear();
        Actions.Clear();
        var tables = session.TableDifferences.Where(t => t.SqlSynchronization != SqlSynchronization.None).ToList();
        if (tables.Count == 0)
        {
            return new ExecutionBlock("");
        }

        var disableForeignKeys = session.Options.SqlOptions.HasFlag(SqlOptions.DisableForeignKeys);
        var script = new StringBuilder()
            .AppendLine($"SET TRANSACTION ISOLATION LEVEL {isolationLevel}")
            .AppendLine("BEGIN TRANSACTION");
        foreach (var table in tables)
        {
            var name = ((forward ? table.TableMapping.Obj2 : table.TableMapping.Obj1) ?? table.TableMapping.Obj1).FullyQualifiedName;
            var (from, to) = forward ? (0, 1) : (1, 0);
            var fields = table.ResultsStore.Fields;
            if (!fields.Any(f => f.IsKey) || !(table.TableMapping.Obj2 ?? table.TableMapping.Obj1).PrimaryKey.Any())
            {
                _warnings.Add(new DeploymentMessage(WarningSeverity.Medium, "NoPrimaryKey", table.TableMapping.Obj1,
                    $"{name} has no primary key, so its rows are matched on all compared columns"));
            }
            if (disableForeignKeys)
            {
                script.AppendLine($"ALTER TABLE {name} NOCHECK CONSTRAINT ALL");
            }
            var rows = table.ResultsStore.Select(r => (r.Type, Values: (object?[])r.Values)).ToList();
            var (deleted, inserted) = forward ? (Row.RowType.Obj2Only, Row.RowType.Obj1Only) : (Row.RowType.Obj1Only, Row.RowType.Obj2Only);
            foreach (var row in rows.Where(r => r.Type == deleted))
            {
                script.AppendLine($"DELETE FROM {name} WHERE {KeyCondition(fields, row.Values, to)}");
            }
            foreach (var row in rows.Where(r => r.Type == Row.RowType.Different))
            {
                var changes = fields.Where(f => !f.IsKey && Column(f, to) != null).Select(f => $"[{Column(f, to)}] = {Literal(row.Values[Ordinal(f, from)])}");
                script.AppendLine($"UPDATE {name} SET {string.Join(", ", changes)} WHERE {KeyCondition(fields, row.Values, to)}");
            }
            var insertFields = fields.Where(f => Column(f, to) != null).ToList();
            foreach (var row in rows.Where(r => r.Type == inserted))
            {
                script.AppendLine($"INSERT INTO {name} ({string.Join(", ", insertFields.Select(f => $"[{Column(f, to)}]"))}) VALUES ({string.Join(", ", insertFields.Select(f => Literal(row.Values[Ordinal(f, from)])))})");
            }
            if (disableForeignKeys)
            {
                script.AppendLine($"ALTER TABLE {name} WITH CHECK CHECK CONSTRAINT ALL");
            }
            _messages.Add(new DeploymentMessage(WarningSeverity.Low, "DataChanges", table.TableMapping.Obj1,
                $"{name}: {rows.Count(r => r.Type == deleted)} rows deleted, {rows.Count(r => r.Type == Row.RowType.Different)} updated, {rows.Count(r => r.Type == inserted)} inserted"));

            if (folderTarget is Database { FolderPath: { } folder } database)
            {
                AddFolderAction(folder, database, table, rows, insertFields, from);
            }
        }
        return new ExecutionBlock(script.AppendLine("COMMIT TRANSACTION").AppendLine("GO").ToString());
    }

    /// <summary>
    /// Rewrites each data file of the folder target so that its INSERTs hold the chosen rows.
    /// </summary>
    public void Synchronize()
    {
        foreach (var action in Actions.Values)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(action.FileName)!);
            File.WriteAllText(action.FileName, action.Content);
        }
    }

    private void AddFolderAction(string folder, Database database, TableDifference table, List<(Row.RowType Type, object?[] Values)> rows, List<ResultsField> fields, int from)
    {
        var target = database.Tables.FirstOrDefault(t => t.FullyQualifiedName.Equals((table.TableMapping.Obj2 ?? table.TableMapping.Obj1).FullyQualifiedName, StringComparison.OrdinalIgnoreCase));
        var file = target?.DataFile ?? Path.Combine("Data", $"{table.TableMapping.Obj1.Owner}.{table.TableMapping.Obj1.Name}.sql");
        var content = new StringBuilder();
        if (target != null && string.Equals(target.File, file, StringComparison.OrdinalIgnoreCase))
        {
            content.AppendLine(target.Definition.Trim()).AppendLine("GO");
        }
        var name = (target ?? table.TableMapping.Obj1).FullyQualifiedName;
        var kept = rows.Where(r => r.Type != (from == 0 ? Row.RowType.Obj2Only : Row.RowType.Obj1Only)).ToList();
        if (kept.Count > 0)
        {
            content.AppendLine($"INSERT INTO {name} ({string.Join(", ", fields.Select(f => $"[{Column(f, 1 - from)}]"))}) VALUES")
                .AppendLine(string.Join("," + Environment.NewLine, kept.Select(r => $"({string.Join(", ", fields.Select(f => Literal(r.Values[Ordinal(f, from)])))})")))
                .AppendLine("GO");
        }
        Actions[name] = new DataFileAction(Path.Combine(folder, file), content.ToString());
    }

    private static string KeyCondition(IReadOnlyList<ResultsField> fields, object?[] values, int side) =>
        string.Join(" AND ", fields.Where(f => f.IsKey).Select(f => values[Ordinal(f, side)] == null
            ? $"[{Column(f, side)}] IS NULL"
            : $"[{Column(f, side)}] = {Literal(values[Ordinal(f, side)])}"));

    private static string? Column(ResultsField field, int side) => (side == 0 ? field.Field1 : field.Field2)?.Name;

    private static int Ordinal(ResultsField field, int side) => side == 0 ? field.OrdinalInResults1 : field.OrdinalInResults2;

    private static string Literal(object? value) => value switch
    {
        null or Missing => "NULL",
        string s => $"N'{s.Replace("'", "''")}'",
        _ => value.ToString()!,
    };
}
