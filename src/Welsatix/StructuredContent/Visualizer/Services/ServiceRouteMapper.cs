namespace Welsatix.StructuredContent.Visualizer.Services
{
    using DotNetNuke.Web.Api;

    /// <summary>
    /// Registers the controllers as routes.
    /// </summary>
    public class ServiceRouteMapper : IServiceRouteMapper
    {
        /// <summary>
        /// Registers the controllers as routes.
        /// </summary>
        /// <param name="mapRouteManager">The map route manager.</param>
        public void RegisterRoutes(IMapRoute mapRouteManager)
        {
            // Routes follow "{controller}/{action}" limited to this namespace, so the controller
            // and action names form the public URL and renaming them changes it.
            mapRouteManager.MapHttpRoute(
                "StructuredContentVisualizer",
                "default", 
                "{controller}/{action}",
                new[] { this.GetType().Namespace });
        }
    }
}
