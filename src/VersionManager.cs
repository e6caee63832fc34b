/*
 * Keeps each module's version records, active module settings, item relationships, render-result
 * cache and cached version lookups in step as versions are tracked, published, rolled back and
 * deleted. The latest version number, the published version number and each version's settings are
 * read through the DNN DataCache under keys built from the module ID. On a cache miss they are
 * loaded from the versions repository. Publish and rollback overwrite the cached numbers directly,
 * while the other write methods clear them. Publishing and rollback copy a version's stored
 * settings into the module settings. Deleting a version also asks the remote manager to drop its
 * visualizer instance once no item related to the module still uses that ID.
 */
using System;
using System.Collections;
using System.Linq;
using DotNetNuke.Common.Utilities;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Tabs;
using DotNetNuke.Entities.Users;
using DotNetNuke.Instrumentation;
using DotNetNuke.Framework;
using Welsatix.StructuredContent.Visualizer.Components.Cache;
using Welsatix.StructuredContent.Visualizer.Components.Common;
using Welsatix.StructuredContent.Visualizer.Components.Entities;
using Welsatix.StructuredContent.Visualizer.Components.Remote;
using Welsatix.StructuredContent.Visualizer.Components.Repositories;
using Welsatix.StructuredContent.Visualizer.Components.Repositories.Dto;
using Settings = Welsatix.StructuredContent.Visualizer.Components.Repositories.Dto.Settings;

namespace Welsatix.StructuredContent.Visualizer.Components
{
    public class VersionManager : ServiceLocator<IVersionManager, VersionManager>, IVersionManager
    {
        private static readonly ILog Logger = LoggerSource.Instance.GetLogger(typeof(VersionManager));

		private readonly IRelationshipRepository _relationshipRepository;
        private readonly IVersionsRepository _versionsRepository;
        private readonly IRenderResultCacheService _renderResultCacheService;
        private readonly ISettingsRepository _settingsRepository;
        private readonly ITabChangeTracker _tabChangeTracker;
        private readonly IUserController _userController;

        private readonly IVisualizerRemoteManager _visualizerRemoteManager;

        /// <summary>
        /// The {0} slot takes the module ID, so every key for module 42 starts with
        /// "Visualizer_42_". The trailing underscore keeps module 4's prefix "Visualizer_4_" from
        /// matching module 42's keys when DeleteVersions clears by prefix.
        /// </summary>
        private const string CacheKeyPrefix = "Visualizer_{0}_";
        private const string LatestVersionCacheKey = CacheKeyPrefix + "LatestVersion";
        private const string PublishedVersionCacheKey = CacheKeyPrefix + "PublishedVersion";
        /// <summary>
        /// The {1} slot is the version, so module 42, version 3 gives
        /// "Visualizer_42_3_VersionSettings". Each version's settings are cached on their own.
        /// </summary>
        private const string VersionSettingsCacheKey = CacheKeyPrefix + "{1}_VersionSettings";

        #region Constructors

        /// <summary>
        /// Each dependency is taken once from its service locator's shared instance. Remote calls
        /// go through the retrying remote manager.
        /// </summary>
        public VersionManager()
        {
            _relationshipRepository = ServiceLocator<IRelationshipRepository, RelationshipRepository>.Instance;
            _versionsRepository = ServiceLocator<IVersionsRepository, VersionsRepository>.Instance;
            _renderResultCacheService = ServiceLocator<IRenderResultCacheService, RenderResultMemoryCacheService>.Instance;
            _settingsRepository = ServiceLocator<ISettingsRepository, SettingsRepository>.Instance;
            _tabChangeTracker = ServiceLocator<ITabChangeTracker, TabChangeTracker>.Instance;
            _userController = ServiceLocator<IUserController, UserController>.Instance;
            _visualizerRemoteManager = ServiceLocator<IVisualizerRemoteManager, VisualizerRetryRemoteManager>.Instance;
        }

        #endregion

        #region ServiceLocator Implementation

