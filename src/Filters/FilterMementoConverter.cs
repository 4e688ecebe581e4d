/*
 * Converts FilterMemento to and from JSON by dispatching on the concrete memento type. Reading
 * first peeks at the FilterType property through a copy of the reader, then deserializes the whole
 * object again as the matching subtype. Writing serializes the value as its runtime subtype, so
 * that subtype's own members are written.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalriLio.Flyway.Comparison.SqlServer.Filters;

internal sealed class FilterMementoConverter : JsonConverter<FilterMemento>
{
    public override FilterMemento? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Utf8JsonReader is a struct, so this copy can be advanced to read the tag while the
        // original stays at the object's start for the real deserialization.
        var tagReader = reader;
        var tag = JsonSerializer.Deserialize<FilterTypeTag>(ref tagReader, options);
        // The tag is null only when the JSON value itself is null; any tag value other than the
        // three listed raises the unrecognised error.
        return tag?.FilterType switch
        {
            FilterType.Compare => JsonSerializer.Deserialize<CompareFilter.Memento>(ref reader, options),
            FilterType.Empty => JsonSerializer.Deserialize<EmptyFilter.Memento>(ref reader, options),
            FilterType.Regex => JsonSerializer.Deserialize<RegexFilter.Memento>(ref reader, options),
            null => throw new JsonException("Filter type was undefined"),
            _ => throw new JsonException($"Filter type '{tag.FilterType}' was unrecognised"),
        };
    }

    public override void Write(Utf8JsonWriter writer, FilterMemento value, JsonSerializerOptions options)
    {
        // Each case passes the static subtype so the serializer writes that type's members, such
        // as EncodedFilter and the FilterType property Read looks for.
        switch (value)
        {
            case CompareFilter.Memento compareFilterMemento:
                JsonSerializer.Serialize(writer, compareFilterMemento, options);
                break;
            case EmptyFilter.Memento emptyFilterMemento:
                JsonSerializer.Serialize(writer, emptyFilterMemento, options);
                break;
            case RegexFilter.Memento regexFilterMemento:
                JsonSerializer.Serialize(writer, regexFilterMemento, options);
                break;
            default:
                throw new JsonException("Filter type was unrecognised");
        }
    }
    
    /// <summary>
    /// Holds only the FilterType property that Read needs in order to choose a subtype.
    /// </summary>
    private sealed record FilterTypeTag(FilterType FilterType);
}
