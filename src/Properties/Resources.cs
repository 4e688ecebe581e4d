using System;
using System.IO;

namespace ZalriLio.Flyway.Comparison.SqlServer.Properties;

/// <summary>
///   A strongly-typed resource class, for looking up localized strings, etc.
/// </summary>
internal sealed class Resources
{
    public Resources()
    {
    }
    /// <summary>
    /// Returns null when no resource carries the full name, so callers must handle a missing
    /// default filter.
    /// </summary>
    public static Stream SqlServerDefaultFilter
    {
        get
        {
            return GetResourceStream("Resources.Filter.scpf");
        }
    }

    /// <summary>
    /// 	Returns the embedded binary resource with the specified name.
    /// </summary>
    private static Stream GetResourceStream(string name)
    {
        // Manifest names are the assembly's root namespace plus the file name, so
        // "Resources.Filter.scpf" becomes
        // "ZalriLio.Flyway.Comparison.SqlServer.Resources.Filter.scpf".
        return typeof(Resources).Assembly.GetManifestResourceStream("ZalriLio.Flyway.Comparison.SqlServer." + name);
    }
}
