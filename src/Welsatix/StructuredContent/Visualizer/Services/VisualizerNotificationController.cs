namespace Welsatix.StructuredContent.Visualizer.Services
{
    using System.Net;
    using System.Net.Http;
    using System.Web.Http;
    using DotNetNuke.Framework;
    using Library.Components.Notifier;
    using Library.Components.Notifier.Dto;
    using DotNetNuke.Web.Api;
    using DotNetNuke.Web.Api.Internal;

    /// <summary>
    /// Manages Visualizer notifications.
    /// </summary>
    [DnnAuthorize]
    [DnnExceptionFilter]
    public class VisualizerNotificationController : DnnApiController
    {
        /// <summary>
        /// Sends the Visualizer notification to the registered clients.
        /// </summary>
        /// <param name="changeInformation">The information regarding the notification.</param>
        /// <returns>
        /// An Http Status 200 to confirm that the notification has been sent successfully.
        /// </returns>
        [HttpPost]
        [DnnPageEditor]
        [ValidateAntiForgeryToken]
        public HttpResponseMessage NotifyContentItemChange([FromBody] StructuredContentChangeNotification changeInformation)
        {
            // The portal is always overwritten from the current site, so a portal id sent in the
            // body is never used.
            changeInformation.PortalId = this.PortalSettings.PortalId;
            
            // Responds with an empty object once Notify returns; an exception from the notifier
            // reaches the exception filter instead.
            ServiceLocator<IStructuredContentNotifierService, StructuredContentNotifierService>.Instance.Notify(changeInformation);
            return this.Request.CreateResponse(HttpStatusCode.OK, new { });
        }
    }
}
