/*
 * Contract taking rendered HTML, the module and its visualizer settings, and returning processed
 * HTML.
 */
using DotNetNuke.Entities.Modules;
using Welsatix.StructuredContent.Visualizer.Components.Repositories.Dto;

namespace Welsatix.StructuredContent.Visualizer.Components.RenderProcessing
{
    public interface IRenderProcessorOrchestrator
    {
        string Process(string html, ModuleInfo module, Settings visualizerSettings);
    }
}
