/*
 * Base record for serializable snapshots that can rebuild a filter. Each subtype reports a
 * FilterType tag, which FilterMementoConverter uses to choose the concrete type when reading JSON,
 * and creates its filter through CreateFilter.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Serialization;

namespace ZalriLio.Flyway.Comparison.SqlServer.Filters;

[JsonConverter(typeof(FilterMementoConverter))]
public abstract record FilterMemento
{
    public abstract FilterType FilterType { get; }
    internal abstract IFilter CreateFilter();

    public override string ToString()
    {
        StringBuilder builder = new StringBuilder();
        builder.Append("FilterMemento");
        builder.Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }
        builder.Append('}');
    
        return builder.ToString();
    }

    /// <summary>
    /// Returning true makes ToString add a space before the closing brace and tells derived
    /// overrides to append a comma before their own members.
    /// </summary>
    protected virtual bool PrintMembers(StringBuilder builder)
    {
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("FilterType = ");
        builder.Append(this.FilterType.ToString());
        return true;
    }
}
