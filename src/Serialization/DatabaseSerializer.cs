/*
 * Writes a database by letting it save itself to the stream, and loads one into a new Database
 * using the options from the comparison settings.
 */
using ZalriLio.SQLCompare.Engine;

namespace ZalriLio.Flyway.Comparison.SqlServer.Serialization;

internal sealed class DatabaseSerializer : IDatabaseSerializer
{
    public void Serialize(IDatabase database, Stream stream) => database.SaveToStream(stream);

    public IDatabase Deserialize(MemoryStream stream, ComparisonSettings details)
    {
        var database = new Database();
        database.LoadFromStream(stream, details.Options);
        return database;
    }
}
