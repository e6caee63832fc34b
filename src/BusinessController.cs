/*
 * Acts as the module's platform-facing controller: it answers upgrade, search, versioning and
 * import/export callbacks by forwarding each one to a service obtained in the constructor. Upgrade
 * work is chosen by exact version string. Version 01.00.00 runs category registration and portal
 * cleanup, and 02.05.00 runs batched cache-key rewriting; progress is reported as a newline-joined
 * log. Search indexing, version operations and import/export hold no logic here beyond delegation,
 * so their behaviour lives in the resolved managers. The only step that depends on the request is
 * version deletion, which takes the portal from the current portal settings.
 */
namespace Welsatix.StructuredContent.Visualizer.Components
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Web;
    using DotNetNuke.Entities.Modules;
    using DotNetNuke.Entities.Portals;
    using DotNetNuke.Entities.Users;
    using DotNetNuke.Framework;
    using DotNetNuke.Services.Search.Entities;
    using Welsatix.StructuredContent.Visualizer.Components.Repositories;
    using DotNetNuke.Services.Exceptions;
    using Library.Components;
    using Library.Components.Notifier;
    using Library.Components.Notifier.Dto;
    using Welsatix.StructuredContent.Visualizer.Components.ImportExport;

    /// <summary>
    /// Visualizer Business Controller.
    /// </summary>
    public class BusinessController : ModuleSearchBase, IUpgradeable, IVersionable, IPortable
    {
        private readonly IVisualizerDesktopModuleManager _desktopModuleManager;
        private readonly IPortalController _portalController;
        private readonly ISettingService _settingService;
        private readonly IRenderResultRepository _renderResultRepository;
        private readonly IVisualizerSearchManager _visualizerSearchManager;
        private readonly IVersionManager _versionManager;
        private readonly IExportModuleService _exportModuleService;
        private readonly IImportModuleService _importModuleService;
        
        /// <summary>
        /// Initializes a new instance of the <see cref="BusinessController"/> class.
        /// </summary>
        public BusinessController()
        {
            // Dependencies are resolved from the service locator at construction and kept for the
            // controller's lifetime; each callback below uses one of them.
            this._desktopModuleManager = ServiceLocator<IVisualizerDesktopModuleManager, VisualizerDesktopModuleManager>.Instance;
            this._portalController = ServiceLocator<IPortalController, PortalController>.Instance;
            this._settingService = ServiceLocator<ISettingService, SettingService>.Instance;
            this._renderResultRepository = ServiceLocator<IRenderResultRepository, RenderResultRepository>.Instance;
            this._visualizerSearchManager = ServiceLocator<IVisualizerSearchManager, VisualizerSearchManager>.Instance;
            this._versionManager = ServiceLocator<IVersionManager, VersionManager>.Instance;
            this._exportModuleService = ServiceLocator<IExportModuleService, ExportModuleService>.Instance;
            this._importModuleService = ServiceLocator<IImportModuleService, ImportModuleService>.Instance;
        }

        /// <summary>
        /// Performs a Module Upgrade
        /// </summary>
        /// <param name="version">The current version of the Module.</param>
        /// <returns>
        /// A string with the upgrade log message.
        /// </returns>
        public string UpgradeModule(string version)
        {
            try
            {
                var message = string.Empty;

                // Versions are matched exactly; any version without a case, such as 01.01.00, does
                // nothing and returns an empty log.
                switch (version)
                {
                    case "01.00.00":
                        this._desktopModuleManager.AddVisualizerToRecommendedModuleCategory();
                        message += "Added Structured Content Visualizer to the Recommended Category." + Environment.NewLine;
                        // Runs after the category step and drops the module only from portals
                        // whose Structured Content setting is off.
                        this.RemoveVisualizerModuleFromPortals();
                        message += "Removed Structured Content Visualizer from Portals where Structured Content is not enabled." + Environment.NewLine;
                        break;
                    case "02.05.00":
                        message += "Upgrading rendering cache keys" + Environment.NewLine;
                        this.UpdateCacheKeys();
                        message += "Rendering cache keys upgraded" + Environment.NewLine;
                        break;
                }

                return message;
            }
            catch (Exception ex)
            {
                // A failure in either upgrade path is logged and turned into a "Failed:" log line
                // instead of propagating, so the remaining steps of that case are skipped.
                DotNetNuke.Services.Exceptions.Exceptions.LogException(ex);
                return "Failed: " + ex.Message;
            }
        }

        private void UpdateCacheKeys()
        {
            // Upper bound of rows the repository is asked to rewrite per call.
            const int batchSize = 1000;
            int affectedRows;

            // Repeats until a batch touches fewer rows than requested: with 2,500 keys to update
            // the calls return 1000, 1000, 500 and stop; with exactly 1000 a final call returning
            // 0 ends the loop.
            do
            {
                affectedRows = this._renderResultRepository.UpdateCacheKeyBatch(batchSize);
            }
            while (affectedRows >= batchSize);
        }

        private void RemoveVisualizerModuleFromPortals()
        {
            var portals = this._portalController.GetPortals();
            foreach (PortalInfo portal in portals)
            {
                // Each portal is checked on its own, so portals with Structured Content enabled
                // keep the module.
                if (!this._settingService.IsStructuredContentEnabled(portal.PortalID))
                {
                    this._desktopModuleManager.RemoveVisualizerModuleFromPortal(portal.PortalID);                    
                }
            }
        }

        #region Implementation of Search Providers

        public override IList<SearchDocument> GetModifiedSearchDocuments(ModuleInfo moduleInfo, DateTime beginDateUtc)
        {
            // No documents are built here; the search manager decides which content changed after
            // beginDateUtc.
            return this._visualizerSearchManager.GetModifiedSearchDocuments(moduleInfo, beginDateUtc);
        }

        #endregion Implementation of Search Providers

        #region Implementation of IVersionable
        public void DeleteVersion(int moduleId, int version)
        {
            // Unlike the other version callbacks, the portal id comes from the current request's
            // portal settings rather than from a parameter, so deletion depends on a portal
            // context being available.
            this._versionManager.DeleteVersion(moduleId, PortalSettings.Current.PortalId, version);
        }

        public int GetLatestVersion(int moduleId)
        {
            return this._versionManager.GetLatestVersion(moduleId);
        }

        /// <summary>
        /// The version manager tracks published and latest versions separately; ListController
        /// reads the published one outside edit mode and the latest one in edit mode.
        /// </summary>
        public int GetPublishedVersion(int moduleId)
        {
            return this._versionManager.GetPublishedVersion(moduleId);
        }

        public void PublishVersion(int moduleId, int version)
        {
            this._versionManager.PublishVersion(moduleId, version);
        }

        public int RollBackVersion(int moduleId, int version)
        {
            return this._versionManager.RollBackVersion(moduleId, version);
        }

        #endregion Implementation of IVersionable

        #region Implementation of IPortable

        /// <summary>
        /// Export Module
        /// </summary>
        /// <param name="moduleId">The module id.</param>
        /// <returns>
        /// Content to be exported.
        /// </returns>
        public string ExportModule(int moduleId)
        {
           // The export service produces the whole exported string; ImportModule is its
           // counterpart and receives that content together with the version and user id.
           return this._exportModuleService.ExportModule(moduleId);
        }

        /// <summary>
        /// Import module content.
        /// </summary>
        /// <param name="moduleId">The module id.</param>
        /// <param name="content">The content.</param>
        /// <param name="version">The version.</param>
        /// <param name="userId">The user identifier.</param>
        public void ImportModule(int moduleId, string content, string version, int userId)
        {
            this._importModuleService.ImportModule(moduleId, content, version, userId);
        }

        #endregion Implementation of IPortable
    }
}
