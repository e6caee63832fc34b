/*
 * Contract reading the settings of a page's first detail visualizer.
 */
using Welsatix.StructuredContent.Visualizer.Components.Entities;

namespace Welsatix.StructuredContent.Visualizer.Components
{
    public interface IRelatedContentManager
    {
        Settings GetFirstDetailVisualizerSettings(int tabId);
    }
}
