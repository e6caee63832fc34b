/*
 * Contract exposing a clone-module context as a boolean.
 */
namespace Welsatix.StructuredContent.Visualizer.Components.ImportExport
{
    public interface ICloneModuleExecutionContext
    {
        bool GetCloneModuleContext();
    }
}
