/*
 * Adds exclusion rules for a list of database objects to an XML filter file and reports the
 * objects it could not exclude. HandleRequest gets the filter file path from the filter file
 * factory and loads that file into an XmlDocument. It passes each object through
 * UpdateXmlDocumentInMemory, which either changes the existing element for the object's type under
 * /NamedFilter/Filter/Filters or creates a new one. The file is then overwritten with the changed
 * document. Objects whose type element already holds another include filter, or an unexpected
 * Include value, are left out and listed in the returned summary.
 */
using ZalriLio.Flyway.Comparison.SqlServer.Filters;

using System;
using System.Collections.Generic;
using System.IO.Abstractions;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

using ZalriLio.Flyway.ComparisonCommandLine;
using ZalriLio.Flyway.ComparisonCommandLine.Api;

namespace ZalriLio.Flyway.Comparison.SqlServer.InvalidObjects;

internal sealed class FilterObjectsRequestHandler : IRequestHandler<ComparisonRequest<FilterObjectsRequest>, FilterObjectsSummary>
{
    private readonly IFilterFileFactory _filterFileFactory;
    private readonly IFileSystem _fileSystem;
    private readonly ILogger _logger;

    public FilterObjectsRequestHandler(
        IFilterFileFactory filterFileFactory,
        IFileSystem fileSystem,
        ILogger logger)
    {
        _filterFileFactory = filterFileFactory;
        _fileSystem = fileSystem;
        _logger = logger;
    }

    public Task<FilterObjectsSummary> HandleRequest(ComparisonRequest<FilterObjectsRequest> request, CancellationToken cancellationToken)
    {
        try
        {
            var (filterObjectsRequest, workingDirectory) = request;
            var (objectsToFilter, comparisonSettings) = filterObjectsRequest;

            // Resolves the path that is read and later overwritten; when the Sqlserver settings
            // section is absent, null is passed as the configured filter file.
            var filterFileAbsolutePath = _filterFileFactory.CreateFilterFileIfNecessary(
                comparisonSettings.Sqlserver?.FilterFile,
                workingDirectory);

            var xmlDocument = new XmlDocument();

            // ToList runs the lazy iterator to the end here, so every edit is made and the read
            // stream opened inside it is disposed before WriteUpdatedDocumentToDisk creates the
            // same file for writing.
            var unfilteredObjects = UpdateXmlDocumentInMemory(xmlDocument, filterFileAbsolutePath, objectsToFilter).ToList();

            WriteUpdatedDocumentToDisk(xmlDocument, filterFileAbsolutePath);

            // An empty message array means every object was filtered. Otherwise a single string is
            // returned: a header line, then one "[schema].[name] - reason" entry per failure, with
            // entries after the first separated by a newline and a tab.
            return Task.FromResult(new FilterObjectsSummary(
                unfilteredObjects.Count == 0
                    ? Array.Empty<string>()
                    : new[]
                    {
                        $"The following invalid objects could not be filtered:{Environment.NewLine}" +
                        $"{string.Join(Environment.NewLine + '\t', unfilteredObjects.Select(x => $"[{x.ObjectToFilter.SchemaName}].[{x.ObjectToFilter.ObjectName}] - {x.Reason}"))}",
                    }));
        }
        catch (Exception exception)
        {
            // Any failure, whether from file access, XML parsing or the factory, is logged in full
            // at verbose level and rethrown wrapped in a ComparisonException carrying the
            // filtering error code.
            _logger.LogVerbose($"{exception.Message}{Environment.NewLine}{exception.StackTrace}");
            throw new ComparisonException(
                ComparisonError.Codes.ErrorFilteringInvalidObjects,
                "An error occurred while filtering objects",
                exception);
        }
    }

    /// <summary>
    /// Iterator method: nothing is read or changed until the caller enumerates it, and it yields
    /// only the objects that could not be excluded. The object type goes straight into the XPath
    /// and into CreateElement, so it has to be a valid XML element name.
    /// </summary>
    private IEnumerable<UnfilteredObject> UpdateXmlDocumentInMemory(
        XmlDocument xmlDocument,
        string filterFileAbsolutePath,
        IEnumerable<ObjectToFilter> objectsToFilter)
    {
        using var stream = _fileSystem.File.OpenRead(filterFileAbsolutePath);
        xmlDocument.Load(stream);

        foreach (var objectToFilter in objectsToFilter)
        {
            var existingObjectTypeNode = xmlDocument.SelectSingleNode($"/NamedFilter/Filter/Filters/{objectToFilter.ObjectType}");
            if (existingObjectTypeNode != null)
            {
                var (success, failureMessage) = UpdateExistingObjectTypeNode(xmlDocument, existingObjectTypeNode, objectToFilter);
                if (!success)
                {
                    // failureMessage is non-null here because every false return in
                    // UpdateExistingObjectTypeNode carries a message.
                    yield return new UnfilteredObject(objectToFilter, failureMessage!);
                }
            }
            else
            {
                GenerateNewObjectTypeNode(xmlDocument, objectToFilter);
            }
        }
    }

    private void WriteUpdatedDocumentToDisk(XmlDocument xmlDocument, string filterFileAbsolutePath)
    {
        // File.Create truncates an existing file, so the whole document, including the parts left
        // untouched, is written back.
        using var fileStream = _fileSystem.File.Create(filterFileAbsolutePath);
        xmlDocument.Save(fileStream);
    }

