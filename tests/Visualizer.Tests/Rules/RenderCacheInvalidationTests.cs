using System;
using Welsatix.StructuredContent.Library.Components.VisualizerInstances.Dto;
using Welsatix.StructuredContent.Visualizer.Components.Cache;
using Welsatix.StructuredContent.Visualizer.Components.Cache.Dto;
using Welsatix.StructuredContent.Visualizer.Components.Entities;
using Xunit;

namespace Visualizer.Tests.Rules
{
    /// <summary>
    /// A changed item marks stale, in memory and in the database together, the renders of a module version
    /// that show it; a stale render is read as not valid (the module renders again).
    /// </summary>
    public class RenderCacheInvalidationTests
    {
        // Expected validity after the change: list, detail of item A, detail of item B, related content, list of version 2.
        [Theory]
        [InlineData(ItemTypes.ContentType, false, false, false, false)]
        [InlineData(ItemTypes.Visualizer, false, true, true, false)]
        [InlineData(ItemTypes.ReferencedVisualizerInstance, false, true, true, false)]
        [InlineData(ItemTypes.ContentItem, false, false, true, false)]
        [InlineData(ItemTypes.DetailsVisualizer, true, false, false, true)]
        public void AChangeMarksStaleTheRendersOfItsKind(ItemTypes changed, bool list, bool detailA, bool detailB, bool related)
        {
            var cache = RenderResultMemoryCacheService.Instance;
            var moduleId = Site.AddModule(Site.AddTab(Site.Unique("Invalidate"))).ModuleID;
            var itemA = Guid.NewGuid();
            var keys = new[]
            {
                new CacheKey(moduleId, 1) { Page = 3, Tags = new[] { "a" } },
                new CacheKey(moduleId, 1) { Slug = "item-a" },
                new CacheKey(moduleId, 1) { Slug = "item-b" },
                new CacheKey(moduleId, 1) { Slug = "item-a", Type = VisualizerType.ContentReferenced },
                new CacheKey(moduleId, 2)
            };
            var itemIds = new[] { null, itemA.ToString(), Site.NewId(), null, null };
            for (var i = 0; i < keys.Length; i++)
            {
                cache.SetRenderResult(keys[i], new RenderResult { Html = "render " + i, ContentItemId = itemIds[i] });
            }

            cache.InvalidateRenderResult(new Relationship
            {
                ModuleId = moduleId,
                Version = 1,
                Type = changed.ToString(),
                ItemId = changed == ItemTypes.ContentItem ? itemA : Guid.NewGuid()
            });

            var expected = new[] { list, detailA, detailB, related, true };
            for (var i = 0; i < keys.Length; i++)
            {
                var entry = cache.GetRenderResult(keys[i]);
                Assert.True(expected[i] == entry.Valid, $"render {i} after a {changed} change: expected valid={expected[i]}");
            }
        }
    }
}
