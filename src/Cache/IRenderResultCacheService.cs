/*
 * Contract shared by the memory, permanent and no-op render result caches. It reads and writes one
 * result, and invalidates or deletes results by relationship, module or module version.
 */
using Welsatix.StructuredContent.Visualizer.Components.Entities;
using Welsatix.StructuredContent.Visualizer.Components.Cache.Dto;

namespace Welsatix.StructuredContent.Visualizer.Components.Cache
{
    public interface IRenderResultCacheService
    {
        RenderResultMetadata GetRenderResult(CacheKey cacheKey);

        void SetRenderResult(CacheKey cacheKey, RenderResult renderResult);

        void InvalidateRenderResult(Relationship relationship);

        void DeleteAllRenderResult(int moduleId);

        void InvalidateAllRenderResult(int moduleId, int version);

        void DeleteAllRenderResult(int moduleId, int version);
    }
}