    /// <summary>
    /// Returns (true, null) when the object's exclusion was added or was already present. Returns
    /// (false, message) when the existing filter for the type cannot take an exclusion.
    /// </summary>
    private (bool Success, string? FailureMessage) UpdateExistingObjectTypeNode(XmlDocument xmlDocument, XmlNode objectTypeNode, ObjectToFilter objectToFilter)
    {
        var includeNode = objectTypeNode.SelectSingleNode("Include");
        var expressionNode = objectTypeNode.SelectSingleNode("Expression");

        // A type element missing either child is treated as malformed: it is dropped and rebuilt
        // from scratch, holding only this object's exclusion.
        if (includeNode == null || expressionNode == null)
        {
            //Don't let null parents throw an exception, it's unnecessary to catch here and will be thrown later anyway
            objectTypeNode.ParentNode?.RemoveChild(objectTypeNode);
            GenerateNewObjectTypeNode(xmlDocument, objectToFilter);
        }
        else
        {
            // Include True with Expression TRUE matches every object of the type, so it can become
            // an exclude filter for this object alone. Any other include expression would need
            // rewriting, so it is reported instead.
            if (string.Equals(includeNode.InnerText, "True", StringComparison.OrdinalIgnoreCase))
            {
                if (string.Equals(expressionNode.InnerText, "TRUE", StringComparison.OrdinalIgnoreCase))
                {
                    SetObjectTypeNodeValues(includeNode, expressionNode, objectToFilter);
                }
                else
                {
                    _logger.LogImportantInfo($"Cannot exclude invalid object [{objectToFilter.SchemaName}].[{objectToFilter.ObjectName}] because there is already an include filter {expressionNode.InnerText} on object type {objectToFilter.ObjectType}");
                    return (false, $"There is already an include filter {expressionNode.InnerText} on object type {objectToFilter.ObjectType}");
                }
            }
            else if (string.Equals(includeNode.InnerText, "False", StringComparison.OrdinalIgnoreCase))
            {
                // An exclude filter with an empty expression excludes nothing, so its expression
                // is replaced. A non-empty one gets this object ORed onto it.
                if (string.IsNullOrWhiteSpace(expressionNode.InnerText))
                {
                    UpdateExcludeExpression(expressionNode, objectToFilter);
                }
                else
                {
                    AppendExcludeExpression(expressionNode, objectToFilter);
                }
            }
            else
            {
                _logger.LogImportantInfo($"Cannot exclude invalid object [{objectToFilter.SchemaName}].[{objectToFilter.ObjectName}] because the filter file contained unexpected value {includeNode.InnerText} for the \"Include\" node on object type {objectToFilter.ObjectType}");
                return (false, $"The filter file contained unexpected value {includeNode.InnerText} for the \"Include\" node on object type {objectToFilter.ObjectType}");
            }
        }

        return (true, null);
    }

    /// <summary>
    /// The new type element gets a version attribute of 1 and Include/Expression children set to
    /// exclude this object. If the document has no /NamedFilter/Filter/Filters element, the node is
    /// not attached and the object does not reach the file.
    /// </summary>
    private static void GenerateNewObjectTypeNode(XmlDocument xmlDocument, ObjectToFilter objectToFilter)
    {
        var objectTypeNode = xmlDocument.CreateElement(objectToFilter.ObjectType);
        objectTypeNode.SetAttribute("version", "1");
        var includeNode = xmlDocument.CreateElement("Include");
        objectTypeNode.AppendChild(includeNode);
        var expressionNode = xmlDocument.CreateElement("Expression");
        objectTypeNode.AppendChild(expressionNode);

        SetObjectTypeNodeValues(includeNode, expressionNode, objectToFilter);

        xmlDocument.SelectSingleNode("/NamedFilter/Filter/Filters")?.AppendChild(objectTypeNode);
    }

    private static void SetObjectTypeNodeValues(XmlNode includeNode, XmlNode expressionNode, ObjectToFilter objectToFilter)
    {
        includeNode.InnerText = "False";
        UpdateExcludeExpression(expressionNode, objectToFilter);
    }

    private static void UpdateExcludeExpression(XmlNode expressionNode, ObjectToFilter objectToFilter)
    {
        expressionNode.InnerText = GenerateExcludeExpression(objectToFilter);
    }

    private static void AppendExcludeExpression(XmlNode expressionNode, ObjectToFilter objectToFilter)
    {
        var newExcludeExpression = GenerateExcludeExpression(objectToFilter);
        // The duplicate test is a case-insensitive substring match on the whole generated clause.
        if (expressionNode.InnerText.Contains(newExcludeExpression, StringComparison.OrdinalIgnoreCase))
        {
            //Duplicates not needed
            return;
        }

        // Example: an existing ((@SCHEMA = 'dbo') AND (@NAME = 'v1')) plus object dbo.v2 becomes
        // ((@SCHEMA = 'dbo') AND (@NAME = 'v1')) OR ((@SCHEMA = 'dbo') AND (@NAME = 'v2')).
        expressionNode.InnerText = expressionNode.InnerText + " OR " + newExcludeExpression;
    }

    private static string GenerateExcludeExpression(ObjectToFilter objectToFilter)
    {
        // Quotes in names are doubled inside the quoted strings. For example schema dbo and name v1
        // give ((@SCHEMA = 'dbo') AND (@NAME = 'v1')).
        return $"((@SCHEMA = '{objectToFilter.SchemaName.Replace("'", "''")}') AND (@NAME = '{objectToFilter.ObjectName.Replace("'", "''")}'))";
    }
}
