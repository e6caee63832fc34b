namespace Welsatix.StructuredContent.Visualizer.Services
{
    using System.Net;
    using System.Net.Http;
    using System.Web.Http;
    using Components;
    using Components.Common;
    using Components.Entities;
    using Components.Repositories;
    using DotNetNuke.Web.Api;
    using Settings = Components.Entities.Settings;

    /// <summary>
    /// Controls the visualizer settings and how it is rendered.
    /// </summary>
    [DnnAuthorize]
    [DnnModuleAuthorize(AccessLevel = DotNetNuke.Security.SecurityAccessLevel.Edit, PermissionKey = Constants.EditSettingsPermissionKey)]
    [DnnExceptionFilter]
    public class SettingsController : DnnApiController
    {
        /// <summary>
        /// Updates the instance settings.
        /// </summary>
        /// <param name="settings">The settings.</param>
        /// <returns>
        /// A visualizer resource.
        /// </returns>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public HttpResponseMessage Set(Settings settings)
        {            
            // Settings are bound from the request body and passed on as received; access needs
            // edit rights plus the MANAGEVISUALIZERSETTINGS permission.
            DotNetNuke.Framework.ServiceLocator<IVisualizerManager, VisualizerManager>.Instance.SetSettings(this.ActiveModule, settings);
            return this.Request.CreateResponse(HttpStatusCode.OK, new { });
        }
    }
}
