/*
 * Plain System.Text.Json with default options, unlike the camelCase artifact format; deserializing
 * the text null gives null.
 */
using System.Text.Json;
using ZalriLio.SQLDataCompare.Engine.Serializers.ComparisonSession;

namespace ZalriLio.Flyway.Comparison.SqlServer.Serialization;

internal sealed class SystemTextJsonSerializer : IJsonSerializer
{
    public string Serialize(object obj) => JsonSerializer.Serialize(obj);

    public T? Deserialize<T>(string json) =>
        JsonSerializer.Deserialize<T>(json);
}
