/*
 * Tests for the string keys under which the render cache stores a module's renders. Each test
 * makes a new module and writes renders through the memory cache service. It then reads them back
 * through the same service, through DataCache directly, or through the permanent (database)
 * service. The tests expect tag order to be ignored and keys that differ only by Type to stay
 * apart. They also expect clearing a key by prefix to leave longer keys that begin with it.
 */
using DotNetNuke.Common.Utilities;
using Welsatix.StructuredContent.Library.Components.VisualizerInstances.Dto;
using Welsatix.StructuredContent.Visualizer.Components.Cache;
using Welsatix.StructuredContent.Visualizer.Components.Cache.Dto;
using Welsatix.StructuredContent.Visualizer.Components.Entities;
using Xunit;

namespace Visualizer.Tests.Rules
{
    /// <summary>The keys under which the render cache (memory and database) keeps a module's renders.</summary>
    public class CacheKeyTests
    {
        /// <summary>
        /// Renders are written only through the memory service; the checks on
        /// RenderResultPermanentCacheService expect those writes to reach the database as well.
        /// </summary>
        private static readonly IRenderResultCacheService Cache = RenderResultMemoryCacheService.Instance;

        private static int NewModuleId() => Site.AddModule(Site.AddTab(Site.Unique("Keys"))).ModuleID;

        [Fact]
        public void SameTagsInAnotherOrderFindTheSameListRender()
        {
            var moduleId = NewModuleId();
            // Stored with tags "b","a" and looked up with "a","b", so the key must not depend on
            // tag order.
            Cache.SetRenderResult(new CacheKey(moduleId, 1) { Page = 2, Tags = new[] { "b", "a" } }, new RenderResult { Html = "tagged" });

            var lookup = new CacheKey(moduleId, 1) { Page = 2, Tags = new[] { "a", "b" } };
            // GetRenderResult returns metadata whose RenderResult is a JSON string, so it is
            // deserialized to read Html.
            Assert.Equal("tagged", Json.Deserialize<RenderResult>(Cache.GetRenderResult(lookup).RenderResult).Html);
            Assert.NotNull(RenderResultPermanentCacheService.Instance.GetRenderResult(lookup));
        }

        /// <summary>Storing a render clears its own key by prefix in memory: that must not drop page 10 with page 1, or slug "news-2" with "news".</summary>
        [Theory]
        [InlineData(1, null, null, 10, null, null)]
        [InlineData(1, null, "a", 1, null, "a,b")]
        [InlineData(1, "news", null, 1, "news-2", null)]
        public void StoringAKeyKeepsTheKeysItPrefixesInMemory(int page, string slug, string tags, int longerPage, string longerSlug, string longerTags)
        {
            var moduleId = NewModuleId();
            // The longer key is stored first, so the shorter key's prefix clearing has something
            // to remove. Rows: page "1" is a prefix of "10", tags "a" of "a,b", and slug "news" of
            // "news-2".
            var longer = new CacheKey(moduleId, 1) { Page = longerPage, Slug = longerSlug, Tags = longerTags?.Split(',') };
            Cache.SetRenderResult(longer, new RenderResult { Html = "longer" });

            Cache.SetRenderResult(new CacheKey(moduleId, 1) { Page = page, Slug = slug, Tags = tags?.Split(',') }, new RenderResult { Html = "shorter" });

            // The entry is read straight from DataCache under the generated key, so the test
            // checks the memory entry itself and not a fallback to the database.
            var entry = DataCache.GetCache(CacheKeyGenerator.Instance.GetKeyAsString(longer)) as RenderResultMetadata;
            Assert.NotNull(entry);
            Assert.Equal("longer", Json.Deserialize<RenderResult>(entry.RenderResult).Html);
        }

        [Fact]
        public void RelatedContentAndDetailOfOneSlugAreSeparateRenders()
        {
            var moduleId = NewModuleId();
            var detail = new CacheKey(moduleId, 1) { Slug = "getting-started" };
            // Same module, version and slug as the detail; only Type differs.
            var related = new CacheKey(moduleId, 1) { Slug = "getting-started", Type = VisualizerType.ContentReferenced };

            Cache.SetRenderResult(detail, new RenderResult { Html = "detail" });
            Cache.SetRenderResult(related, new RenderResult { Html = "related" });

            Assert.Equal("detail", Json.Deserialize<RenderResult>(Cache.GetRenderResult(detail).RenderResult).Html);
            Assert.Equal("related", Json.Deserialize<RenderResult>(Cache.GetRenderResult(related).RenderResult).Html);
            // The database copy of the detail must also not have been overwritten by the related
            // render.
            Assert.Equal("detail", Json.Deserialize<RenderResult>(RenderResultPermanentCacheService.Instance.GetRenderResult(detail).RenderResult).Html);
        }
    }
}
