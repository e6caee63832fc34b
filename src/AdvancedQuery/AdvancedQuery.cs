/*
 * Carries one rewrite rule: query-string parameter names plus an OData filter template.
 */
namespace Welsatix.StructuredContent.Visualizer.Components.AdvancedQuery
{
    public class AdvancedQuery
    {
        public string[] QueryStringParams { get; set; }

        public string ODataFilterQueryFormat { get; set; }
    }
}
