// Part of the schema engine stand-in: the differences between two models, one per object in
// either, matched by kind and name ignoring case and told apart by their definition text.
using System.Collections;
using System.Text.RegularExpressions;
using ZalriLio.Shared.ComparisonInterfaces;

namespace ZalriLio.SQLCompare.Engine;

public sealed class Difference : IDifference
{
    internal Difference(DatabaseObject? objectIn1, DatabaseObject? objectIn2, DifferenceType type)
    {
        ObjectIn1 = objectIn1;
        ObjectIn2 = objectIn2;
        Type = type;
    }

    public DatabaseObject? ObjectIn1 { get; }

    public DatabaseObject? ObjectIn2 { get; }

    public DifferenceType Type { get; }

    public ObjectType DatabaseObjectType => (ObjectIn1 ?? ObjectIn2)!.ObjectType;

    public bool Selected { get; set; }

    public bool SelectedImplicitly { get; set; }

    public override string ToString() => $"{Type} {DatabaseObjectType} {ObjectIn1 ?? ObjectIn2}";
}

public sealed class Differences : IEnumerable<Difference>
{
    private readonly List<Difference> _differences = [];
    private readonly Dictionary<DatabaseObject, IReadOnlyCollection<string>> _referencedNames = [];

    internal Differences(Database database1, Database database2, Options options)
    {
        Database1 = database1;
        Database2 = database2;
        Options = options;
        var unmatched = database2.Objects.ToList();
        foreach (var object1 in database1.Objects)
        {
            var object2 = unmatched.FirstOrDefault(o => SameObject(o, object1));
            unmatched.Remove(object2!);
            _differences.Add(new Difference(object1, object2, object2 == null ? DifferenceType.OnlyIn1
                : Normalize(object1.Definition) == Normalize(object2.Definition) ? DifferenceType.Identical
                : DifferenceType.Different));
        }
        _differences.AddRange(unmatched.Select(o => new Difference(null, o, DifferenceType.OnlyIn2)));
    }

    public Database Database1 { get; }

    public Database Database2 { get; }

    internal Options Options { get; }

    public IEnumerator<Difference> GetEnumerator() => _differences.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// The differences whose object in the given model the given object references.
    /// </summary>
    internal IEnumerable<Difference> DependenciesOf(DatabaseObject databaseObject, bool inDatabase1)
    {
        if (!_referencedNames.TryGetValue(databaseObject, out var names))
        {
            _referencedNames[databaseObject] = names = ScriptReader.ReferencedNames(databaseObject.Definition);
        }
        return _differences.Where(d => (inDatabase1 ? d.ObjectIn1 : d.ObjectIn2) is { } other && other != databaseObject &&
            (names.Contains(other.FullyQualifiedName) || (other is Schema && other.Name.Equals(databaseObject.Owner, StringComparison.OrdinalIgnoreCase))));
    }

    private static bool SameObject(DatabaseObject a, DatabaseObject b) =>
        a.ObjectType == b.ObjectType && a.FullyQualifiedName.Equals(b.FullyQualifiedName, StringComparison.OrdinalIgnoreCase);

    private string Normalize(string definition)
    {
        if (Options.IsOptionSet(nameof(Options.IgnoreWhiteSpace)))
        {
            definition = Regex.Replace(definition.Trim(), @"\s+", " ");
        }
        return Options.IsOptionSet(nameof(Options.CaseSensitiveObjectDefinition)) ? definition : definition.ToUpperInvariant();
    }
}
