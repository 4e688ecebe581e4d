// Stand-in for the schema engine's model: tables, views, procedures, functions and schemas, each
// with its definition text, the file it came from and, for tables, its columns and rows.
using ZalriLio.Shared.ComparisonInterfaces.Deployment;
using ZalriLio.Shared.ComparisonInterfaces.TSql;
using ZalriLio.SQLCompare.Engine.DatabaseCollaborators;

namespace ZalriLio.SQLCompare.Engine
{
    public enum ObjectType { Table, View, Procedure, Function, Schema, Database, Server }

    public abstract class DatabaseObject : ITSqlObject, IDeploymentObject
    {
        public required string Name { get; init; }

        public string? Owner { get; init; }

        public required string Definition { get; set; }

        /// <summary>
        /// The file below the scripts folder that holds the object, relative to the folder.
        /// </summary>
        public string? File { get; set; }

        public abstract ObjectType ObjectType { get; }

        public string FullyQualifiedName => Owner == null ? $"[{Name}]" : $"[{Owner}].[{Name}]";

        public string QualifiedName => FullyQualifiedName;

        public object ScriptObject(Options options) => Definition;

        public override string ToString() => FullyQualifiedName;
    }

    public sealed class Table : DatabaseObject
    {
        public override ObjectType ObjectType => ObjectType.Table;

        public bool IsMemoryOptimized { get; set; }

        public List<Field> Fields { get; init; } = [];

        public List<string> PrimaryKey { get; init; } = [];

        /// <summary>
        /// Rows in the order of Fields: null, a string, a Blob or a SqlText.
        /// </summary>
        public List<object?[]> Rows { get; init; } = [];

        public string? DataFile { get; set; }
    }

    public sealed class View : DatabaseObject
    {
        public override ObjectType ObjectType => ObjectType.View;
    }

    public sealed class StoredProcedure : DatabaseObject
    {
        public override ObjectType ObjectType => ObjectType.Procedure;

        public bool NativelyCompiled { get; set; }
    }

    public sealed class Function : DatabaseObject
    {
        public override ObjectType ObjectType => ObjectType.Function;

        public bool NativelyCompiled { get; set; }
    }

    public sealed class Schema : DatabaseObject
    {
        public override ObjectType ObjectType => ObjectType.Schema;
    }

    public sealed record Field(string Name);

    /// <summary>
    /// A value kept as its SQL text: a number or any other expression.
    /// </summary>
    public sealed record SqlText(string Text)
    {
        public override string ToString() => Text;
    }
}

namespace ZalriLio.SQLCompare.Engine.Model
{
    public static class ObjectTypeHelper
    {
        public static bool IsSchemaObject(ObjectType objectType) =>
            objectType is ObjectType.Table or ObjectType.View or ObjectType.Procedure or ObjectType.Function;
    }
}

namespace ZalriLio.SQLCompare.Engine.Model.DatabaseObjects
{
    public static class DatabaseDefaults
    {
        /// <summary>
        /// Adds schema dbo when the model has none.
        /// </summary>
        public static void CreateDefaultObjects(IDatabase database)
        {
            var objects = ((Database)database).Objects;
            if (!objects.Any(o => o is Schema && o.Name.Equals("dbo", StringComparison.OrdinalIgnoreCase)))
            {
                objects.Add(new Schema { Name = "dbo", Definition = "CREATE SCHEMA [dbo]" });
            }
        }
    }
}

namespace ZalriLio.SQLCompare.Engine.DatabaseCollaborators
{
    public interface IDatabaseObjects
    {
        IReadOnlyCollection<Table> Tables { get; }
    }
}
