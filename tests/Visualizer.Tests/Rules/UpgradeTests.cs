/*
 * Runs the 02.05.00 upgrade of BusinessController against render rows stored directly in the
 * database. The test inserts 2100 list-page keys without a trailing dot, plus one detail key that
 * already has one. Afterwards it expects every key to end in exactly one dot, no rows to be lost,
 * and the last page to be readable through the cache service's own key.
 */
using Welsatix.StructuredContent.Visualizer.Components;
using Welsatix.StructuredContent.Visualizer.Components.Cache;
using Welsatix.StructuredContent.Visualizer.Components.Cache.Dto;
using Xunit;

namespace Visualizer.Tests.Rules
{
    /// <summary>Upgrade step 02.05.00: stored render keys of the old form get the dot that ends them, batch after batch.</summary>
    public class UpgradeTests
    {
        [Fact]
        public void EveryOldKeyGetsItsEndingDotOnce()
        {
            var moduleId = Site.AddModule(Site.AddTab(Site.Unique("Upgrade"))).ModuleID;
            // This count must match the 2100 of seq_1_to_2100 below, and the last page number is
            // read back at the end.
            const int rows = 2100;
            // seq_1_to_2100 is a MariaDB sequence table with one row per number. Row n therefore
            // gets the key ending "_1_List_n" and the Html "page n".
            Site.Sql("INSERT INTO StructuredContent_Visualizers_RenderResults (ModuleId, Version, CacheKey, RenderResult, Valid) " +
                     "SELECT @p0, 1, CONCAT('DNN_Visualizer_RenderResult_', @p0, '_1_List_', seq), CONCAT('{\"Html\":\"page ', seq, '\"}'), 1 " +
                     "FROM seq_1_to_2100", moduleId);
            // This key already ends in a dot, and the upgrade must not give it a second one.
            Site.Sql("INSERT INTO StructuredContent_Visualizers_RenderResults (ModuleId, Version, CacheKey, RenderResult, Valid) " +
                     "VALUES (@p0, 1, CONCAT('DNN_Visualizer_RenderResult_', @p0, '_1_Detail_new.'), '{\"Html\":\"new\"}', 1)", moduleId);

            // The returned message is expected to contain "Failed" if a step failed.
            var message = new BusinessController().UpgradeModule("02.05.00");

            Assert.DoesNotContain("Failed", message);
            // These checks expect no key left without its dot, none with two dots, and the row
            // count unchanged.
            Assert.Equal(0, Site.Sql("SELECT COUNT(*) FROM StructuredContent_Visualizers_RenderResults WHERE ModuleId = @p0 AND CacheKey NOT LIKE '%.'", moduleId));
            Assert.Equal(0, Site.Sql("SELECT COUNT(*) FROM StructuredContent_Visualizers_RenderResults WHERE ModuleId = @p0 AND CacheKey LIKE '%..'", moduleId));
            Assert.Equal(rows + 1, Site.Sql("SELECT COUNT(*) FROM StructuredContent_Visualizers_RenderResults WHERE ModuleId = @p0", moduleId));
            // Looking up page 2100 through CacheKey shows that the rewritten stored form matches
            // the key the cache service builds.
            var lastPage = RenderResultMemoryCacheService.Instance.GetRenderResult(new CacheKey(moduleId, 1) { Page = rows });
            Assert.Contains("page " + rows, lastPage.RenderResult);
            // Removes this module's 2101 rows so they don't stay in the shared table.
            Site.Sql("DELETE FROM StructuredContent_Visualizers_RenderResults WHERE ModuleId = @p0", moduleId);
        }
    }
}
