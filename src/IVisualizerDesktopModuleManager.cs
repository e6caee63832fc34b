/*
 * Contract adding the visualizer module to a portal, removing it, and recommending it.
 */
namespace Welsatix.StructuredContent.Visualizer.Components
{
    public interface IVisualizerDesktopModuleManager
    {
        void RemoveVisualizerModuleFromPortal(int portalId);
        void AddVisualizerModuleToPortal(int portalId);
        void AddVisualizerToRecommendedModuleCategory();
    }
}
