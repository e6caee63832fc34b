/*
 * Contract for a step that checks, then transforms, rendered HTML for a module and its visualizer
 * settings.
 */
using DotNetNuke.Entities.Modules;
using Welsatix.StructuredContent.Visualizer.Components.Repositories.Dto;

namespace Welsatix.StructuredContent.Visualizer.Components.RenderProcessing
{
    public interface IRenderProcessor
    {
        bool ShouldProcess(string html, ModuleInfo module, Settings visualizerSettings);

        string Process(string html, ModuleInfo module, Settings visualizerSettings);
    }
}
