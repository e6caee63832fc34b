/*
 * Tracks numbered versions of a visualizer module, each with a published flag and its Settings
 * serialized as JSON. One procedure both adds and updates a version, and separate procedures
 * return the latest and the published version numbers. Versions can be deleted one at a time or
 * all at once for a module.
 */
using System;
using DotNetNuke.Framework;
using DotNetNuke.Common.Utilities;
using DotNetNuke.Data;
using Welsatix.StructuredContent.Visualizer.Components.Repositories.Dto;

namespace Welsatix.StructuredContent.Visualizer.Components.Repositories
{
    public class VersionsRepository : ServiceLocator<IVersionsRepository, VersionsRepository>, IVersionsRepository
    {
        private readonly DataProvider _dataProvider;

        public VersionsRepository()
        {
            _dataProvider = DataProvider.Instance();
        }

        public Settings GetVersionSettings(int moduleId, int version)
        {
            // The settings column comes back as a raw JSON string.
            var settings = _dataProvider.ExecuteScalar<string>("StructuredContent_Visualizers_Versions_GetSettings", moduleId, version);

            // A null scalar gives null settings without deserializing; any string that is returned
            // is deserialized into Settings.
            return settings == null ? null : Json.Deserialize<Settings>(settings);
        }

        public void AddOrUpdateVersion(int moduleId, int version, bool isPublished, Settings settings)
        {
            // A single procedure handles both insert and update for the (moduleId, version) pair,
            // and null settings are written as an empty string.
            _dataProvider.ExecuteNonQuery("StructuredContent_Visualizers_Versions_AddOrUpdate",
                moduleId, 
                version, 
                isPublished,
                settings == null ? "" : Json.Serialize(settings)
                );
        }

        public int GetLatestVersion(int moduleId)
        {
            // The version number is read as an int scalar from the procedure.
            return _dataProvider.ExecuteScalar<int>("StructuredContent_Visualizers_GetLatestVersion", moduleId);
        }

        public int GetPublishedVersion(int moduleId)
        {
            // Same as GetLatestVersion, but through the procedure for the published version.
            return _dataProvider.ExecuteScalar<int>("StructuredContent_Visualizers_GetPublishedVersion", moduleId);
        }

        protected override Func<IVersionsRepository> GetFactory()
        {
            return () => new VersionsRepository();
        }

        /// <summary>
        /// Removes one version row; DeleteVersions below removes every version of the module.
        /// </summary>
        public void DeleteVersion(int moduleId, int version)
        {
            _dataProvider.ExecuteNonQuery("StructuredContent_Visualizers_Versions_Delete_ByModuleIdVersion", moduleId, version);
        }

        public void DeleteVersions(int moduleId)
        {
            _dataProvider.ExecuteNonQuery("StructuredContent_Visualizers_Versions_Delete_ByModuleId", moduleId);
        }
    }
}
