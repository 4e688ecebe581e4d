// Stand-in for the schema engine's deployment work: the script for the selected differences in
// dependency order, its messages and warnings, and the file actions that bring a scripts folder
// in line.
using System.Collections;
using System.Text;
using ZalriLio.Shared.ComparisonInterfaces;
using ZalriLio.Shared.ComparisonInterfaces.Deployment;
using ZalriLio.SQLCompare.Engine.ReadFromFolder;
using ZalriLio.SQLCompare.Logging.Log;

namespace ZalriLio.SQLCompare.Engine
{
    public interface IExecutionBlock : IDisposable
    {
        Encoding Encoding { get; }

        Stream GetStream();
    }

    public sealed class ExecutionBlock(string script) : IExecutionBlock
    {
        public Encoding Encoding { get; } = new UTF8Encoding(false);

        public Stream GetStream() => new MemoryStream(Encoding.GetBytes(script));

        public override string ToString() => script;

        public void Dispose()
        {
        }
    }
}

namespace ZalriLio.SQLCompare.Engine.Deployment
{
    public interface IWork
    {
        IExecutionBlock ExecutionBlock { get; }

        IReadOnlyCollection<IDeploymentMessage> Messages { get; }

        IReadOnlyCollection<IDeploymentMessage> Warnings { get; }

        ScriptSynchronizationActions ScriptSynchronizationActions { get; }
    }

    public sealed class Work(string isolationLevel) : IWork
    {
        private Differences? _differences;
        private Options _options = Options.None;
        private ScriptDatabaseInformation? _information;
        private ScriptSynchronizationActions? _actions;
        private ExecutionBlock? _block;

        public void BuildFromDifferences(Differences differences, Options options, bool createInitialWorkResult, ScriptDatabaseInformation? scriptDatabaseInformation = null)
        {
            _differences = differences;
            _options = options;
            _information = scriptDatabaseInformation;
            _actions = null;
            _block = null;
        }

        /// <summary>
        /// With IncludeDependencies, marks every non-identical difference that a selected one
        /// depends on, transitively, as implicitly selected; the filter, when given, limits which.
        /// </summary>
        public void SetImplicitlySelectedDifferences(Predicate<Difference>? filter)
        {
            foreach (var difference in Differences)
            {
                difference.SelectedImplicitly = false;
            }
            if (!_options.IsOptionSet(nameof(Options.IncludeDependencies)))
            {
                return;
            }
            var pending = new Stack<Difference>(Differences.Where(d => d.Selected));
            while (pending.TryPop(out var difference))
            {
                if (difference.ObjectIn1 == null)
                {
                    continue;
                }
                foreach (var dependency in Differences.DependenciesOf(difference.ObjectIn1, inDatabase1: true).Where(d => d.Type != DifferenceType.Identical && !d.Selected && !d.SelectedImplicitly && (filter == null || filter(d))))
                {
                    dependency.SelectedImplicitly = true;
                    pending.Push(dependency);
                }
            }
        }

        /// <summary>
        /// Built once, like the folder actions, so its stream and its encoding come from one script.
        /// </summary>
        public IExecutionBlock ExecutionBlock => _block ??= new ExecutionBlock(BuildScript());

        public IReadOnlyCollection<IDeploymentMessage> Messages =>
            Drops.Select(d => (IDeploymentMessage)new DeploymentMessage(WarningSeverity.Medium, "Drop", d.ObjectIn2, $"{d.ObjectIn2!.FullyQualifiedName} will be dropped"))
                .Concat(_options.IsOptionSet(nameof(Options.NoTransactions)) && Chosen.Any()
                    ? [new DeploymentMessage(WarningSeverity.Medium, "NoTransactionsAndNoBackup", null, "The deployment does not run in a transaction and no backup is taken")]
                    : [])
                .ToArray();

        public IReadOnlyCollection<IDeploymentMessage> Warnings =>
            Creates.Where(d => d.Type == DifferenceType.Different && d.ObjectIn1 is Table)
                .Select(d => (IDeploymentMessage)new DeploymentMessage(WarningSeverity.High, "TableRebuild", d.ObjectIn1,
                    $"{d.ObjectIn1!.FullyQualifiedName} is dropped and re-created, so the data it holds is lost"))
                .ToArray();

        /// <summary>
        /// Built once, when first asked for after the selection is made, so that checking,
        /// executing and reporting them see the same actions.
        /// </summary>
        public ScriptSynchronizationActions ScriptSynchronizationActions =>
            _actions ??= _information == null ? new ScriptSynchronizationActions([]) : BuildFolderActions(_information);

        private Differences Differences => _differences ?? throw new InvalidOperationException("The work has not been built");

        private IEnumerable<Difference> Chosen => Differences.Where(d => (d.Selected || d.SelectedImplicitly) && d.Type != DifferenceType.Identical);

        /// <summary>
        /// Objects only in the second model, those that depend on others first.
        /// </summary>
        private IReadOnlyList<Difference> Drops =>
            DependencyOrder(Chosen.Where(d => d.Type == DifferenceType.OnlyIn2).ToList(), inDatabase1: false).Reverse().ToList();

        /// <summary>
        /// Objects to create or to drop and create, those that others depend on first.
        /// </summary>
        private IReadOnlyList<Difference> Creates =>
            DependencyOrder(Chosen.Where(d => d.Type is DifferenceType.OnlyIn1 or DifferenceType.Different).ToList(), inDatabase1: true);

