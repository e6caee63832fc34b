/*
 * Contract for rendered results fetched by string key and stored against a module id and version,
 * with invalidation by list, detail, item or whole version, plus removal and batched cache-key
 * updates.
 */
using Welsatix.StructuredContent.Visualizer.Components.Entities;
using System;

namespace Welsatix.StructuredContent.Visualizer.Components.Repositories
{
    public interface IRenderResultRepository
    {
        RenderResultMetadata GetRenderResultByKey(string key);

        void SetRenderResult(int moduleId, int version, string key, RenderResult renderResult);

        void InvalidateListsByModuleIdVersion(int moduleId, int version);
        
        void InvalidateDetailsByModuleIdVersion(int moduleId, int version);
        
        /// <summary>
        /// The item id is a Guid here but a string in RemoveContentItemRenderResult.
        /// </summary>
        void InvalidateByModuleIdVersionContentItemId(int moduleId, int version, Guid itemId);

        void InvalidateAllRenderResult(int moduleId, int version);

        void RemoveRenderResult(int moduleId);

        void RemoveRenderResult(int moduleId, int version);

        void RemoveContentItemRenderResult(int moduleId, int version, string contentItemId);

        int UpdateCacheKeyBatch(int batchSize);
    }
}
