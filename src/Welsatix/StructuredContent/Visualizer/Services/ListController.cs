/*
 * Serves the paged, rendered HTML of a list visualizer over the web API for modules the caller can
 * view. Each request picks which module version to show from the page's edit mode and loads that
 * version's settings. It then derives the detail-page link, the tag filter and an optional OData
 * filter, and hands everything to the visualizer manager's list renderer. The response carries the
 * HTML, metadata and pagination totals, with the requested page number echoed back.
 */
namespace Welsatix.StructuredContent.Visualizer.Services
{
    using System.Net;
    using System.Net.Http;
    using System.Web;
    using System.Web.Http;
    using Components;
    using Components.AdvancedQuery;
    using Components.Entities;
    using Components.Helpers;
    using DotNetNuke.Entities.Portals;
    using DotNetNuke.Security;
    using DotNetNuke.Web.Api;
    using Library.Components.VisualizerInstances.Dto;

    /// <summary>
    /// It provides a formatted list with the visualization of the structured content items.
    /// </summary>
    [SupportedModules(Components.Common.Constants.ModuleName)]
    [DnnModuleAuthorize(AccessLevel = SecurityAccessLevel.View)]
    [DnnExceptionFilter]
    public class ListController : DnnApiController
    {
        private readonly IVisualizerManager _visualizerManager;
        private readonly IVersionManager _versionManager;
        private readonly IAdvancedQueryManager _advancedQueryManager;
        

        /// <summary>
        /// Initializes a new instance of the <see cref="ListController"/> class.
        /// </summary>
        public ListController()
        {
            this._visualizerManager = DotNetNuke.Framework.ServiceLocator<IVisualizerManager, VisualizerManager>.Instance;
            this._versionManager = DotNetNuke.Framework.ServiceLocator<IVersionManager, VersionManager>.Instance;
            this._advancedQueryManager = DotNetNuke.Framework.ServiceLocator<IAdvancedQueryManager, AdvancedQueryManager>.Instance;
        }

        /// <summary>
        /// Gets the rendered structured content visualizer for a list of items.
        /// </summary>
        /// <param name="query">The visualizer query.</param>
        /// <returns>
        /// An export result Http response with the list of structured content items.
        /// </returns>
        [HttpGet]
        public HttpResponseMessage Get([FromUri]ListQuery query)
        {
            var moduleId = this.ActiveModule.ModuleID;
            var version = this.GetCurrentVersion(moduleId);
            var settings = this._versionManager.GetVersionSettings(moduleId, version, this.ActiveModule.ModuleSettings);
            // Only List visualizers link to a separate detail page; every other type passes null.
            var detailTabUrl = settings.VisualizerType == VisualizerType.List ? SettingsHelper.GetDetailsUrl(settings) : null;
            var resolvedTabUrl = DotNetNuke.Common.Globals.NavigateURL(this.ActiveModule.TabID);
            // The tag filter is built from the version settings together with the caller's Filter
            // value.
            var tags = SettingsHelper.GetTagsFiltering(settings, query.Filter);
            var oDataFiltering = this.GetODataFiltering(settings);

            var pageLanguage = Components.Common.Localization.GetPageLanguage(this.ActiveModule);
            var result = this._visualizerManager.RenderList(
                this.ActiveModule, 
                version, 
                settings, 
                pageLanguage, 
                query.Page, 
                resolvedTabUrl, 
                detailTabUrl, 
                tags,
                oDataFiltering,
                true,
                true);

            // Pagination totals are read from the render result by key and become null when the
            // result has no pagination; page repeats the requested value rather than one from the
            // renderer.
            return this.Request.CreateResponse(HttpStatusCode.OK, new { result.Html, result.Metadata, pagination = new { totalItems = result.Pagination?["totalItems"], pageSize = result.Pagination?["pageSize"], page = query.Page } });
        }

        private string GetODataFiltering(Components.Repositories.Dto.Settings settings)
        {
            // No OData filter applies unless dynamic filtering is on and an advanced query is
            // configured for this module on this tab.
            if (!settings.DynamicFilteringEnabled)
            {
                return null;
            }

            var moduleId = this.ActiveModule.ModuleID;
            var tabId = this.ActiveModule.TabID;
            if (!this._advancedQueryManager.IsAdvancedQuerySet(moduleId, tabId)) {
              return null;
            }

            // Request.Params merges query string, form, cookie and server variables, so filter
            // values can arrive through any of these.
            var queryParameters = HttpContext.Current.Request.Params;
            return this._advancedQueryManager.GetODataFilterQuery(moduleId, tabId, queryParameters);
        }

        private int GetCurrentVersion(int moduleId)
        {
            // Anyone not in edit mode sees the published version; editors see the latest version,
            // which may be unpublished.
            if (this.PortalSettings.UserMode != PortalSettings.Mode.Edit)
            {
                return this._versionManager.GetPublishedVersion(moduleId);
            }

            return this._versionManager.GetLatestVersion(moduleId);
        }
    }
}
