using System.Collections.Generic;

namespace Welsatix.StructuredContent.Visualizer.Components.Repositories
{
    /// <summary>
    /// Looks up which tabs and modules host detail visualizers, so detail views of items can be
    /// placed on pages.
    /// </summary>
    internal interface IModulesRepository
    {
        // Get all module ids of detail visualizer on a tab
        IEnumerable<int> GetDetailVisualizerModuleIdsOnTab(int tabId);

        // Get all tab Ids that have detail visualizer
        IEnumerable<int> GetDetailVisualizerTabIds(string contentTypeId);
    }
}
