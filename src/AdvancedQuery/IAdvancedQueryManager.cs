/*
 * Contract for checking a module's advanced query rules and building an OData filter from
 * query-string values.
 */
using System.Collections.Specialized;

namespace Welsatix.StructuredContent.Visualizer.Components.AdvancedQuery
{
    public interface IAdvancedQueryManager
    {
        bool IsAdvancedQuerySet(int moduleId, int tabId);
        string GetODataFilterQuery(int moduleId, int tabId, NameValueCollection queryStringParams);
    }
}
