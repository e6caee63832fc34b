/*
 * Builds a JSON export package for a module. ExportModule first checks that opt-in is enabled for
 * the module's portal, then reads the module settings and calls BuildExportInfo. BuildExportInfo
 * gathers the published version's relationship items, basic remote info for the content type and
 * visualizers, the visualizer instance, and an export token from a remote export job that is
 * polled until it finishes. The shared execution contexts decide whether the instance and token
 * are skipped, for content library exports and module clones. A disabled opt-in or any failure
 * while building returns an empty result instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DotNetNuke.Common.Utilities;
using DotNetNuke.Entities.Controllers;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Framework;
using DotNetNuke.Instrumentation;
using DotNetNuke.Services.Exceptions;
using DotNetNuke.Services.Log.EventLog;
using Welsatix.StructuredContent.Library.Components.ContentTypes;
using Welsatix.StructuredContent.Library.Components.ImportExport;
using Welsatix.StructuredContent.Library.Components.ImportExport.Remote;
using Welsatix.StructuredContent.Library.Components.ImportExport.Remote.Dto;
using Welsatix.StructuredContent.Library.Components.OptIn;
using Welsatix.StructuredContent.Library.Components.VisualizerInstances;
using Welsatix.StructuredContent.Library.Components.VisualizerInstances.Dto;
using Welsatix.StructuredContent.Library.Components.Visualizers;
using Welsatix.StructuredContent.Visualizer.Components.Common;
using Welsatix.StructuredContent.Visualizer.Components.Entities;
using Welsatix.StructuredContent.Visualizer.Components.ImportExport.Dto;
using Welsatix.StructuredContent.Visualizer.Components.Repositories;
using Welsatix.StructuredContent.Visualizer.Components.Repositories.Dto;
using Settings = Welsatix.StructuredContent.Visualizer.Components.Repositories.Dto.Settings;

namespace Welsatix.StructuredContent.Visualizer.Components.ImportExport
{
    /// <summary>
    /// Resolved through the ServiceLocator base, which creates instances with GetFactory.
    /// </summary>
    public class ExportModuleService : ServiceLocator<IExportModuleService, ExportModuleService>, IExportModuleService
    {
        private readonly ISettingsRepository _settingsRepository;
        private readonly IImportExportService _remoteImportExportService;
        private readonly IRelationshipRepository _relationshipRepository;
        private readonly IContentTypesRemoteManager _contentTypesRemoteRetryManager;
        private readonly IVisualizersRemoteManager _visualizerRemoteRetryManager;
        private readonly IImportExportExecutionContext _importExportExecutionContext;
        private readonly IVisualizerInstancesRemoteManager _visualizerInstancesRemoteRetryManager;
        private readonly IVersionManager _versionManager;
        private readonly IEventLogController _eventLogController;
        private readonly ICloneModuleExecutionContext _cloneModuleExecutionContext;
        private static readonly ILog Logger = LoggerSource.Instance.GetLogger(typeof(ExportModuleService));

        /// <summary>
        /// Each dependency is taken from its ServiceLocator instance rather than passed in, so
        /// every new service shares those instances.
        /// </summary>
        public ExportModuleService()
        {
            _relationshipRepository = ServiceLocator<IRelationshipRepository, RelationshipRepository>.Instance;
            _settingsRepository = ServiceLocator<ISettingsRepository, SettingsRepository>.Instance;
            _versionManager = ServiceLocator<IVersionManager, VersionManager>.Instance;
            _remoteImportExportService = ServiceLocator<IImportExportService, RetryImportExportService>.Instance;
            _contentTypesRemoteRetryManager = ServiceLocator<IContentTypesRemoteManager, ContentTypesRemoteRetryManager>.Instance;
            _visualizerRemoteRetryManager = ServiceLocator<IVisualizersRemoteManager, VisualizersRemoteRetryManager>.Instance;
            _importExportExecutionContext = ServiceLocator<IImportExportExecutionContext, ImportExportExecutionContext>.Instance;
            _visualizerInstancesRemoteRetryManager = ServiceLocator<IVisualizerInstancesRemoteManager, VisualizerInstancesRemoteRetryManager>.Instance;
            _eventLogController = ServiceLocator<IEventLogController, EventLogController>.Instance;
            _cloneModuleExecutionContext = ServiceLocator<ICloneModuleExecutionContext, CloneModuleExecutionContext>.Instance;
        }

        protected override Func<IExportModuleService> GetFactory()
        {
            return () => new ExportModuleService();
        }

        public string ExportModule(int moduleId)
        {
            // Null.NullInteger means no tab filter, and true skips the module cache so the newest
            // module data is read.
            var module = ServiceLocator<IModuleController, ModuleController>.Instance.GetModule(moduleId, Null.NullInteger, true);
            int portalId = module.PortalID;
            // The last modifier's user id is used as the acting user for every remote lookup
            // below.
            int userId = module.LastModifiedByUserID;
            // The check runs before settings are read and before any remote call, so a disabled
            // portal contacts no remote service.
            if (!ServiceLocator<IOptInManager, OptInManager>.Instance.IsEnabled(portalId))
            {
                if (Logger.IsInfoEnabled)
                {
                    Logger.Info(string.Format("Export for Visualizar module with id={0} not done because Optin is not enabled", moduleId));
                }

                return string.Empty;
            }

            // Settings are read outside the try, so a failure here reaches the caller instead of
            // being logged and swallowed.
            var settings = _settingsRepository.GetSettings(moduleId);

            try
            {
                var exportInfo = BuildExportInfo(moduleId, portalId, userId, settings);
                if (Logger.IsInfoEnabled)
                {
                    Logger.Info(string.Format("Exporting ExportInfo for module with id={0}:\n{1}", moduleId, exportInfo));
                }

                return Json.Serialize(exportInfo);
            }
            catch (Exception ex)
            {
                // Timeouts, missing visualizers or content types, and remote failures all end here
                // and fall through to the empty return.
                DotNetNuke.Services.Exceptions.Exceptions.LogException(ex);
            }

            return "";
        }

        private ExportInfo BuildExportInfo(int moduleId, int portalId, int userId, Settings settings)
        {
            // Only relationships of the published version are exported, not draft ones.
            int version = _versionManager.GetPublishedVersion(moduleId);
            // ToArray reads the repository once, because the array is filtered twice below and
            // also stored in the result.
            var relationships = _relationshipRepository.GetItemsByModuleIdVersion(moduleId, version).ToArray();

            // Types are matched on the enum member's name as a string, so this stays a lazy filter
            // until BuildVisualizersInfo lists it.
            var visualizerItems = relationships.Where(r => r.Type == ItemTypes.Visualizer.ToString());
            // Only the first content type relationship is used, and any others are left out of
            // ContentTypeInfo.
            var contentTypeItem = relationships.FirstOrDefault(r => r.Type == ItemTypes.ContentType.ToString());

            // Object initializer members run in the order written, so the remote export and its
            // polling finish before the instance, content type and visualizer lookups start.
            return new ExportInfo
            {
                Settings = settings,
                ExportToken = GetExportTokenIfNeeded(portalId, settings),
                VisualizerInstance = GetVisualizerInstanceIfNeeded(portalId, userId, settings.VisualizerInstanceId),
                Relationships = relationships,
                ContentTypeInfo = BuildContentTypeInfo(portalId, userId, contentTypeItem),
                VisualizersInfo = BuildVisualizersInfo(portalId, userId, visualizerItems)
            };
        }

        /// <summary>
        /// Content library exports carry no instance, so no remote call is made for them.
        /// </summary>
        private VisualizerInstance GetVisualizerInstanceIfNeeded(int portalId, int userId, string visualizerInstanceId)
        {
            return _importExportExecutionContext.GetContentLibraryExport()
                ? null
                : _visualizerInstancesRemoteRetryManager.Get(portalId, userId, visualizerInstanceId);
        }

        /// <summary>
        /// Returns null without contacting the remote service for content library exports and
        /// module clones; otherwise it starts a remote export and blocks until that export
        /// completes.
        /// </summary>
        private string GetExportTokenIfNeeded(int portalId, Settings settings)
        {
            if (_importExportExecutionContext.GetContentLibraryExport() ||
                _cloneModuleExecutionContext.GetCloneModuleContext())
            {
                return null;
            }

            // Asks the remote service to export the instance named in the settings; the returned
            // token identifies the job for CheckExport.
            var exportToken = _remoteImportExportService.Export(portalId, new ExportRequest
            {
                VisualizerInstanceId = settings.VisualizerInstanceId,
                Type = ExportType.ExportVisualizerInstances
            });

            if (Logger.IsInfoEnabled)
            {
                Logger.Info(string.Format("Remote export started with token: {0}", exportToken));
            }

            // The interval is in milliseconds because it is passed straight to Thread.Sleep.
            int checkInterval = GetImportExportCheckInterval();
            var checkExportResponse = _remoteImportExportService.CheckExport(portalId, exportToken);
            // The deadline starts after the first check, so the total wait can exceed the timeout
            // by the time that first call takes.
            var deadline = DateTime.UtcNow.AddMinutes(Constants.ImportExportTimeout);
            // A null response counts as "not finished yet", so polling goes on; it blocks the
            // calling thread until the remote side reports completion or the timeout is reached.
            while (checkExportResponse == null || !checkExportResponse.IsCompleted)
            {
                // The TimeoutException is caught in ExportModule, so a slow remote export gives an
                // empty result.
                if (DateTime.UtcNow > deadline)
                {
                    throw new TimeoutException($"Remote export with token {exportToken} did not complete within {Constants.ImportExportTimeout} minutes");
                }
                Thread.Sleep(checkInterval);
                checkExportResponse = _remoteImportExportService.CheckExport(portalId, exportToken);
            }

            // Errors reported by a finished export are only written to the event log, and the
            // token is still returned.
            LogErrorMessages("Module export error", checkExportResponse.ErrorMessages);

            if (Logger.IsInfoEnabled)
            {
                Logger.Info(string.Format("Remote export finished with token: {0}", exportToken));
            }

            return exportToken;
        }

        /// <summary>
        /// Reads the polling interval from a host setting. A missing or non-numeric value gives
        /// 2000, and "500" gives 500; a value of 0 makes the loop poll without pausing.
        /// </summary>
        private static int GetImportExportCheckInterval()
        {
            int checkInterval;
            if (!int.TryParse(HostController.Instance.GetString("StructuredContent_ImportExport_CheckInterval"),
                out checkInterval))
            {
                return 2000;
            }

            return checkInterval;
        }

        private IEnumerable<VisualizerInfo> BuildVisualizersInfo(int portalId, int userId, IEnumerable<Item> items)
        {
            // ToList runs every remote lookup now, inside ExportModule's try, so one missing
            // visualizer throws and stops the whole export.
            return items.Select(item =>
            {
                var visualizer = _visualizerRemoteRetryManager.GetBasicInfo(portalId, userId, item.ItemId.ToString());

                if (visualizer == null)
                {
                    throw new Exception(string.Format("Visualizer with id {0} doesn't exist.", item.ItemId));
                }

                return visualizer;
            }).Select(visualizer => new VisualizerInfo
            {
                VisualizerId = visualizer.Id,
                VisualizerName = visualizer.Name,
                IsSystem = visualizer.IsSystem
            }).ToList();
        }

        private ContentTypeInfo BuildContentTypeInfo(int portalId, int userId, Item relationship)
        {
            // The item id is sent as a string; a null result means the remote side has no such
            // content type.
            var contentType = _contentTypesRemoteRetryManager.GetBasicInfo(portalId, userId, relationship.ItemId.ToString());

            if (contentType == null)
            {
                throw new Exception(string.Format("Content Type with id {0} doesn't exist.", relationship.ItemId));
            }
            
            // Only the id, name and system flag are kept for the package.
            return new ContentTypeInfo
            {
                ContentTypeId = contentType.Id,
                ContentTypeName = contentType.Name,
                IsSystem = contentType.IsSystem
            };
        }

        /// <summary>
        /// Writes each message as its own ADMIN_ALERT entry titled errorType; a null list writes
        /// nothing.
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
