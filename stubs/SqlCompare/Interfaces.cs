// Stand-in for the shared comparison interfaces of the schema and data engines: difference kinds,
// the T-SQL object view, deployment messages and the live connection instructions.
using System.Data.Common;
using ZalriLio.SQLCompare.Engine;

namespace ZalriLio.Shared.ComparisonInterfaces
{
    public enum DifferenceType
    {
        Identical,
        Different,
        OnlyIn1,
        OnlyIn2,
        OptionsChanged,
        NotEqual = Different,
        NotInTwo = OnlyIn1,
        In1Only = OnlyIn1,
        NotInOne = OnlyIn2,
        In2Only = OnlyIn2,
    }

    public interface IDifference
    {
        DifferenceType Type { get; }

        ObjectType DatabaseObjectType { get; }
    }
}

namespace ZalriLio.Shared.ComparisonInterfaces.TSql
{
    public interface ITSqlObject
    {
        string Name { get; }

        /// <summary>
        /// The schema; null for a schema itself.
        /// </summary>
        string? Owner { get; }

        string FullyQualifiedName { get; }

        ObjectType ObjectType { get; }

        object ScriptObject(Options options);
    }
}

namespace ZalriLio.Shared.ComparisonInterfaces.Deployment
{
    public enum WarningSeverity { Low, Medium, High }

    public interface IDeploymentMessage
    {
        WarningSeverity WarningSeverity { get; }

        string MessageTypeID { get; }

        IDeploymentObject? DatabaseObject { get; }

        string Text { get; }
    }

    public interface IDeploymentObject
    {
        string QualifiedName { get; }
    }

    public sealed record DeploymentMessage(WarningSeverity WarningSeverity, string MessageTypeID, IDeploymentObject? DatabaseObject, string Text) : IDeploymentMessage;
}

namespace ZalriLio.Shared.ComparisonInterfaces.SqlServer
{
    public interface ISqlServerLogRecorderSession
    {
        IReadOnlyCollection<string> StopRecording();
    }

    public interface ISqlServerLogRecorder
    {
        ISqlServerLogRecorderSession StartSession(System.Data.IDbConnection connection, Action<string> onError);
    }

    /// <summary>
    /// How the engine reaches a live database: its name, a connection to a named database on the
    /// same server, the recorder for the server's messages, and the server's name.
    /// </summary>
    public sealed record DbConnectionInstructions(
        string Database,
        Func<string, DbConnection> Connect,
        ISqlServerLogRecorder LogRecorder,
        string DataSource);
}
