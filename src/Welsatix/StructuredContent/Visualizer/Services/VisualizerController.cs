/*
 * Backs the visualizer's client-side editor with three read endpoints for signed-in users. The
 * first collects bootstrap values for the client script: culture, debug flag, service URLs, a
 * per-user token hash, version numbers and the page language of the tab named in a request header.
 * The second lists the detail pages for a content type that the user may view. The third reports
 * the visualizer instance and content type of the first detail visualizer on the current tab.
 * Private helpers resolve tabs, permissions, URLs and culture for these endpoints.
 */
namespace Welsatix.StructuredContent.Visualizer.Services
{
    using System;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Threading;
    using System.Web;
    using System.Web.Http;
    using System.Web.UI;
    using Visualizer.Components;
    using Visualizer.Components.Common;
    using Visualizer.Components.ImportExport;
    using Visualizer.Components.Repositories;
    using DotNetNuke.Common;
    using DotNetNuke.Common.Utilities;
    using DotNetNuke.Entities.Host;
    using DotNetNuke.Entities.Portals;
    using DotNetNuke.Entities.Tabs;
    using DotNetNuke.Security.Permissions;
    using DotNetNuke.Services.Exceptions;
    using DotNetNuke.Web.Api;
    using DotNetNuke.Web.Api.Internal;
    using Library.Components.Authorization;
    using DotNetNuke.Framework;
    using Settings = Visualizer.Components.Entities.Settings;
    

    /// <summary>
    /// Exposes several services used to render a detail or list visualizer.
    /// </summary>
    [DnnAuthorize]
    [DnnExceptionFilter]
    public class VisualizerController : DnnApiController
    {
        private readonly ITabController _tabController;
        private readonly IModulesRepository _modulesRepository;
        private readonly IRelatedContentManager _relatedContentManager;

        /// <summary>
        /// Initializes a new instance of the <see cref="VisualizerController"/> class.
        /// </summary>
        public VisualizerController()
        {
            this._tabController = ServiceLocator<ITabController, TabController>.Instance;
            this._modulesRepository = ServiceLocator<IModulesRepository, ModulesRepository>.Instance;
            this._relatedContentManager = ServiceLocator<IRelatedContentManager, RelatedContentManager>.Instance;
        }

        /// <summary>
        /// Gets the visualizer parameters.
        /// </summary>
        /// <returns>
        /// A visualizer resource.
        /// </returns>
        [HttpGet]
        [DnnPageEditor]
        public HttpResponseMessage GetParams()
        {

            var cultureName = CurrentCultureName;
            var isDebug = IsDebugMode;
            var bundleUrl = StructuredContentVisualizerBundleUrl;
            var apiUrl = StructuredContentApiUrl;
            // The hash is computed from the portal id and the current user's id.
            var tokenKeyHash = GetTokenKeyHash();
            var version = Components.Common.ModuleAssembly.Version;
            var dnnVersion = Host.CrmVersion;
            var resolvedUrl = Globals.ResolveUrl("~/");
            var scriptBaseUrl = GetScriptBaseUrl();
            // The tab comes from a TabId request header rather than from the portal's active tab;
            // GetValues throws when the header is absent and int.Parse throws on a non-numeric
            // value, and either failure ends the request.
            var tabId = int.Parse(this.Request.Headers.GetValues("TabId").First());
            // The portal id comes from the current portal settings, while the tab id comes from
            // the header.
            var portalId = DotNetNuke.Entities.Portals.PortalSettings.Current.PortalId;
            var pageLanguage = Components.Common.Localization.GetPageLanguage(tabId, portalId);
            
            var data = new 
            { 
                cultureName, 
                isDebug, 
                bundleUrl, 
                apiUrl, 
                tokenKeyHash, 
                version, 
                dnnVersion, 
                resolvedUrl, 
                scriptBaseUrl, 
                pageLanguage
            };

            return this.Request.CreateResponse(HttpStatusCode.OK, data); 
        }

        /// <summary>
        /// Gets the tab paths and names of the existing detail pages.
        /// </summary>
        /// <param name="contentTypeId">The content type identifier.</param>
        /// <returns>
        /// A resource with the list of detail pages where a visualizer with given content type id exists.
        /// </returns>
        [HttpGet]
        [DnnPageEditor]
        public HttpResponseMessage GetDetailPages(string contentTypeId)
        {
            // Detail-visualizer tab ids for this content type are resolved to tabs of the current
            // portal and kept only where the user can view the page; the query is lazy and runs
            // when the response content is serialized.
            var list = 
                this._modulesRepository.GetDetailVisualizerTabIds(contentTypeId)
                    .Select(this.GetTabInfo)
                    .Where(HasViewPermission)
                    .Select(t => new 
                    { 
                        tabId = t.TabID,
                        tabPath = t.TabPath,
                        tabName = t.TabName
                    });
            return this.Request.CreateResponse(HttpStatusCode.OK, list);
        }

        
        /// <summary>
        /// Gets the referenced visualizer.
        /// </summary>
        /// <returns>
        /// A resource with the details of a detail visualizer.
        /// </returns>
        [HttpGet]
        [DnnPageEditor]
        public HttpResponseMessage GetReferencedVisualizer()
        {
            // Uses the active tab from portal settings, unlike GetParams, which reads a header;
            // both ids are null when no detail visualizer on the tab qualifies.
            var visualizerSettings = this._relatedContentManager.GetFirstDetailVisualizerSettings(this.PortalSettings.ActiveTab.TabID);

            return this.Request.CreateResponse(
                HttpStatusCode.OK, new 
                { 
                    visualizerInstanceId = visualizerSettings.VisualizerInstanceId, 
                    contentTypeId = visualizerSettings.ContentTypeId 
                });
        }

        private TabInfo GetTabInfo(int tabId)
        {
            // The tab is looked up within the current portal only.
            return this._tabController.GetTab(tabId, this.PortalSettings.PortalId);
        }

        private static bool HasViewPermission(TabInfo tab)
        {
            return TabPermissionController.CanViewPage(tab);
        }

        private string GetTokenKeyHash()
        {
            return TokenKeyGenerator.GetTokenKeyHash(this.PortalSettings.PortalId, this.UserInfo.UserID);
        }

        private static string GetScriptBaseUrl()
        {
            // Resolves the ClientScripts folder under the module's installation path to an
            // application-relative URL.
            return Globals.ResolveUrl(Constants.ModuleInstallationRelativePath + "ClientScripts");
        }

        private static string StructuredContentVisualizerBundleUrl
        {
            // Appends /dist/ to the configured visualizer endpoint, so a base of host/app becomes
            // host/app/dist/.
            get { return $"{ServiceLocator<IServiceEndPointsRepository, ServiceEndPointsRepository>.Instance.GetStructuredContentVisualizerUrl()}/dist/"; }
        }

        private static string StructuredContentApiUrl
        {
            // Read from the shared library's endpoint repository rather than from the visualizer's
            // own repository used for the bundle URL.
            get { return ServiceLocator<Library.Components.IServiceEndPointsRepository, Library.Components.ServiceEndPointsRepository>.Instance.GetStructuredContentApiUrl(); }
        }

        private static bool IsDebugMode
        {
            // Reflects the ASP.NET compilation debug setting of the application.
            get { return HttpContext.Current.IsDebuggingEnabled; }
        }

        private static string CurrentCultureName
        {
            // Only the two-letter code is kept, so en-US and en-GB both give en.
            get { return Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName; }
        }
    }
}
