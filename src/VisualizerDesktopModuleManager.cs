/*
 * Manages how the Structured Content Visualizer desktop module is registered, by looking it up by
 * its configured module name and passing its ID to DNN's DesktopModuleController. Adding the
 * module to a portal also writes an admin alert to the event log. Removing it from a portal logs
 * nothing.
 */
using System;
using DotNetNuke.Common.Utilities;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Framework;
using DotNetNuke.Services.Log.EventLog;
using Welsatix.StructuredContent.Visualizer.Components.Common;

namespace Welsatix.StructuredContent.Visualizer.Components
{
    public class VisualizerDesktopModuleManager : ServiceLocator<IVisualizerDesktopModuleManager, VisualizerDesktopModuleManager>, IVisualizerDesktopModuleManager
    {
        #region ServiceLocator Implementation

        /// <summary>
        /// Required for ServiceLocator to return an instance of this class.
        /// </summary>
        /// <returns>New instance of this class.</returns>
        protected override Func<IVisualizerDesktopModuleManager> GetFactory()
        {
            return () => new VisualizerDesktopModuleManager();
        }

        #endregion

        #region Public Methods

        public void RemoveVisualizerModuleFromPortal(int portalId)
        {
            var desktopModuleInfo = GetDesktopModule();
            // The true flag clears the module cache after removal.
            DesktopModuleController.RemoveDesktopModuleFromPortal(portalId, desktopModuleInfo.DesktopModuleID, true);
        }

        public void AddVisualizerModuleToPortal(int portalId)
        {
            var desktopModuleInfo = GetDesktopModule();
            // The flags grant default permissions and clear the module cache.
            DesktopModuleController.AddDesktopModuleToPortal(portalId, desktopModuleInfo.DesktopModuleID, true, true);
            
            var eventLogController = ServiceLocator<IEventLogController, EventLogController>.Instance;
            eventLogController.AddLog("Structured Content - Visualizer", string.Format("Added Structured Content Visualizer Module to portal {0}", portalId), EventLogController.EventLogType.ADMIN_ALERT);
        }

        public void AddVisualizerToRecommendedModuleCategory()
        {
            // The category is created first so that it exists before the module is assigned to it.
            DesktopModuleController.AddModuleCategory("Recommended");

            var desktopModuleInfo = GetDesktopModule();
            desktopModuleInfo.Category = "Recommended";
            // The two false flags skip saving child definitions and skip clearing the cache.
            DesktopModuleController.SaveDesktopModule(desktopModuleInfo, false, false);
        }

        #endregion

        #region Private Methods

        private static DesktopModuleInfo GetDesktopModule()
        {
            // Null.NullInteger is passed as the portal ID, so the lookup is not limited to one
            // portal.
            return DesktopModuleController.GetDesktopModuleByModuleName(Constants.ModuleName, Null.NullInteger);
        }

        #endregion
    }
}
