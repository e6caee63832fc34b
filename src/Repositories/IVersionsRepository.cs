using Welsatix.StructuredContent.Visualizer.Components.Repositories.Dto;

namespace Welsatix.StructuredContent.Visualizer.Components.Repositories
{
    /// <summary>
    /// Each module may have several versions; the latest and the published one can differ.
    /// </summary>
    public interface IVersionsRepository
    {
        // Gets version's settings
        Settings GetVersionSettings(int moduleId, int version);

        // Adds or updates version
        void AddOrUpdateVersion(int moduleId, int version, bool isPublished, Settings settings);

        // Gets latest version
        int GetLatestVersion(int moduleId);

        // Gets published version
        int GetPublishedVersion(int moduleId);

        // Deletes a version
        void DeleteVersion(int moduleId, int version);

        // Deletes versions
        void DeleteVersions(int moduleId);
    }
}
