/*
 * Writes an IDatabase to a stream; reading it back takes a MemoryStream and ComparisonSettings.
 */
using ZalriLio.SQLCompare.Engine;

namespace ZalriLio.Flyway.Comparison.SqlServer.Serialization;

internal interface IDatabaseSerializer
{
    void Serialize(IDatabase database, Stream stream);

    IDatabase Deserialize(MemoryStream stream, ComparisonSettings details);
}