        /// <summary>
        /// Required for ServiceLocator to return an instance of this class.
        /// </summary>
        /// <returns>New instance of this class.</returns>
        protected override Func<IVersionManager> GetFactory()
        {
            return () => new VersionManager();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Records the change against the signed-in user. Anonymous users return without tracking,
        /// and the version is left in place.
        /// </summary>
        public void TrackModuleChange(ModuleInfo module, int version)
        {
			// The UserID property is -1 when the user is not authenticated; we must not call TrackModuleModification in this case.

            try
            {
                if (_userController.GetCurrentUserInfo().UserID == Null.NullInteger)
                {
                    return;
                }
                            
                _tabChangeTracker.TrackModuleModification(module, version, _userController.GetCurrentUserInfo().UserID);
            }
            catch (Exception)
            {
                // Undo the version creation if tracking the change fails.
                DeleteVersion(module.ModuleID, PortalSettings.Current.PortalId, version);

                // The exception is rethrown with its stack intact after the version has been
                // deleted, so the caller still sees the tracking failure.
                throw;
            }
        }

        /// <summary>
        /// The callback runs only on a cache miss, and its result is stored under the module's
        /// latest-version key.
        /// </summary>
        public int GetLatestVersion(int moduleId)
        {
            return GetCachedObject<int>(string.Format(LatestVersionCacheKey, moduleId),
                                        c => _versionsRepository.GetLatestVersion(moduleId));
        }

        public int GetPublishedVersion(int moduleId)
        {
            return GetCachedObject<int>(string.Format(PublishedVersionCacheKey, moduleId),
                                        c => _versionsRepository.GetPublishedVersion(moduleId));
        }

        /// <summary>
        /// Makes the version's stored settings the module's active settings and marks the version
        /// published. It then writes the version into both cached numbers instead of clearing them,
        /// so later reads skip the repository.
        /// </summary>
        public void PublishVersion(int moduleId, int version)
        {
            var versionSettings = GetVersionSettingsInternal(moduleId, version);

            _settingsRepository.SetSettings(moduleId, versionSettings);
            _versionsRepository.AddOrUpdateVersion(moduleId, version, true, versionSettings);

            SetCachedVersions(moduleId, version, version);
        }

        /// <summary>
        /// The old version is not republished. Instead a new version is created with the old
        /// version's settings and relationships and marked published. For example, with latest 5,
        /// rolling back to 2 creates version 6. Both cached numbers become 6, and the method
        /// returns 6.
        /// </summary>
        public int RollBackVersion(int moduleId, int version)
        {
            if (Logger.IsDebugEnabled)
            {
                Logger.Debug(String.Format("RollBackVersion: moduleId: {0}, versionId: {1}", moduleId, version));
            }

            var versionSettings = GetVersionSettingsInternal(moduleId, version);

            var latestVersion = GetLatestVersion(moduleId);
            var newVersion = latestVersion + 1;


            _settingsRepository.SetSettings(moduleId, versionSettings);
            _versionsRepository.AddOrUpdateVersion(moduleId, newVersion, true, versionSettings);
            CopyItemModuleRelationships(moduleId, version, newVersion);

            SetCachedVersions(moduleId, newVersion, newVersion);

            return newVersion;
        }

        /// <summary>
        /// Copies the item module relationships for all items of module <paramref name="moduleId"/> from <paramref name="version"/> to <paramref name="newVersion"/>.
        /// </summary>
        /// <param name="moduleId">Module ID of the <see cref="ModuleInfo"/> instance to get the module item relationships for.</param>
        /// <param name="version">Version to get the module item relationships for.</param>
        /// <param name="newVersion">Version to set for the existing module item relationships.</param>
        private void CopyItemModuleRelationships(int moduleId, int version, int newVersion)
        {
            // Each relationship read for the old version has its Version changed and is added
            // again under the new version. The old version's relationships are not deleted here.
            var itemModuleRelationships = _relationshipRepository.GetRelationshipsByModuleIdVersion(moduleId, version);
            foreach (var relationship in itemModuleRelationships)
            {
                relationship.Version = newVersion;

                _relationshipRepository.AddItemModuleRelationship(relationship);
            }
        }

        public void DeleteVersion(int moduleId, int portalId, int version)
        {
            if (Logger.IsDebugEnabled)
            {
                Logger.Debug(String.Format("DeleteVersion: moduleId: {0}, versionId: {1}", moduleId, version));
            }
            
            // Reads the repository rather than the settings cache, so a stale cached entry cannot
            // make a second call on an already deleted version go ahead. A null result is what
            // stops the repeat call from TrackModuleChange.
            var versionSettings = _versionsRepository.GetVersionSettings(moduleId, version);

            if (versionSettings == null)
            {
				// This routine can be called more than once if TrackModuleChange fails, causing it to call DeleteVersion from within
				// its own Exception catcher.

				// If we call it a second time, the version is already deleted; abort processing.

                return;
            }

            // Delete the version.
            _versionsRepository.DeleteVersion(moduleId, version);

            // Update settings according to what's left.
            var publishedVersion = GetPublishedVersion(moduleId);
            // The module's active settings are dropped when no published version is left or when
            // the deleted version was the published one. Otherwise the published version's
            // settings stay active.
            if (publishedVersion == Null.NullInteger || version == publishedVersion)
            {
                _settingsRepository.RemoveSettings(moduleId);
            }

            // Delete ItemModuleRelationships.
            _relationshipRepository.DeleteItemModuleRelationship(moduleId, version);

            // Delete Cache.
            _renderResultCacheService.DeleteAllRenderResult(moduleId, version);
            // Clears the deleted version's settings entry and both cached numbers, so the next
            // reads go back to the repository.
            ClearCachedVersion(moduleId, version);

            // Delete visualizer instance (on spoke).
            if (!IsVisualizerInstanceInUse(moduleId, versionSettings.VisualizerInstanceId))
            {
                _visualizerRemoteManager.DeleteVisualizerInstance(versionSettings.VisualizerInstanceId, portalId);
            }
        }

        /// <summary>
        /// The stored instance ID must be GUID text; Guid.Parse throws on anything else. The
        /// instance counts as in use when any item related to the module has that GUID as its
        /// ItemId.
        /// </summary>
        private bool IsVisualizerInstanceInUse(int moduleId, string visualizerInstanceId)
        {
            var guid = Guid.Parse(visualizerInstanceId);
            return _relationshipRepository.GetItemsByModuleId(moduleId).Any(i => i.ItemId == guid);
        }

        /// <summary>
        /// Stored version settings win. The module-settings fallback runs only when none are found
        /// for this version.
        /// </summary>
        public Settings GetVersionSettings(int moduleId, int version, Hashtable moduleSettings = null)
        {
            return GetVersionSettingsInternal(moduleId, version) ??
                   GetFromModuleSettingsAndMigrateIfNecessary(moduleId, version, moduleSettings);
        }

        /// <summary>
        /// Migration applies only to version 1 of a module whose latest version is also 1, and only
        /// when a settings hashtable is passed. Settings read from it are saved as published
        /// version 1. The method returns null in every other case, and also when the hashtable
        /// yields no settings.
        /// </summary>
        private Settings GetFromModuleSettingsAndMigrateIfNecessary(int moduleId, int version, Hashtable moduleSettings)
        {
            if (version == 1 && GetLatestVersion(moduleId) == 1 && moduleSettings != null)
            {
                var versionSettings = _settingsRepository.GetSettings(moduleSettings);
                if (versionSettings != null)
                {
                    _versionsRepository.AddOrUpdateVersion(moduleId, 1, true, versionSettings);
                }
                return versionSettings;
            }
            return null;
        }

        /// <summary>
        /// Cached per module and version. This is the lookup that GetVersionSettings,
        /// PublishVersion and RollBackVersion build on.
        /// </summary>
        public Settings GetVersionSettingsInternal(int moduleId, int version)
        {
            return GetCachedObject<Settings>(string.Format(VersionSettingsCacheKey, moduleId, version),
                                        c => _versionsRepository.GetVersionSettings(moduleId, version));
        }

        public bool IsLatestVersionPublished(int moduleId)
        {
            return GetLatestVersion(moduleId) == GetPublishedVersion(moduleId);
        }

		/// <summary>
		/// Module settings are overwritten for version 1 even when it is unpublished, so a new
		/// module has active settings from its first save. The cache for this version and both
		/// numbers is cleared afterwards.
		/// </summary>
		public void AddOrUpdateVersion(int moduleId, int version, bool isPublished, Settings settings)
        {
            _versionsRepository.AddOrUpdateVersion(moduleId, version, isPublished, settings);
            if (version == 1 || isPublished)
            {
                _settingsRepository.SetSettings(moduleId, settings);
            }
            ClearCachedVersion(moduleId, version);
        }

        /// <summary>
        /// Removes every version, the module settings and all render results for the module. Every
        /// cached entry sharing the module's key prefix is then cleared.
        /// </summary>
        public void DeleteVersions(int moduleId)
        {
            _versionsRepository.DeleteVersions(moduleId);
            _settingsRepository.RemoveSettings(moduleId);
            _renderResultCacheService.DeleteAllRenderResult(moduleId);
            DataCache.ClearCache(string.Format(CacheKeyPrefix, moduleId));
        }

        /// <summary>
        /// True when the latest version is anything but 1, or when version 1 has stored settings.
        /// For example, latest 1 with no stored version-1 settings gives false.
        /// </summary>
        public bool PreviousVersionsExist(int moduleId)
        {
            return GetLatestVersion(moduleId) != 1 || GetVersionSettingsInternal(moduleId, 1) != null;
        }

        #endregion

		#region Private Methods

        private static void SetCachedVersions(int moduleId, int latestVersion, int publishedVersion)
        {
            DataCache.SetCache(string.Format(LatestVersionCacheKey, moduleId), latestVersion);
            DataCache.SetCache(string.Format(PublishedVersionCacheKey, moduleId), publishedVersion);
        }

        /// <summary>
        /// Only this version's settings entry is cleared, together with both numbers, since any
        /// version change can shift them. Other versions' cached settings are left in place.
        /// </summary>
        private static void ClearCachedVersion(int moduleId, int version)
        {
            DataCache.ClearCache(string.Format(VersionSettingsCacheKey, moduleId, version));
            DataCache.ClearCache(string.Format(LatestVersionCacheKey, moduleId));
            DataCache.ClearCache(string.Format(PublishedVersionCacheKey, moduleId));
        }

        /// <summary>
        /// DataCache.GetCachedData returns the cached value when present. Otherwise it calls the
        /// callback with these cache arguments and caches the result, using the shared timeout and
        /// priority constants.
        /// </summary>
        private static T GetCachedObject<T>(string key, CacheItemExpiredCallback callback, params object[] parameters)
        {
            return DataCache.GetCachedData<T>(new CacheItemArgs(key, Constants.CacheTimeout, Constants.CachePriority, parameters), callback);
        }

        #endregion
    }
}
