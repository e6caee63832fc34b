/*
 * Contract for rendering a module's visualizer: whole, as a list page, as a single item, as
 * related content or as a batch of details. It also saves settings and deletes instances and
 * module data.
 */
using DotNetNuke.Entities.Modules;
using Welsatix.StructuredContent.Visualizer.Components.Entities;
using Welsatix.StructuredContent.Visualizer.Components.Repositories.Dto;
using System;
using Settings = Welsatix.StructuredContent.Visualizer.Components.Repositories.Dto.Settings;

namespace Welsatix.StructuredContent.Visualizer.Components
{
    public interface IVisualizerManager
    {
        RenderResult Render(ModuleInfo moduleInfo, int version, Settings settings, string language, string currentPageUrl);

        /// <summary>
        /// Only the module, version, settings, language, page and page URL are required; the rest
        /// default to null or false.
        /// </summary>
        RenderResult RenderList(ModuleInfo moduleInfo, int version, Settings settings, string language, int page,
            string currentPageUrl, string detailsUrl = null, string[] tags = null,
            string filter = null, bool ignoreHeader = false, bool ignoreFooter = false);
        
        DetailRenderResult RenderDetail(ModuleInfo moduleInfo, int version, Settings settings, string language, string slug, string currentPageUrl);

        RenderResult RenderRelatedContent(ModuleInfo moduleInfo, int version, Settings settings, string language, string slug, string currentPageUrl);

        DetailRenderResultBatch RenderDetailBatch(ModuleInfo moduleInfo, int version, Settings settings, string language, DateTime? modifiedSince, string currentPageUrl);

        /// <summary>
        /// This takes the entities Settings type, while the other methods take the repository DTO
        /// imported under that same name.
        /// </summary>
        void SetSettings(ModuleInfo moduleInfo, Entities.Settings settings);

        void DeleteVisualizerInstances(int moduleId, int portalId);

        void DeleteModuleData(int moduleId, int portalId);
    }
}
