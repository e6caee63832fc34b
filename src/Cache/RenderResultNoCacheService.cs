/*
 * Implements the render result cache contract without storing anything: every read misses, and
 * every write, invalidation and delete does nothing.
 */
using System;
using DotNetNuke.Framework;
using Welsatix.StructuredContent.Visualizer.Components.Entities;
using Welsatix.StructuredContent.Visualizer.Components.Cache.Dto;

namespace Welsatix.StructuredContent.Visualizer.Components.Cache
{
    public class RenderResultNoCacheService : ServiceLocator<IRenderResultCacheService, RenderResultNoCacheService>, IRenderResultCacheService
    {
        protected override Func<IRenderResultCacheService> GetFactory()
        {
            return () => new RenderResultNoCacheService();
        }

        public RenderResultMetadata GetRenderResult(CacheKey cacheKey)
        {
            // Null is reported for every key, including keys just passed to SetRenderResult.
            return null;
        }

        /// <summary>
        /// Nothing is kept, so later reads still return null.
        /// </summary>
        public void SetRenderResult(CacheKey cacheKey, RenderResult renderResult)
        {
        }

        public void InvalidateRenderResult(Relationship relationship)
        {
        }

        public void DeleteAllRenderResult(int moduleId)
        {
        }


        public void InvalidateAllRenderResult(int moduleId, int version)
        {
        }

        public void DeleteAllRenderResult(int moduleId, int version)
        {
        }
    }
}
