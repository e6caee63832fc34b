/*
 * Opting a portal in to structured content adds the visualizer module to that portal through the
 * desktop module manager.
 */
using DotNetNuke.Framework;
using Welsatix.StructuredContent.Library.Components.OptIn;

namespace Welsatix.StructuredContent.Visualizer.Components.Integrations
{
    public class OptIn : IOptIn
    {
        public void Enable(int portalId)
        {
            ServiceLocator<IVisualizerDesktopModuleManager, VisualizerDesktopModuleManager>.Instance.AddVisualizerModuleToPortal(portalId);
        }
    }
}
