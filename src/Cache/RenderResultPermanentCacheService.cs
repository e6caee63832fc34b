/*
 * Stores render results through the render result repository, keyed by the same strings
 * CacheKeyGenerator gives the memory cache. Reads and writes use the full key, while invalidation
 * and deletion work on module, version and content item id. InvalidateRenderResult maps each
 * changed item type to the repository call that covers it. A content type change instead
 * invalidates everything for the module version.
 */
using System;
using DotNetNuke.Framework;
using Welsatix.StructuredContent.Visualizer.Components.Entities;
using Welsatix.StructuredContent.Visualizer.Components.Repositories;
using Welsatix.StructuredContent.Visualizer.Components.Cache.Dto;

namespace Welsatix.StructuredContent.Visualizer.Components.Cache
{
    public class RenderResultPermanentCacheService : ServiceLocator<IRenderResultCacheService, RenderResultPermanentCacheService>, IRenderResultCacheService
    {
        private readonly IRenderResultRepository _renderResultRepository;
        private readonly ICacheKeyGenerator _cacheKeyGenerator;

        public RenderResultPermanentCacheService()
        {
            _renderResultRepository = ServiceLocator<IRenderResultRepository, RenderResultRepository>.Instance;
            _cacheKeyGenerator = ServiceLocator<ICacheKeyGenerator, CacheKeyGenerator>.Instance;
        }

        protected override Func<IRenderResultCacheService> GetFactory()
        {
            return () => new RenderResultPermanentCacheService();
        }

        public RenderResultMetadata GetRenderResult(CacheKey cacheKey)
        {
            var cacheKeyAsString = _cacheKeyGenerator.GetKeyAsString(cacheKey);
            // Whatever the repository returns for the key is passed back unchanged.
            return _renderResultRepository.GetRenderResultByKey(cacheKeyAsString);
        }

        public void SetRenderResult(CacheKey cacheKey, RenderResult renderResult)
        {
            var cacheKeyAsString = _cacheKeyGenerator.GetKeyAsString(cacheKey);

            // if content item content changes 
            // delete existing render for this content item content
            // because they are under different keys but storing the same
            // content item
            if (!string.IsNullOrEmpty(renderResult.ContentItemId))
            {
                // The removal is keyed by module, version and content item id rather than by the
                // string key, and it runs before the new row is written.
                _renderResultRepository.RemoveContentItemRenderResult(cacheKey.ModuleId, cacheKey.Version, renderResult.ContentItemId);
            }

            _renderResultRepository.SetRenderResult(cacheKey.ModuleId, cacheKey.Version, cacheKeyAsString, renderResult);
        }

        public void InvalidateRenderResult(Relationship relationship)
        {
            // content type has changed (meta data)
            if (relationship.Type == ItemTypes.ContentType.ToString())
            {
                InvalidateAllRenderResult(relationship.ModuleId, relationship.Version);
                // Returning here skips the narrower branches below, which the full invalidation
                // already covers.
                return;
            }

            // if visualizer or content item or referenced visualizer instance is changed
            // list changes
            if (relationship.Type == ItemTypes.Visualizer.ToString()
                || relationship.Type == ItemTypes.ContentItem.ToString()
                || relationship.Type == ItemTypes.ReferencedVisualizerInstance.ToString())
            {
                // Lists are invalidated for the whole module version, since this call takes no
                // page, tags or filter.
                _renderResultRepository.InvalidateListsByModuleIdVersion(relationship.ModuleId, relationship.Version);
            }

            // if details visualizer has changed
            if (relationship.Type == ItemTypes.DetailsVisualizer.ToString())
            {
                _renderResultRepository.InvalidateDetailsByModuleIdVersion(relationship.ModuleId, relationship.Version);
            }

            // Same check as in the memory service: a content item change with an item id also
            // invalidates the results tied to that item.
            var contentItemRelationshipWithContentItemId = relationship.Type == ItemTypes.ContentItem.ToString()
                                                           && !string.IsNullOrEmpty(relationship.ItemId.ToString());

            if (contentItemRelationshipWithContentItemId)
            {
                _renderResultRepository.InvalidateByModuleIdVersionContentItemId(relationship.ModuleId, relationship.Version, relationship.ItemId);
            }

        }

        public void DeleteAllRenderResult(int moduleId)
        {
            // With no version given, results for every version of the module are removed.
            _renderResultRepository.RemoveRenderResult(moduleId);
        }

        public void InvalidateAllRenderResult(int moduleId, int version)
        {
            _renderResultRepository.InvalidateAllRenderResult(moduleId, version);
        }

        public void DeleteAllRenderResult(int moduleId, int version)
        {
            // Unlike InvalidateAllRenderResult, this removes the module version's rows.
            _renderResultRepository.RemoveRenderResult(moduleId, version);
        }
    }
}
