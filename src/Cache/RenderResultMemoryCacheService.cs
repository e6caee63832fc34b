/*
 * Keeps render results in the platform memory cache, in front of the repository-backed permanent
 * cache service. Reads try memory first and fall back to the permanent service through a callback,
 * caching what that service returns. Writes, invalidations and deletes act on memory first, then
 * pass the same arguments to the permanent service. Both services derive keys from the same
 * CacheKeyGenerator, so memory entries and stored rows line up. Clearing a prefix removes each
 * memory entry whose key starts with it.
 */
using System;
using DotNetNuke.Common.Utilities;
using DotNetNuke.Framework;
using Welsatix.StructuredContent.Visualizer.Components.Entities;
using Welsatix.StructuredContent.Visualizer.Components.Cache.Dto;
using Welsatix.StructuredContent.Visualizer.Components.Common;

namespace Welsatix.StructuredContent.Visualizer.Components.Cache
{
    public class RenderResultMemoryCacheService : ServiceLocator<IRenderResultCacheService, RenderResultMemoryCacheService>, IRenderResultCacheService
    {
        private readonly IRenderResultCacheService _renderResultPermanentCacheService;
        private readonly ICacheKeyGenerator _cacheKeyGenerator;

        public RenderResultMemoryCacheService()
        {
            _renderResultPermanentCacheService = ServiceLocator<IRenderResultCacheService, RenderResultPermanentCacheService>.Instance;
            _cacheKeyGenerator = ServiceLocator<ICacheKeyGenerator, CacheKeyGenerator>.Instance;
        }

        protected override Func<IRenderResultCacheService> GetFactory()
        {
            return () => new RenderResultMemoryCacheService();
        }

        public RenderResultMetadata GetRenderResult(CacheKey cacheKey)
        {
            var cacheKeyAsString = _cacheKeyGenerator.GetKeyAsString(cacheKey);
            // The CacheKey rides in the argument list so the callback can query the permanent
            // store on a memory miss; the entry lives for Constants.CacheTimeout minutes.
            var cacheArgs = new CacheItemArgs(cacheKeyAsString, Constants.CacheTimeout, Constants.CachePriority, cacheKey);

            return CBO.GetCachedObject<RenderResultMetadata>(cacheArgs, GetRenderResultCallback);
        }

        private RenderResultMetadata GetRenderResultCallback(CacheItemArgs cacheItemArgs)
        {
            var cacheKey = (CacheKey)cacheItemArgs.ParamList[0];
            return _renderResultPermanentCacheService.GetRenderResult(cacheKey);
        }

        public void SetRenderResult(CacheKey cacheKey, RenderResult renderResult)
        {
            SetRenderResultInMemoryCache(cacheKey, renderResult);
            _renderResultPermanentCacheService.SetRenderResult(cacheKey, renderResult);
        }

        private void SetRenderResultInMemoryCache(CacheKey cacheKey, RenderResult renderResult)
        {
            var cacheKeyAsString = _cacheKeyGenerator.GetKeyAsString(cacheKey);
            // The old entry must go first: GetCachedObject returns an entry that is already
            // present without calling the callback, so the new result would never reach memory.
            DataCache.ClearCache(cacheKeyAsString);

            // Memory holds the result as JSON marked valid, in the same RenderResultMetadata type
            // the permanent service returns on reads.
            var renderResultMetadata = new RenderResultMetadata
            {
                Valid = true,
                RenderResult = Json.Serialize(renderResult)
            };

            var cacheArgs = new CacheItemArgs(cacheKeyAsString, Constants.CacheTimeout, Constants.CachePriority, renderResultMetadata);
            // The callback only hands back the prepared metadata, so this call simply stores it
            // under the cleared key, and its return value is discarded.
            CBO.GetCachedObject<RenderResultMetadata>(cacheArgs, GetRenderResultForMemoryUpdateCallback);
        }

        private RenderResultMetadata GetRenderResultForMemoryUpdateCallback(CacheItemArgs cacheItemArgs)
        {
            return (RenderResultMetadata)cacheItemArgs.ParamList[0];
        }

        public void InvalidateRenderResult(Relationship relationship)
        {
           
            CacheKey cacheKey = new CacheKey(relationship.ModuleId, relationship.Version);

            // if content type, visualizer, content item or referenced visualizer instance is changed
            // detail and list changes
            if (relationship.Type == ItemTypes.ContentType.ToString() 
                || relationship.Type == ItemTypes.Visualizer.ToString() 
                || relationship.Type == ItemTypes.ContentItem.ToString()
                || relationship.Type == ItemTypes.ReferencedVisualizerInstance.ToString())
            {
                // Clearing by prefix drops every page, tag and filter variant of this module
                // version's lists and related content at once.
                var keyForAllLists = _cacheKeyGenerator.GetPrefixKeyForAllLists(cacheKey);
                var keyForRelatedContent = _cacheKeyGenerator.GetPrefixKeyForRelatedContent(cacheKey);

                DataCache.ClearCache(keyForAllLists);
                DataCache.ClearCache(keyForRelatedContent);
            }

            // A content item change without an item id reaches only the list clearing above, not
            // the detail clearing below.
            var contentItemRelationshipWithContentItemId = relationship.Type == ItemTypes.ContentItem.ToString()
                                                           && !string.IsNullOrEmpty(relationship.ItemId.ToString());

            // if details visualizer has changed
            // detail changes
            if (relationship.Type == ItemTypes.DetailsVisualizer.ToString()
                || relationship.Type == ItemTypes.ContentType.ToString()
                || contentItemRelationshipWithContentItemId)
            {
                var keyForAllDetails = _cacheKeyGenerator.GetPrefixKeyForAllDetails(cacheKey);

                DataCache.ClearCache(keyForAllDetails);
            }

            // The permanent service then applies its own, separate rules for the same
            // relationship.
            _renderResultPermanentCacheService.InvalidateRenderResult(relationship);
        }

        public void DeleteAllRenderResult(int moduleId)
        {
            // This prefix carries no version, so every version of the module leaves memory.
            var keyForAll = _cacheKeyGenerator.GetPrefixKeyForAll(moduleId);
            DataCache.ClearCache(keyForAll);

            _renderResultPermanentCacheService.DeleteAllRenderResult(moduleId);
        }

        public void InvalidateAllRenderResult(int moduleId, int version)
        {
            var cacheKey = new CacheKey(moduleId, version);

            var keyForAll = _cacheKeyGenerator.GetPrefixKeyForAll(cacheKey);
            DataCache.ClearCache(keyForAll);

            // Memory clearing is identical for invalidate and delete; only the permanent call
            // differs.
            _renderResultPermanentCacheService.InvalidateAllRenderResult(moduleId,version);
        }

        public void DeleteAllRenderResult(int moduleId, int version)
        {
            var cacheKey = new CacheKey(moduleId, version);

            var keyForAll = _cacheKeyGenerator.GetPrefixKeyForAll(cacheKey);
            DataCache.ClearCache(keyForAll);
            _renderResultPermanentCacheService.DeleteAllRenderResult(moduleId, version);
        }
    }
}
