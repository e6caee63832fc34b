/*
 * Contract for rendering visualizer instances addressed by instance id and portal rather than by
 * module. It covers whole, list, detail, batch and related-content rendering, plus deleting an
 * instance.
 */
using System;
using Welsatix.StructuredContent.Visualizer.Components.Entities;

namespace Welsatix.StructuredContent.Visualizer.Components.Remote
{
    public interface IVisualizerRemoteManager
    {
        RenderResult Render(string visualizerInstanceId, string language, string currentPageUrl, int portalId);
        RenderResult RenderList(string visualizerInstanceId, string language, int page,
            string currentPageUrl, string detailsUrl, string[] tags, string filter, bool ignoreHeader,
            bool ignoreFooter, int portalId);
        DetailRenderResult RenderDetail(string visualizerInstanceId, string language, string slug, string currentPageUrl, int portalId);
        DetailRenderResultBatch RenderDetailBatch(string visualizerInstanceId, string language, DateTime? modifiedSince, string currentPageUrl, int portalId);
        /// <summary>
        /// Besides its own instance id, this call takes the referenced instance id and a slug.
        /// </summary>
        RenderResult RenderRelatedContent(string visualizerInstanceId, string language, string referencedVisualizerInstanceId, string slug, string currentPageUrl, int portalId);
        void DeleteVisualizerInstance(string visualizerInstanceId, int portalId);
    }
}
