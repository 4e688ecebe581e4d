// Part of the schema engine stand-in: turns T-SQL scripts into model objects through the
// ScriptDom parser, and finds the objects that a definition references.
using Microsoft.SqlServer.TransactSql.ScriptDom;
using ZalriLio.SQLDataCompare.Engine.ResultsStore;

namespace ZalriLio.SQLCompare.Engine;

internal sealed class ScriptReader(List<DatabaseObject> objects)
{
    private readonly List<(TSqlStatement Statement, string Text, string? File)> _statements = [];

    public List<ParserMessage> Messages { get; } = [];

    public void Read(string script, string? file, FileInfo? fileInfo)
    {
        var fragment = new TSql160Parser(true).Parse(new StringReader(script), out var errors);
        if (errors.Count > 0)
        {
            var lines = script.Split('\n');
            Messages.AddRange(errors.Select(e => new ParserMessage(ParserMessageType.Error, e.Line,
                e.Line >= 1 && e.Line <= lines.Length ? lines[e.Line - 1].TrimEnd('\r') : "", fileInfo ?? new FileInfo(file ?? "script.sql"), e.Message)));
            return;
        }

        foreach (var statement in ((TSqlScript)fragment).Batches.SelectMany(b => b.Statements))
        {
            _statements.Add((statement, script.Substring(statement.StartOffset, statement.FragmentLength), file));
        }
    }

    /// <summary>
    /// Adds the objects of every script read, then what changes or fills them, whatever the order
    /// of the files.
    /// </summary>
    public void Complete()
    {
        foreach (var (statement, text, file) in _statements.OrderBy(s => s.Statement is AlterTableStatement or CreateIndexStatement or InsertStatement))
        {
            Add(statement, text, file);
        }
        _statements.Clear();
    }

    private void Add(TSqlStatement statement, string text, string? file)
    {
        switch (statement)
        {
            case CreateTableStatement table:
                objects.Add(new Table
                {
                    Name = table.SchemaObjectName.BaseIdentifier.Value, Owner = OwnerOf(table.SchemaObjectName), Definition = text, File = file,
                    IsMemoryOptimized = table.Options.OfType<MemoryOptimizedTableOption>().Any(o => o.OptionState == OptionState.On),
                    Fields = table.Definition.ColumnDefinitions.Select(c => new Field(c.ColumnIdentifier.Value)).ToList(),
                    PrimaryKey = table.Definition.ColumnDefinitions
                        .Where(c => c.Constraints.OfType<UniqueConstraintDefinition>().Any(u => u.IsPrimaryKey))
                        .Select(c => c.ColumnIdentifier.Value)
                        .Concat(table.Definition.TableConstraints.OfType<UniqueConstraintDefinition>().Where(u => u.IsPrimaryKey)
                            .SelectMany(u => u.Columns.Select(c => c.Column.MultiPartIdentifier.Identifiers.Last().Value)))
                        .ToList(),
                });
                break;
            case ViewStatementBody view:
                objects.Add(new View { Name = view.SchemaObjectName.BaseIdentifier.Value, Owner = OwnerOf(view.SchemaObjectName), Definition = text, File = file });
                break;
            case ProcedureStatementBody procedure:
                objects.Add(new StoredProcedure
                {
                    Name = procedure.ProcedureReference.Name.BaseIdentifier.Value, Owner = OwnerOf(procedure.ProcedureReference.Name), Definition = text, File = file,
                    NativelyCompiled = procedure.Options.Any(o => o.OptionKind == ProcedureOptionKind.NativeCompilation),
                });
                break;
            case FunctionStatementBody function:
                objects.Add(new Function
                {
                    Name = function.Name.BaseIdentifier.Value, Owner = OwnerOf(function.Name), Definition = text, File = file,
                    NativelyCompiled = function.Options.Any(o => o.OptionKind == FunctionOptionKind.NativeCompilation),
                });
                break;
            case CreateSchemaStatement schema:
                objects.Add(new Schema { Name = schema.Name.Value, Definition = text, File = file });
                break;
            case AlterTableStatement alter when Find(alter.SchemaObjectName) is { } table:
                table.Definition += Environment.NewLine + text;
                break;
            case CreateIndexStatement index when Find(index.OnName) is { } table:
                table.Definition += Environment.NewLine + text;
                break;
            case InsertStatement { InsertSpecification: { Target: NamedTableReference target, InsertSource: ValuesInsertSource values } insert }
                when Find(target.SchemaObject) is { } table:
                AddRows(table, insert.Columns.Select(c => c.MultiPartIdentifier.Identifiers.Last().Value).ToList(), values, file);
                break;
        }
    }

    private static void AddRows(Table table, List<string> columns, ValuesInsertSource values, string? file)
    {
        var ordinals = (columns.Count > 0 ? columns : table.Fields.Select(f => f.Name).ToList())
            .Select(c => table.Fields.FindIndex(f => f.Name.Equals(c, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        foreach (var rowValue in values.RowValues)
        {
            var row = new object?[table.Fields.Count];
            for (var i = 0; i < ordinals.Count && i < rowValue.ColumnValues.Count; i++)
            {
                if (ordinals[i] >= 0)
                {
                    row[ordinals[i]] = ValueOf(rowValue.ColumnValues[i]);
                }
            }
            table.Rows.Add(row);
        }
        table.DataFile ??= file;
    }

    private static object? ValueOf(ScalarExpression expression) => expression switch
    {
        NullLiteral => null,
        StringLiteral s => s.Value,
        BinaryLiteral b => new Blob(Convert.FromHexString(b.Value[2..])),
        _ => new SqlText(string.Concat(expression.ScriptTokenStream
            .Skip(expression.FirstTokenIndex)
            .Take(expression.LastTokenIndex - expression.FirstTokenIndex + 1)
            .Select(t => t.Text))),
    };

    private Table? Find(SchemaObjectName name) =>
        objects.OfType<Table>().FirstOrDefault(t =>
            t.Name.Equals(name.BaseIdentifier.Value, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(t.Owner, OwnerOf(name), StringComparison.OrdinalIgnoreCase));

    private static string OwnerOf(SchemaObjectName name) => name.SchemaIdentifier?.Value ?? "dbo";

    /// <summary>
    /// The [owner].[name] of every object that the definition names, dbo when it names no schema.
    /// </summary>
    public static IReadOnlyCollection<string> ReferencedNames(string definition)
    {
        var fragment = new TSql160Parser(true).Parse(new StringReader(definition), out _);
        var visitor = new NameVisitor();
        fragment?.Accept(visitor);
        return visitor.Names;
    }

    private sealed class NameVisitor : TSqlFragmentVisitor
    {
        public HashSet<string> Names { get; } = new(StringComparer.OrdinalIgnoreCase);

        public override void Visit(SchemaObjectName node)
        {
            if (node.BaseIdentifier != null)
            {
                Names.Add($"[{OwnerOf(node)}].[{node.BaseIdentifier.Value}]");
            }
        }
    }
}
