/*
 * Imports a Visualizer module from exported JSON. ImportModule checks the opt-in, the application
 * SKU and the content, then builds a list of id replacements that map exported system content
 * types and visualizers to their same-named counterparts on the target portal. Unless a
 * content-library import is running, it also runs the remote content import, polling until it
 * finishes, and upserts the module's visualizer instance. That step adds the instance id remapping
 * to the shared replacement list and rewrites the settings. Last, it rebuilds the published
 * version: it clears the old relationships, stores the settings, invalidates cached renders and
 * re-adds each exported relationship with remapped ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DotNetNuke.Application;
using DotNetNuke.Common.Utilities;
using DotNetNuke.Entities.Controllers;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Framework;
using DotNetNuke.Instrumentation;
using DotNetNuke.Services.Log.EventLog;
using Welsatix.StructuredContent.Library.Components.ContentTypes;
using Welsatix.StructuredContent.Library.Components.ContentTypes.Dto;
using Welsatix.StructuredContent.Library.Components.ImportExport;
using Welsatix.StructuredContent.Library.Components.ImportExport.Remote;
using Welsatix.StructuredContent.Library.Components.ImportExport.Remote.Dto;
using Welsatix.StructuredContent.Library.Components.OptIn;
using Welsatix.StructuredContent.Library.Components.VisualizerInstances;
using Welsatix.StructuredContent.Library.Components.VisualizerInstances.Dto;
using Welsatix.StructuredContent.Library.Components.Visualizers;
using Welsatix.StructuredContent.Library.Components.Visualizers.Dto;
using Welsatix.StructuredContent.Visualizer.Components.Cache;
using Welsatix.StructuredContent.Visualizer.Components.Common;
using Welsatix.StructuredContent.Visualizer.Components.Entities;
using Welsatix.StructuredContent.Visualizer.Components.ImportExport.Dto;
using Welsatix.StructuredContent.Visualizer.Components.Repositories;
using Welsatix.StructuredContent.Visualizer.Components.Repositories.Dto;

namespace Welsatix.StructuredContent.Visualizer.Components.ImportExport
{
    /// <summary>
    /// Performs import of Visualizer modules.
    /// </summary>
    public class ImportModuleService : ServiceLocator<IImportModuleService, ImportModuleService>, IImportModuleService
    {
        private readonly IImportExportService _remoteImportExportService;
        private readonly IVersionManager _versionManager;
        /// <summary>
        /// Its GetContentLibraryImport flag decides whether the remote content import and the
        /// visualizer instance upsert run, or only the module configuration is imported.
        /// </summary>
        private readonly IImportExportExecutionContext _importExportExecutionContext;
        private readonly IRelationshipRepository _relationshipRepository;
        private readonly IContentTypesRemoteManager _contentTypesRemoteRetryManager;
        private readonly IVisualizersRemoteManager _visualizerRemoteRetryManager;
        private readonly IVisualizerInstancesRemoteManager _visualizerInstancesRemoteRetryManager;
        private readonly IVisualizerSearchManager _visualizerSearchManager;
        private readonly IRenderResultCacheService _renderResultCacheService;
        private readonly IEventLogController _eventLogController;
        /// <summary>
        /// While a module is being cloned, this context makes ImportLiquidContent return without
        /// calling the remote import.
        /// </summary>
        private readonly ICloneModuleExecutionContext _cloneModuleExecutionContext;

        private static readonly ILog Logger = LoggerSource.Instance.GetLogger(typeof(ImportModuleService));

        /// <summary>
        /// Every dependency is resolved through ServiceLocator's Instance for the default
        /// implementation named in each call, so tests can swap them through ServiceLocator.
        /// </summary>
        public ImportModuleService()
        {
            _remoteImportExportService = ServiceLocator<IImportExportService, RetryImportExportService>.Instance;
            _versionManager = ServiceLocator<IVersionManager, VersionManager>.Instance;
            _importExportExecutionContext = ServiceLocator<IImportExportExecutionContext, ImportExportExecutionContext>.Instance;
            _relationshipRepository = ServiceLocator<IRelationshipRepository, RelationshipRepository>.Instance;
            _contentTypesRemoteRetryManager = ServiceLocator<IContentTypesRemoteManager, ContentTypesRemoteRetryManager>.Instance;
            _visualizerRemoteRetryManager = ServiceLocator<IVisualizersRemoteManager, VisualizersRemoteRetryManager>.Instance;
            _visualizerInstancesRemoteRetryManager = ServiceLocator<IVisualizerInstancesRemoteManager, VisualizerInstancesRemoteRetryManager>.Instance;
            _renderResultCacheService = ServiceLocator<IRenderResultCacheService, RenderResultMemoryCacheService>.Instance;
            _visualizerSearchManager = ServiceLocator<IVisualizerSearchManager, VisualizerSearchManager>.Instance;
            _eventLogController = ServiceLocator<IEventLogController, EventLogController>.Instance;
            _cloneModuleExecutionContext = ServiceLocator<ICloneModuleExecutionContext, CloneModuleExecutionContext>.Instance;
        }

        /// <summary>
        /// ServiceLocator calls this factory to create the shared Instance of the service.
        /// </summary>
        protected override Func<IImportModuleService> GetFactory()
        {
            return () => new ImportModuleService();
        }

        /// <summary>
        /// Returns silently, importing nothing, when the portal has not opted in, when the SKU is
        /// "DNN" or when the content is null or empty. The steps run in a fixed order. Replacements
        /// are built first. The upsert then adds the visualizer instance remapping and sets
        /// Settings.VisualizerInstanceId. ImportModuleConfiguration comes last, so the
        /// relationships it writes use every replacement.
        /// </summary>
        public void ImportModule(int moduleId, string content, string version, int userId)
        {
            // The third argument of GetModule makes the lookup bypass the module cache; the tab id
            // is left unset.
            var portalId = ModuleController.Instance.GetModule(moduleId, Null.NullInteger, true).PortalID;
            if (!OptInManager.Instance.IsEnabled(portalId))
            {
                if (Logger.IsInfoEnabled)
                {
                    Logger.Info($"Import for Visualizar module with id={moduleId} not done because Optin is not enabled");
                }
                return;
            }

            if (DotNetNukeContext.Current.Application.SKU == "DNN")
                return;

            if (string.IsNullOrEmpty(content))
            {
                return;
            }

            // The payload is trusted to match ExportInfo; later steps read Settings and
            // Relationships from it.
            var exportedInfo = Json.Deserialize<ExportInfo>(content);
            // The IsInfoEnabled guards keep the costly ToString joins from running when info
            // logging is off.
            if (Logger.IsInfoEnabled)
            {
                Logger.Info($"Importing ExportInfo for module with id={moduleId}:\n{exportedInfo}");
            }

            // ToList makes a concrete List, because ImportModuleUpsertVisualizer appends the
            // visualizer instance remapping to it.
            var replacements = GetReplacements(portalId, userId, exportedInfo).ToList();
            if (Logger.IsInfoEnabled)
            {
                Logger.Info($"Replacement:\n{string.Join(";", replacements.Select(x => x.ToString()))}");
            }

            // During a content-library import the remote content and the visualizer instance are
            // assumed to be handled elsewhere, so only the settings and relationships below are
            // imported, with the settings kept as exported.
            if (!_importExportExecutionContext.GetContentLibraryImport())
            {
                ImportLiquidContent(portalId, exportedInfo);
                exportedInfo.Settings = ImportModuleUpsertVisualizer(moduleId, portalId, userId, exportedInfo, replacements);
                if (Logger.IsInfoEnabled)
                {
                    Logger.Info($"After replacing ids: Importing ExportInfo for module with id={moduleId}:\n{exportedInfo}");
                }
            }
            // Runs on both paths and uses whatever replacements exist by this point.
            ImportModuleConfiguration(portalId, moduleId, exportedInfo, replacements);
        }

        /// <summary>
        /// Reuses the module's published version number instead of creating a new one. The import
        /// overwrites that version in place and returns its number for the relationship rows.
        /// </summary>
        private int GetAndPrepareCurrentVersion(int moduleId, Repositories.Dto.Settings settings)
        {
            var version = _versionManager.GetPublishedVersion(moduleId);
            // Old links are removed first, so the exported relationships fully replace them
            // instead of adding duplicates.
            _relationshipRepository.DeleteItemModuleRelationship(moduleId, version);
            _versionManager.AddOrUpdateVersion(moduleId, version, true, settings);
            // Cached renders for this version would still show the old configuration, so they are
            // all dropped.
            _renderResultCacheService.InvalidateAllRenderResult(moduleId, version);
            return version;
        }

        /// <summary>
        /// Writes one relationship per exported item, tied to the given module version. The item's
        /// type comes from the export, and its type label comes from the settings' VisualizerType.
        /// Its id is remapped through the replacements.
        /// </summary>
        private void ImportRelationships(
            int portalId,
            int moduleId,
            int version,
            ExportInfo exportedInfo,
            IEnumerable<ImportSystemItemReplaceInfo> replacements)
        {
            foreach (var relationship in exportedInfo.Relationships)
            {
                // The remapped id has to parse as a Guid, or the Guid constructor throws and the
                // loop stops part way.
                var newRelationShip = new Relationship()
                {
                    ModuleId = moduleId,
                    Version = version,
                    Type = relationship.Type,
                    VisualizerInstanceType = exportedInfo.Settings.VisualizerType.ToString(),
                    ItemId = new Guid(GetValidId(relationship.ItemId.ToString(), relationship.Type, replacements))
                };
                _relationshipRepository.AddItemModuleRelationship(newRelationShip);
                // Each new link also drops that item's cached render and deletes its search
                // documents for the portal.
                _renderResultCacheService.InvalidateRenderResult(newRelationShip);
                _visualizerSearchManager.DeleteSearchDocuments(portalId, newRelationShip);
                if (Logger.IsInfoEnabled)
                {
                    Logger.Info($"Imported relationship for module id={moduleId}: {newRelationShip}");
                }
            }
        }

        /// <summary>
        /// Returns null or empty ids unchanged. Otherwise the first replacement whose OldId and
        /// Type both match supplies NewId. For example, type "Visualizer" and id A with a
        /// replacement A→B of type Visualizer gives B, while the same id under another type stays
        /// A.
        /// </summary>
        private string GetValidId(string id, string type, IEnumerable<ImportSystemItemReplaceInfo> replacements)
        {
            if (string.IsNullOrEmpty(id))
            {
                return id;
            }
            var replacement = replacements.FirstOrDefault(r => r.OldId == id && r.Type == type);
            return replacement != null ? replacement.NewId : id;
        }

        /// <summary>
        /// Settings have to be stored, and the old links cleared, before the exported relationships
        /// are added for the same version.
        /// </summary>
        private void ImportModuleConfiguration(
            int portalId,
            int moduleId,
            ExportInfo exportedInfo,
            IEnumerable<ImportSystemItemReplaceInfo> replacements)
        {
            var currentVersion = GetAndPrepareCurrentVersion(moduleId, exportedInfo.Settings);
            ImportRelationships(portalId, moduleId, currentVersion, exportedInfo, replacements);
        }

        /// <summary>
        /// Collects only valid replacements: at most one for the content type and at most one per
        /// exported visualizer. Non-system or unmatched items add nothing.
        /// </summary>
        private IEnumerable<ImportSystemItemReplaceInfo> GetReplacements(int portalId, int userId, ExportInfo exportedInfo)
        {
            var result = new List<ImportSystemItemReplaceInfo>();
            var contentTypeReplacementInfo = GetContentTypeReplacementIfNeeded(portalId, userId, exportedInfo.ContentTypeInfo);
            if (contentTypeReplacementInfo.ValidReplacement)
            {
                result.Add(contentTypeReplacementInfo);
            }
            // A null or empty visualizer list adds no visualizer replacements.
            if (exportedInfo.VisualizersInfo != null && exportedInfo.VisualizersInfo.Any())
            {
                var visualizerReplacements = GetVisualizersReplacementIfNeeded(portalId, userId, exportedInfo.VisualizersInfo);
                result.AddRange(visualizerReplacements.Where(vr => vr.ValidReplacement));
            }
            return result;
        }

        /// <summary>
        /// Returns a lazy sequence, so the remote lookups run when GetReplacements enumerates it
        /// through Where and AddRange.
        /// </summary>
        private IEnumerable<ImportSystemItemReplaceInfo> GetVisualizersReplacementIfNeeded(int portalId, int userId, IEnumerable<VisualizerInfo> visualizersInfo)
        {
            return visualizersInfo.Select(vi => GetVisualizerReplacementIfNeeded(portalId, userId, vi));
        }

        /// <summary>
        /// Only system visualizers are remapped. The target portal is searched by visualizer name.
        /// If none is found, or it already has the exported id, no remapping is needed. Example:
        /// exported system visualizer "Grid" with id A, where the portal's "Grid" has id B, gives a
        /// valid A→B replacement.
        /// </summary>
        private ImportSystemItemReplaceInfo GetVisualizerReplacementIfNeeded(int portalId, int userId, VisualizerInfo visualizerInfo)
        {
            if (visualizerInfo == null || !visualizerInfo.IsSystem)
            {
                return new ImportSystemItemReplaceInfo() { ValidReplacement = false };
            }
            var visualizerBasicInfo = _visualizerRemoteRetryManager.GetBasicInfoByName(portalId, userId, visualizerInfo.VisualizerName);
            if (visualizerBasicInfo == null || visualizerBasicInfo.Id == visualizerInfo.VisualizerId)
            {
                return new ImportSystemItemReplaceInfo() { ValidReplacement = false };
            }
            return new ImportSystemItemReplaceInfo()
            {
                ValidReplacement = true,
                NewId = visualizerBasicInfo.Id,
                OldId = visualizerInfo.VisualizerId,
                Type = ItemTypes.Visualizer.ToString()
            };
        }

        /// <summary>
        /// Works like the visualizer lookup, for the single exported content type. Only a system
        /// type whose same-named type on the target portal has a different id gives a valid
        /// replacement of type ContentType.
        /// </summary>
        private ImportSystemItemReplaceInfo GetContentTypeReplacementIfNeeded(int portalId, int userId, ContentTypeInfo contentTypeInfo)
        {
            if (contentTypeInfo == null || !contentTypeInfo.IsSystem)
            {
                return new ImportSystemItemReplaceInfo() { ValidReplacement = false };
            }
            var contentTypeBasicInfo = _contentTypesRemoteRetryManager.GetBasicInfoByName(portalId, userId, contentTypeInfo.ContentTypeName);
            if (contentTypeBasicInfo == null || contentTypeBasicInfo.Id == contentTypeInfo.ContentTypeId)
            {
                return new ImportSystemItemReplaceInfo() { ValidReplacement = false };
            }
            return new ImportSystemItemReplaceInfo()
            {
                ValidReplacement = true,
                NewId = contentTypeBasicInfo.Id,
                OldId = contentTypeInfo.ContentTypeId,
                Type = ItemTypes.ContentType.ToString()
            };
        }

        /// <summary>
        /// Builds an upsert request from the exported instance, with the visualizer and
        /// details-visualizer ids remapped. The request goes to the instance the module already
        /// links to, if there is one. The method then records the old-to-new instance id remapping
        /// and copies the new id, type and filtering flag into the settings it returns. It throws
        /// when the export has no instance configuration.
        /// </summary>
        private Repositories.Dto.Settings ImportModuleUpsertVisualizer(
            int moduleId,
            int portalId,
            int userId,
            ExportInfo exportedInfo,
            List<ImportSystemItemReplaceInfo> replacements)
        {
            var exportedVisualizerInstance = exportedInfo.VisualizerInstance;
            if (exportedVisualizerInstance == null)
            {
                throw new Exception("There is no visualizer instance configuration associated with the import.");
            }

            // Content item ids, the query, paging and referenced items are passed through as
            // exported; only the two visualizer ids are remapped.
            var upsertRequest = new VisualizerInstanceCreation()
            {
                ContentItemIds = exportedVisualizerInstance.ContentItemIds,
                ContentItemQuery = exportedVisualizerInstance.ContentItemQuery,
                DetailsVisualizerId = GetValidId(exportedVisualizerInstance.DetailsVisualizerId, ItemTypes.Visualizer.ToString(), replacements),
                DynamicFilteringEnabled = exportedVisualizerInstance.DynamicFilteringEnabled,
                PagingEnabled = exportedVisualizerInstance.PagingEnabled,
                ReferencedContentItemIds = exportedVisualizerInstance.ReferencedContentItemIds,
                Type = exportedVisualizerInstance.Type,
                VisualizerId = GetValidId(exportedVisualizerInstance.VisualizerId, ItemTypes.Visualizer.ToString(), replacements)
            };

            // Read before ImportModuleConfiguration deletes the published version's relationships;
            // otherwise the existing instance link would already be gone.
            var previousVisualizerInstanceId = GetPreviousVisualizerInstanceId(moduleId);

            // Null as the previous id lets the upsert create a new instance; the returned instance
            // supplies the id used below.
            var visualizerInstance = _visualizerInstancesRemoteRetryManager.Upsert(portalId, userId, previousVisualizerInstanceId, upsertRequest);

            // The stored links are deleted and re-added from the export, so the exported instance
            // link is remapped to the upserted instance, whether it was created or updated.
            var replacement = GetReplacementForNewVisualizerInstance(visualizerInstance.Id, exportedInfo.Relationships);
            if (replacement.ValidReplacement)
            {
                replacements.Add(replacement);
            }

            // These values overwrite the exported settings, so the stored version points at the
            // upserted instance and its type and filtering match it.
            exportedInfo.Settings.VisualizerInstanceId = visualizerInstance.Id;
            exportedInfo.Settings.VisualizerType = exportedVisualizerInstance.Type;
            exportedInfo.Settings.DynamicFilteringEnabled = exportedVisualizerInstance.DynamicFilteringEnabled;
            return exportedInfo.Settings;
        }

        /// <summary>
        /// Takes the first exported relationship of type VisualizerInstance as the old id. With no
        /// such relationship the result is marked invalid and the new id is not used.
        /// </summary>
        private ImportSystemItemReplaceInfo GetReplacementForNewVisualizerInstance(string newId, IEnumerable<Item> relationships)
        {
            var visualizerInstanceRelationShip = relationships.FirstOrDefault(i => i.Type == ItemTypes.VisualizerInstance.ToString());
            return new ImportSystemItemReplaceInfo()
            {
                NewId = newId,
                OldId = visualizerInstanceRelationShip != null ? visualizerInstanceRelationShip.ItemId.ToString() : null,
                ValidReplacement = visualizerInstanceRelationShip != null,
                Type = ItemTypes.VisualizerInstance.ToString()
            };
        }

        /// <summary>
        /// Returns the item id of the first stored relationship of type VisualizerInstance for the
        /// module, or null when there is none.
        /// </summary>
        private string GetPreviousVisualizerInstanceId(int moduleId)
        {
            var item = _relationshipRepository
                .GetItemsByModuleId(moduleId)
                .FirstOrDefault(i => i.Type == ItemTypes.VisualizerInstance.ToString());
            return item == null ? null : item.ItemId.ToString();
        }

        /// <summary>
        /// Skipped while cloning a module. Otherwise it blocks the calling thread, polling until
        /// the remote import reports completion; a process that has not completed within the
        /// timeout fails the import.
        /// </summary>
        private void ImportLiquidContent(int portalId, ExportInfo exportedInfo)
        {
            if (_cloneModuleExecutionContext.GetCloneModuleContext())
            {
                return;
            }
            // OverwriteCollisions is set, so content already on the target portal that collides
            // with the export is overwritten.
            var importToken = _remoteImportExportService
                .Import(portalId, new ImportRequest()
                {
                    ExportToken = exportedInfo.ExportToken,
                    OverwriteCollisions = true
                });
            if (Logger.IsInfoEnabled)
            {
                Logger.Info($"Remote import started with token: {importToken}");
            }
            // The first status check happens before the deadline is set, so the timeout counts
            // from after that check. A null status is treated as not completed, and polling
            // continues.
            var interval = GetImportExportCheckInterval();
            var importProcess = _remoteImportExportService.CheckImport(portalId, importToken);
            var deadline = DateTime.UtcNow.AddMinutes(Constants.ImportExportTimeout);
            while (importProcess == null || !importProcess.IsCompleted)
            {
                if (DateTime.UtcNow > deadline)
                {
                    throw new TimeoutException($"Remote import with token {importToken} did not complete within {Constants.ImportExportTimeout} minutes");
                }
                Thread.Sleep(interval);
                importProcess = _remoteImportExportService.CheckImport(portalId, importToken);
            }
            // Runs only after completion; any errors the remote import reports are written to the
            // event log, and the import continues.
            LogErrorMessages("Module import error", importProcess.ErrorMessages);
            if (Logger.IsInfoEnabled)
            {
                Logger.Info($"Remote import finished with token: {importToken}");
            }
        }

        /// <summary>
        /// Reads the polling interval in milliseconds from the host setting. An integer that parses
        /// is used as is.
        /// </summary>
        private static int GetImportExportCheckInterval()
        {
            int result;
            if (!int.TryParse(HostController.Instance.GetString("StructuredContent_ImportExport_CheckInterval"), out result))
            {
                return 2000; // if not specified or wrong format, we add a 2 seconds interval check
            }
            return result;
        }

        /// <summary>
        /// A null list logs nothing; otherwise each message becomes its own admin-alert event log
        /// entry under the given type.
        /// </summary>
        private void LogErrorMessages(string errorType, List<string> errorMessages)
        {
            if (errorMessages == null)
            {
                return;
            }

            foreach (var errorMessage in errorMessages)
            {
                _eventLogController.AddLog(errorType, errorMessage, EventLogController.EventLogType.ADMIN_ALERT);
            }
        }
    }
}
