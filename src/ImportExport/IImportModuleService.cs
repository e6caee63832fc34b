/*
 * Contract importing string content into a module, with a version and user id.
 */
namespace Welsatix.StructuredContent.Visualizer.Components.ImportExport
{
    public interface IImportModuleService
    {
        void ImportModule(int moduleId, string content, string version, int userId);
    }
}