        private IReadOnlyList<Difference> DependencyOrder(List<Difference> differences, bool inDatabase1)
        {
            var ordered = new List<Difference>();
            var visited = new HashSet<Difference>();
            void Visit(Difference difference)
            {
                if (!visited.Add(difference))
                {
                    return;
                }
                foreach (var dependency in Differences.DependenciesOf(inDatabase1 ? difference.ObjectIn1! : difference.ObjectIn2!, inDatabase1).Where(differences.Contains))
                {
                    Visit(dependency);
                }
                ordered.Add(difference);
            }
            differences.ForEach(Visit);
            return ordered;
        }

        private string BuildScript()
        {
            Logger.Log("Deployment", "Building the deployment script");
            var script = new StringBuilder();
            if (!_options.IsOptionSet(nameof(Options.DoNotOutputCommentHeader)))
            {
                script.AppendLine("-- Deployment script: makes the second model's objects match the first's")
                    .AppendLine($"-- {Chosen.Count()} selected objects").AppendLine();
            }
            var transaction = !_options.IsOptionSet(nameof(Options.NoTransactions));
            if (transaction)
            {
                script.AppendLine($"SET TRANSACTION ISOLATION LEVEL {isolationLevel}").AppendLine("GO")
                    .AppendLine("BEGIN TRANSACTION").AppendLine("GO");
            }
            foreach (var drop in Drops)
            {
                script.AppendLine(DropStatement(drop.ObjectIn2!)).AppendLine("GO");
            }
            foreach (var create in Creates)
            {
                if (create.Type == DifferenceType.Different)
                {
                    script.AppendLine(DropStatement(create.ObjectIn2!)).AppendLine("GO");
                }
                script.AppendLine(create.ObjectIn1!.Definition.Trim()).AppendLine("GO");
            }
            if (transaction)
            {
                script.AppendLine("COMMIT TRANSACTION").AppendLine("GO");
            }
            return script.ToString();
        }

        private static string DropStatement(DatabaseObject databaseObject) =>
            $"DROP {(databaseObject.ObjectType == ObjectType.Procedure ? "PROCEDURE" : databaseObject.ObjectType.ToString().ToUpperInvariant())} {databaseObject.FullyQualifiedName}";

        private ScriptSynchronizationActions BuildFolderActions(ScriptDatabaseInformation information)
        {
            var folder = Differences.Database2.FolderPath ?? throw new InvalidOperationException("The target is not a scripts folder");
            var actions = new List<ScriptSynchronizationAction>();
            foreach (var drop in Drops)
            {
                actions.Add(FileAction(folder, drop.ObjectIn2!, null));
            }
            foreach (var create in Creates)
            {
                actions.Add(create.ObjectIn2 == null
                    ? CreateAction(folder, create.ObjectIn1!)
                    : FileAction(folder, create.ObjectIn2, FileContent(create.ObjectIn1!)));
            }
            if (actions.Count > 0)
            {
                actions.Add(new ScriptSynchronizationAction(Path.Combine(folder, ScriptDatabaseInformation.FileName), information.ToJson(), null));
            }
            return new ScriptSynchronizationActions(actions);
        }

        private static ScriptSynchronizationAction CreateAction(string folder, DatabaseObject databaseObject)
        {
            var path = Path.Combine(folder, FolderFor(databaseObject.ObjectType),
                (databaseObject.Owner == null ? "" : databaseObject.Owner + ".") + databaseObject.Name + ".sql");
            return new ScriptSynchronizationAction(path, FileContent(databaseObject),
                File.Exists(path) ? $"Cannot create {path} for {databaseObject.FullyQualifiedName}: the file exists" : null);
        }

        private static string FileContent(DatabaseObject databaseObject) =>
            databaseObject.Definition.Trim() + Environment.NewLine + "GO" + Environment.NewLine;

        /// <summary>
        /// Overwrites (content given) or deletes (null) the file of an object of the second model.
        /// </summary>
        private ScriptSynchronizationAction FileAction(string folder, DatabaseObject databaseObject, string? content)
        {
            var path = Path.Combine(folder, databaseObject.File!);
            var sharing = Differences.Database2.Objects.Where(o => o != databaseObject && string.Equals(o.File, databaseObject.File, StringComparison.OrdinalIgnoreCase)).ToList();
            return new ScriptSynchronizationAction(path, content, sharing.Count == 0 ? null
                : $"Cannot change {path} for {databaseObject.FullyQualifiedName}: the file also holds {string.Join(", ", sharing)}");
        }

        private static string FolderFor(ObjectType objectType) => objectType switch
        {
            ObjectType.Table => "Tables",
            ObjectType.View => "Views",
            ObjectType.Procedure => "Stored Procedures",
            ObjectType.Function => "Functions",
            _ => "Schemas",
        };
    }

    /// <summary>
    /// Writes Content to FileName, or deletes the file when Content is null; Problem says why it
    /// must not run.
    /// </summary>
    public sealed record ScriptSynchronizationAction(string FileName, string? Content, string? Problem);

    public sealed class ScriptSynchronizationActions(IReadOnlyList<ScriptSynchronizationAction> actions) : IEnumerable<ScriptSynchronizationAction>
    {
        public void Check()
        {
            var problems = actions.Where(a => a.Problem != null).Select(a => new InvalidOperationException(a.Problem)).ToList();
            if (problems.Count > 0)
            {
                throw new AggregateException("The folder cannot be updated", problems);
            }
        }

        public void Execute()
        {
            Check();
            foreach (var action in actions)
            {
                Logger.Log("Deployment", $"{(action.Content == null ? "Deleting" : "Writing")} {action.FileName}");
                if (action.Content == null)
                {
                    File.Delete(action.FileName);
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(action.FileName)!);
                File.WriteAllText(action.FileName, action.Content);
            }
        }

        public IEnumerator<ScriptSynchronizationAction> GetEnumerator() => actions.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
