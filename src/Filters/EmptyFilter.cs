/*
 * Supplies a filter that passes differences through unchanged, along with a memento that carries
 * only its Empty type tag and builds a new EmptyFilter on request.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Serialization;
using ZalriLio.SQLCompare.Engine;

namespace ZalriLio.Flyway.Comparison.SqlServer.Filters;

internal sealed record EmptyFilter : IFilter
{
    /// <summary>
    /// Returns the very sequence it was given, without enumerating it.
    /// </summary>
    public IEnumerable<Difference> FilterDifferences(IEnumerable<Difference> differences) => differences;

    public FilterMemento CreateMemento() => new Memento();
    
    public sealed record Memento : FilterMemento
    {
        public override FilterType FilterType => FilterType.Empty;

        internal override IFilter CreateFilter() => new EmptyFilter();

        /// <summary>
        /// With no members of its own, this prints as Memento { FilterType = Empty }.
        /// </summary>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("Memento");
            builder.Append(" { ");
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }
            builder.Append('}');
    
            return builder.ToString();
        }
    }
}
