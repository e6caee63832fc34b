/*
 * Tests for AdvancedQueryManager. Each test creates a new tab and module, stores a JSON array of
 * templates in the module setting, and asks for the OData filter for a parsed query string. The
 * tests expect the first template whose parameters all have non-empty values to give the filter,
 * with apostrophes doubled. They expect a template without parameters to always apply, and expect
 * null when nothing matches or the setting is not valid JSON.
 */
using System.Web;
using DotNetNuke.Entities.Modules;
using Welsatix.StructuredContent.Visualizer.Components.AdvancedQuery;
using Xunit;

namespace Visualizer.Tests.Rules
{
    /// <summary>The OData filter a list page builds from the query string and the module setting Visualizer_AdvancedFilter_Rewrite.</summary>
    public class AdvancedQueryTests
    {
        /// <summary>
        /// Order matters here. The empty-format category template comes before the non-empty one,
        /// and the "Editor's Picks" row expects the later template's filter, so an empty format
        /// must be passed over.
        /// </summary>
        private const string Templates = @"[
            { ""QueryStringParams"": [""category"", ""author""], ""ODataFilterQueryFormat"": ""Category eq '[category]' and Author eq '[author]'"" },
            { ""QueryStringParams"": [""category""], ""ODataFilterQueryFormat"": """" },
            { ""QueryStringParams"": [""category""], ""ODataFilterQueryFormat"": ""Category eq '[category]'"" },
            { ""QueryStringParams"": [""author""], ""ODataFilterQueryFormat"": ""Author eq '[author]'"" }
        ]";

        private static ModuleInfo ModuleWithSetting(string value)
        {
            // Each test gets its own tab and module, so one test's setting cannot affect another's
            // filter.
            var module = Site.AddModule(Site.AddTab(Site.Unique("Filter")));
            ModuleController.Instance.UpdateModuleSetting(module.ModuleID, "Visualizer_AdvancedFilter_Rewrite", value);
            return module;
        }

        [Theory]
        [InlineData("category=News&author=Ann", "Category eq 'News' and Author eq 'Ann'")]
        [InlineData("category=Editor's Picks&author=", "Category eq 'Editor''s Picks'")]
        [InlineData("author=O'Neil&page=2", "Author eq 'O''Neil'")]
        [InlineData("page=2", null)]
        public void TheFirstTemplateWithAllItsValuesGivesTheFilter(string query, string expected)
        {
            // Rows: "author=" is empty, so the two-value template is skipped and the category
            // template gives "Editor''s Picks". O'Neil has no category, so the author template
            // applies and page is ignored. "page=2" matches nothing and gives null.
            var module = ModuleWithSetting(Templates);

            var filter = AdvancedQueryManager.Instance.GetODataFilterQuery(module.ModuleID, module.TabID, HttpUtility.ParseQueryString(query));

            Assert.Equal(expected, filter);
        }

        [Fact]
        public void ATemplateWithoutParametersGivesItsFixedFilter()
        {
            // No QueryStringParams at all, so even the unrelated "page=2" gets the fixed filter.
            var module = ModuleWithSetting(@"[{ ""ODataFilterQueryFormat"": ""Featured eq true"" }]");

            Assert.Equal("Featured eq true", AdvancedQueryManager.Instance.GetODataFilterQuery(module.ModuleID, module.TabID, HttpUtility.ParseQueryString("page=2")));
        }

        [Fact]
        public void ASettingThatIsNotJsonGivesNoFilter()
        {
            // The JSON is cut off. Both the set-check and the filter must treat it as absent
            // rather than throw.
            var module = ModuleWithSetting("[{ \"QueryStringParams\": [\"category\"");

            Assert.False(AdvancedQueryManager.Instance.IsAdvancedQuerySet(module.ModuleID, module.TabID));
            Assert.Null(AdvancedQueryManager.Instance.GetODataFilterQuery(module.ModuleID, module.TabID, HttpUtility.ParseQueryString("category=News")));
        }
    }
}
