/*
 * Holds the shared paths, request parameter names, permission keys and cache settings that the
 * visualizer components use.
 */
using System.Web.Caching;

namespace Welsatix.StructuredContent.Visualizer.Components.Common
{
    internal class Constants
    {
        internal const string ModuleInstallationRelativePath = "~/DesktopModules/DrameTra/StructuredContentVisualizer/";
        /// <summary>
        /// Built from the install path; Localization.GetString reads every shared string from this
        /// file.
        /// </summary>
        internal const string SharedResourceFileName = ModuleInstallationRelativePath + "App_LocalResources/SharedResources.resx";
        internal const string ModuleName = "Visualizer";
        internal const string ServiceEndPointVisualizerConfigKey = "Services.Endpoints.StructuredContent.Visualizer";
        internal const string RequestContentItemSlugParamName = "ContentItemSlug";
        internal const string RequestFilterByTagsParamName = "filter";
        internal const string RequestPageParamName = "Page";
        /// <summary>
        /// Starts every render result key built by CacheKeyGenerator, so all those keys share one
        /// namespace.
        /// </summary>
        public const string CachePrefix = "DNN_Visualizer_";
        /// <summary>
        /// Memory cache lifetime, in minutes.
        /// </summary>
        public const int CacheTimeout = 20;
        /// <summary>
        /// Passed together with CacheTimeout whenever the memory render cache adds an entry.
        /// </summary>
        public const CacheItemPriority CachePriority = CacheItemPriority.Normal;
        /// <summary>
        /// How long, in minutes, a module export or import waits for the remote process to complete.
        /// </summary>
        public const int ImportExportTimeout = 10;
        public const string ManageContentItemsPermissionKey = "MANAGECONTENTITEMS";
        public const string EditSettingsPermissionKey = "MANAGEVISUALIZERSETTINGS";
        internal const string DataContentItemsAttribute = "data-dnn-content-items";
    }
}
