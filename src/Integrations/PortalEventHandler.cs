/*
 * When a portal is created, the visualizer module stays only if structured content is enabled on
 * portal 0. Otherwise it is removed from the new portal.
 */
using System.ComponentModel.Composition;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Framework;
using Welsatix.StructuredContent.Library.Components;

namespace Welsatix.StructuredContent.Visualizer.Components.Integrations
{
    [Export(typeof(IPortalEventHandlers))]
    public class PortalEventHandler : IPortalEventHandlers
    {
        /// <summary>
        /// Portal 0's setting decides for every newly created portal, whatever the new portal's own
        /// id is.
        /// </summary>
        private const int PortalIdToFollowDecision = 0;

        public void PortalCreated(object sender, PortalCreatedEventArgs args)
        {
            if (!ServiceLocator<ISettingService, SettingService>.Instance.IsStructuredContentEnabled(PortalIdToFollowDecision))
                ServiceLocator<IVisualizerDesktopModuleManager, VisualizerDesktopModuleManager>.Instance
                            .RemoveVisualizerModuleFromPortal(args.PortalId);
        }
    }
}
