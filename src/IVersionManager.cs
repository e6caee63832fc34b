/*
 * Contract for a module's setting versions. It records changes, reads the latest and published
 * versions, and publishes, rolls back and deletes versions. It also reads and stores a version's
 * settings.
 */
using System.Collections;
using DotNetNuke.Entities.Modules;
using Welsatix.StructuredContent.Visualizer.Components.Repositories.Dto;

namespace Welsatix.StructuredContent.Visualizer.Components
{
    public interface IVersionManager
    {
        void TrackModuleChange(ModuleInfo module, int version);
        int GetLatestVersion(int moduleId);
        int GetPublishedVersion(int moduleId);
        void PublishVersion(int moduleId, int version);
        /// <summary>
        /// Returns the new version that holds the rolled-back settings.
        /// </summary>
        int RollBackVersion(int moduleId, int version);
        /// <summary>
        /// Unlike DeleteVersions, this takes a portal id and removes a single version.
        /// </summary>
        void DeleteVersion(int moduleId, int portalId, int version);
        Settings GetVersionSettings(int moduleId, int version, Hashtable moduleSettings = null);
        bool IsLatestVersionPublished(int moduleId);
        void AddOrUpdateVersion(int moduleId, int version, bool isPublished, Settings settings);
        void DeleteVersions(int moduleId);
        bool PreviousVersionsExist(int moduleId);
    }
}
