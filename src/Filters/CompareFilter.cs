/*
 * Wraps an engine DifferenceFilter as an IFilter and can turn it into a memento that holds the
 * filter's saved stream as Base64 text, so the filter can be stored and rebuilt later. Filtering
 * is handed straight to the wrapped filter. CreateMemento saves the filter to a stream and encodes
 * it, and Memento.CreateFilter decodes that text and loads a new filter from it.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Serialization;
using ZalriLio.SQLCompare.Engine;
using ZalriLio.SQLCompare.Engine.Filter;

namespace ZalriLio.Flyway.Comparison.SqlServer.Filters;

internal sealed class CompareFilter(DifferenceFilter differenceFilter) : IFilter
{
    public IEnumerable<Difference> FilterDifferences(IEnumerable<Difference> differences) => differenceFilter.FilterDifferences(differences);

    public FilterMemento CreateMemento()
    {
        using var stream = new MemoryStream();
        differenceFilter.SaveToStream(stream);
        
        // GetBuffer returns the whole underlying array, which can be longer than what was written,
        // so only the first Length bytes are encoded.
        return new Memento(Convert.ToBase64String(stream.GetBuffer(), 0, (int)stream.Length));
    }

    internal sealed record Memento(string EncodedFilter) : FilterMemento
    {
        public override FilterType FilterType => FilterType.Compare;
        internal override IFilter CreateFilter()
        {
            using var stream = new MemoryStream(Convert.FromBase64String(EncodedFilter));
            
            // Each call builds a new filter from the stored text rather than returning the
            // instance that produced the memento.
            return new CompareFilter(DifferenceFilter.LoadFromStream(stream));
        }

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

        protected override bool PrintMembers(StringBuilder builder)
        {
            // The base writes FilterType and returns true, so the output reads like Memento {
            // FilterType = Compare, EncodedFilter = ... }.
            if (base.PrintMembers(builder))
            {
                builder.Append(", ");
            }
            builder.Append("EncodedFilter = ");
            builder.Append(EncodedFilter);
            
            return true;
        }
    }
}
