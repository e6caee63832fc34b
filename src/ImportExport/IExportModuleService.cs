/*
 * Contract exporting a module, by id, to a string.
 */
namespace Welsatix.StructuredContent.Visualizer.Components.ImportExport
{
    public interface IExportModuleService
    {
        string ExportModule(int moduleId);
    }
}
