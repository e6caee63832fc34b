/*
 * Renders a module's visualizer content and keeps versioned module settings in step with a
 * relationship store and a remote visualizer service. Each render method builds a cache key from
 * the module id, the version and variant fields. A valid cached entry is deserialized from JSON;
 * otherwise the remote manager is called inside ExecuteAndHandleExceptions, which caches the fresh
 * result or falls back to the stale cached copy on HTTP failures. SetSettings chooses whether to
 * overwrite the latest version or create the next one. UpdateModule then writes the version,
 * rebuilds the relationship rows, tracks the change and clears the tab cache. Deletion removes
 * relationship rows and versions before the remote instances are deleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web;
using DotNetNuke.Collections;
using DotNetNuke.Common;
using DotNetNuke.Common.Utilities;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Tabs;
using DotNetNuke.Framework;
using DotNetNuke.Instrumentation;
using DotNetNuke.Services.Exceptions;
using Welsatix.StructuredContent.Visualizer.Components.Cache;
using Welsatix.StructuredContent.Visualizer.Components.Cache.Dto;
using Welsatix.StructuredContent.Visualizer.Components.Entities;
using Welsatix.StructuredContent.Visualizer.Components.Exceptions;
using Welsatix.StructuredContent.Visualizer.Components.Remote;
using Welsatix.StructuredContent.Library.Components.Notifier;
using Welsatix.StructuredContent.Library.Components.Notifier.Dto;
using Welsatix.StructuredContent.Visualizer.Components.Repositories;
using Welsatix.StructuredContent.Visualizer.Components.Repositories.Dto;
using Welsatix.StructuredContent.Visualizer.Components.UrlProvider;
using System.Net.Http;
using Welsatix.StructuredContent.Library.Components.VisualizerInstances.Dto;
using VisualizerType = Welsatix.StructuredContent.Library.Components.VisualizerInstances.Dto.VisualizerType;

namespace Welsatix.StructuredContent.Visualizer.Components
{
    /// <summary>
    /// Instances come from the DNN ServiceLocator base, which uses GetFactory at the end of the
    /// class to build one with the parameterless constructor.
    /// </summary>
    public class VisualizerManager : ServiceLocator<IVisualizerManager, VisualizerManager>, IVisualizerManager
    {
        /// <summary>
        /// Each collaborator is resolved once in the constructor from its own ServiceLocator and is
        /// never reassigned.
        /// </summary>
        private readonly IRenderResultCacheService _renderResultCacheService;
        private readonly IRelationshipRepository _relationshipRepository;
        private readonly IVisualizerRemoteManager _visualizerRemoteManager;
        private readonly IUrlProviderController _urlProviderController;
        private readonly IVersionManager _versionManager;
        private readonly ITabWorkflowSettings _tabWorkflowSettings;


        /// <summary>
        /// The defaults are an in-memory render cache and a retrying remote manager.
        /// </summary>
        public VisualizerManager()
        {
            _renderResultCacheService = ServiceLocator<IRenderResultCacheService, RenderResultMemoryCacheService>.Instance;
            _relationshipRepository = ServiceLocator<IRelationshipRepository, RelationshipRepository>.Instance;
            _visualizerRemoteManager = ServiceLocator<IVisualizerRemoteManager, VisualizerRetryRemoteManager>.Instance;
            _urlProviderController = ServiceLocator<IUrlProviderController, UrlProviderController>.Instance;
            _versionManager = ServiceLocator<IVersionManager, VersionManager>.Instance;
            _tabWorkflowSettings = ServiceLocator<ITabWorkflowSettings, TabWorkflowSettings>.Instance;
        }

        /// <summary>
        /// The cache key holds only module id and version, so every language and currentPageUrl
        /// shares one entry. For example, module 12 at version 3 always maps to key (12, 3).
        /// </summary>
        public RenderResult Render(ModuleInfo moduleInfo, int version, Repositories.Dto.Settings settings, string language, string currentPageUrl)
        {
            var moduleId = moduleInfo.ModuleID;
            var portalId = moduleInfo.OwnerPortalID;
            var cacheKey = new CacheKey(moduleId, version);

            // An entry that is not Valid is still kept, because its serialized result is the
            // fallback handed to ExecuteAndHandleExceptions.
            var renderResultCached = _renderResultCacheService.GetRenderResult(cacheKey);

            if (renderResultCached != null && renderResultCached.Valid)
            {
                return Json.Deserialize<RenderResult>(renderResultCached.RenderResult);
            }

            // On a miss or an invalid entry, the remote call runs through the shared handler,
            // which may still return the stale cached copy.
            return ExecuteAndHandleExceptions(
                renderResultCached,
                moduleId,
                portalId,
                version,
                () =>
                {
                    // settings is dereferenced here, so a null settings fails inside the handler
                    // rather than returning null.
                    var renderResult = _visualizerRemoteManager.Render(settings.VisualizerInstanceId, language,
                        currentPageUrl, portalId);

                    // The result is cached only after a successful remote call, so a failure
                    // leaves the previous entry in place.
                    _renderResultCacheService.SetRenderResult(cacheKey, renderResult);

                    return renderResult;
                });
        }

        /// <summary>
        /// Runs the remote call and maps its failures. The catch order matters: HttpException and
        /// the two slug exceptions must precede the general Exception clause, or they would be
        /// swallowed by it.
        /// </summary>
        private T ExecuteAndHandleExceptions<T>(RenderResultMetadata renderResultMetadata, int moduleId, int portalId, int version, Func<T> action)
            where T : RenderResult
        {
            try
            {
                return action.Invoke();
            }
            catch (HttpException e)
            {
                // A 404 means the remote side no longer has the rendering. Every cached result for
                // the module, across all versions, is dropped, the version record is deleted, and
                // RenderingNotFoundException is thrown.
                if (e.GetHttpCode() == (int)HttpStatusCode.NotFound)
                {
                    if(Logger.IsDebugEnabled)
                    {
                        Logger.Debug($"ExecuteAndHandleExceptions: Deleting module version: moduleId: {moduleId}, versionId: {version}");
                    }

                    _renderResultCacheService.DeleteAllRenderResult(moduleId);
                    _versionManager.DeleteVersion(moduleId, portalId, version);
                    throw new RenderingNotFoundException();
                }

                // For any other HTTP status, a stale cached result is logged and returned instead
                // of failing. For example, a 500 with a cached entry yields the old JSON.
                if (renderResultMetadata?.RenderResult != null)
                {
                    DotNetNuke.Services.Exceptions.Exceptions.LogException(e);
                    return Json.Deserialize<T>(renderResultMetadata.RenderResult);
                }

                // With no cached copy to fall back on, the original exception propagates with its
                // stack intact.
                throw;
            }
            catch (SlugRedirectException e)
            {
                // The redirect is recorded before rethrowing, so the caller still sees the
                // exception and can act on it.
                _urlProviderController.AddSlugRedirection(e.Slug, e.RedirectTo);
                throw;
            }
            catch (SlugNotFoundException e)
            {
                // The stored redirect for the slug is removed, and the exception still propagates.
                _urlProviderController.DeleteSlugRedirection(e.Slug);
                throw;
            }
            catch (Exception e)
            {
                // Only an exception whose InnerException is an HttpRequestException falls back to
                // the cache. The check is on the inner exception, not on the exception's own type.
                if (e.InnerException is HttpRequestException && renderResultMetadata?.RenderResult != null)
                {
                    DotNetNuke.Services.Exceptions.Exceptions.LogException(e);
                    return Json.Deserialize<T>(renderResultMetadata.RenderResult);
                }

                throw;
            }
        }

        /// <summary>
        /// settings is read null-conditionally, so a null settings sends a null instance id to the
        /// remote call instead of failing here.
        /// </summary>
        public RenderResult RenderList(ModuleInfo moduleInfo, int version, Repositories.Dto.Settings settings, string language, int page, string currentPageUrl,
            string detailsUrl = null, string[] tags = null, string filter = null, bool ignoreHeader = false, bool ignoreFooter = false)
        {
            var moduleId = moduleInfo.ModuleID;
            var portalId = moduleInfo.OwnerPortalID;
            var visualizerInstanceId = settings?.VisualizerInstanceId;

            // Page, tags and filter give each list view its own entry. For example, page 2 with
            // filter "x" is cached apart from page 1. detailsUrl, language and the header and
            // footer flags are not in the key.
            var cacheKey = new CacheKey(moduleId, version)
            {
                Page = page,
                Tags = tags,
                Filter = filter
            };


            var renderResultCached = _renderResultCacheService.GetRenderResult(cacheKey);

            if (renderResultCached != null && renderResultCached.Valid)
            {
                return Json.Deserialize<RenderResult>(renderResultCached.RenderResult);
            }

            return ExecuteAndHandleExceptions(
                renderResultCached,
                moduleId,
                portalId,
                version,
                () =>
                {
                    var renderResult = _visualizerRemoteManager.RenderList(visualizerInstanceId, language, page, currentPageUrl, detailsUrl,
                        tags, filter, ignoreHeader, ignoreFooter, portalId);

                    _renderResultCacheService.SetRenderResult(cacheKey, renderResult);

                    return renderResult;
                });
        }

        /// <summary>
        /// The result is null when settings is missing or the visualizer type cannot show details,
        /// so callers must handle null.
        /// </summary>
        public DetailRenderResult RenderDetail(ModuleInfo moduleInfo, int version, Repositories.Dto.Settings settings, string language, string slug,
            string currentPageUrl)
        {
            var moduleId = moduleInfo.ModuleID;
            // The cache is read before settings are checked. A cached detail is therefore returned
            // even when settings is null or the type is neither ListAndDetailsPage nor Detail.
            var cacheKey = new CacheKey(moduleId, version) {Slug = slug};

            var renderResultCached = _renderResultCacheService.GetRenderResult(cacheKey);

            if (renderResultCached != null && renderResultCached.Valid)
            {
                return Json.Deserialize<DetailRenderResult>(renderResultCached.RenderResult);
            }

            if (settings == null)
            {
                return null;
            }

            // Only ListAndDetailsPage and Detail types render a detail; any other type returns
            // null without a remote call.
            if (settings.VisualizerType != VisualizerType.ListAndDetailsPage && settings.VisualizerType != VisualizerType.Detail)
            {
                return null;
            }

            var portalId = moduleInfo.OwnerPortalID;

            return ExecuteAndHandleExceptions(
                renderResultCached,
                moduleId,
                portalId,
                version,
                () =>
                {
                    // renderResult.ContentItemId must parse as a Guid, because
                    // AddRelationshipIfNeeded passes it to Guid.Parse.
                    var renderResult = _visualizerRemoteManager.RenderDetail(settings.VisualizerInstanceId, language, slug,
                        currentPageUrl, portalId);

                    _renderResultCacheService.SetRenderResult(cacheKey, renderResult);

                    // This records that this module version displays the content item, which ties
                    // the item to the module in the relationship store.
                    AddRelationshipIfNeeded(moduleId, version, renderResult.ContentItemId, settings.VisualizerType);

                    return renderResult;
                });
        }

        /// <summary>
        /// The key adds Type = ContentReferenced, so a related-content result never shares an entry
        /// with a RenderDetail result for the same slug.
        /// </summary>
        public RenderResult RenderRelatedContent(ModuleInfo moduleInfo, int version, Repositories.Dto.Settings settings, string language,
            string slug,
            string currentPageUrl)
        {
            var moduleId = moduleInfo.ModuleID;
            var portalId = moduleInfo.OwnerPortalID;
            var cacheKey = new CacheKey(moduleId, version) {Slug = slug, Type = VisualizerType.ContentReferenced};

            var renderResultCached = _renderResultCacheService.GetRenderResult(cacheKey);

            if (renderResultCached != null && renderResultCached.Valid)
            {
                return Json.Deserialize<RenderResult>(renderResultCached.RenderResult);
            }

            // A null settings makes the comparison unequal, so null is returned, as with any type
            // other than ContentReferenced.
            if (settings?.VisualizerType != VisualizerType.ContentReferenced)
            {
                return null;
            }


            return ExecuteAndHandleExceptions(
                renderResultCached,
                moduleId,
                portalId,
                version,
                () =>
                {
                    // The remote call receives both this module's instance and the referenced
                    // instance that supplies the content.
                    var renderResult = _visualizerRemoteManager.RenderRelatedContent(settings.VisualizerInstanceId, language,
                        settings.ReferencedVisualizerInstanceId, slug, currentPageUrl, portalId);

                    _renderResultCacheService.SetRenderResult(cacheKey, renderResult);

                    return renderResult;
                });
        }

        /// <summary>
        /// No cache read and no exception handling here. Every returned detail is written under the
        /// same slug key that RenderDetail reads, which pre-fills those entries. settings must be
        /// non-null.
        /// </summary>
        public DetailRenderResultBatch RenderDetailBatch(ModuleInfo moduleInfo, int version, Repositories.Dto.Settings settings, string language,
            DateTime? modifiedSince,
            string currentPageUrl)
        {
            var detailRenderResultBatch = _visualizerRemoteManager.RenderDetailBatch(settings.VisualizerInstanceId, language, modifiedSince,
                currentPageUrl, moduleInfo.PortalID);

            foreach (var detailRenderResult in detailRenderResultBatch.RenderResults)
            {
                var cacheKey = new CacheKey(moduleInfo.ModuleID, version) {Slug = detailRenderResult.Slug};
                // Each entry is written without a Valid check and overwrites any earlier result
                // for that slug.
                _renderResultCacheService.SetRenderResult(cacheKey, detailRenderResult);
                // One content-item relationship per rendered detail, skipped if already present.
                AddRelationshipIfNeeded(moduleInfo.ModuleID, version, detailRenderResult.ContentItemId, settings.VisualizerType);
            }

            return detailRenderResultBatch;
        }

        /// <summary>
        /// Adds a ContentItem relationship for the module version unless one already exists. The
        /// duplicate test compares the stored Guid's string form with contentItemId.
        /// </summary>
        private void AddRelationshipIfNeeded(int moduleId, int version, string contentItemId, VisualizerType visualizerInstanceType)
        {
            // Verify if exits
            var alreadyExists = _relationshipRepository.GetItemsByModuleIdVersion(moduleId, version)
                .Any(r => r.ItemId.ToString() == contentItemId);

            if (alreadyExists)
            {
                return;
            }

            if (Logger.IsDebugEnabled)
            {
                Logger.Debug($"AddRelationshipIfNeeded: Adding content relationship: moduleId: {moduleId}, " +
                             $"versionId: {version}, contentItemId: {contentItemId}");
            }

            // Guid.Parse throws when contentItemId is null or not a Guid.
            _relationshipRepository.AddItemModuleRelationship(new Relationship
            {
                ItemId = Guid.Parse(contentItemId),
                Type = ItemTypes.ContentItem.ToString(),
                VisualizerInstanceType = visualizerInstanceType.ToString(),
                ModuleId = moduleId,
                Version = version
            });
        }

        /// <summary>
        /// If the latest version is published, the next number is created. For example, published
        /// version 4 leads to version 5. If it is unpublished, version 4 is overwritten. When no
        /// previous versions exist, the settings are written at whatever GetLatestVersion returned,
        /// and no change propagation follows.
        /// </summary>
        public void SetSettings(ModuleInfo module, Entities.Settings settings)
        {
            var moduleId = module.ModuleID;
            var latestVersion = _versionManager.GetLatestVersion(moduleId);
            var newVersion = latestVersion;

            if (Logger.IsDebugEnabled)
            {
                Logger.Debug($"SetSettings: Changing settings: moduleId: {moduleId}, latestVersion: {latestVersion}" +
                             $"visualizerInstanceId: {settings.VisualizerInstanceId}," +
                             $"visualizerId: {settings.VisualizerId}, contentTypeId: {settings.ContentTypeId}");
            }

            // This records whether HandleModuleUpdate must run after the version is written.
            var previousVersionExist = false;

            if (_versionManager.PreviousVersionsExist(moduleId))
            {
                Logger.Debug("SetSettings: A previous version of the module exists.");

                if(settings.VisualizerType == VisualizerType.ContentReferenced)
                {
                    // Whatever referenced instance the caller supplied is replaced by the one
                    // stored on the latest version, so editing a ContentReferenced module keeps
                    // its link.
                    settings.ReferencedVisualizerInstanceId = _versionManager.GetVersionSettings(moduleId, latestVersion).ReferencedVisualizerInstanceId;
                }

                if (_versionManager.IsLatestVersionPublished(moduleId))
                {
                    Logger.Debug("SetSettings: Last version is published. New version will be created.");
                    // A published version is never modified, so the changes go into a new version.
                    newVersion++;
                }
                else
                {
                    Logger.Debug("SetSettings: Last version is not published. Deleting relationships.");

                    // The overwritten version's relationships and cache entries are cleared first,
                    // because UpdateModule re-adds all relationships for that version.
                    _relationshipRepository.DeleteItemModuleRelationship(moduleId, latestVersion);
                    _renderResultCacheService.DeleteAllRenderResult(moduleId, latestVersion);

                    var latestVersionSettings = _versionManager.GetVersionSettings(moduleId, latestVersion);

                    // The version's relationships were just deleted, so this in-use check sees
                    // only other versions of the module. The old remote instance is deleted only
                    // when it was replaced and no other version still references it.
                    if (settings.VisualizerInstanceId != latestVersionSettings.VisualizerInstanceId &&
                        !IsVisualizerInstanceInUse(moduleId, latestVersionSettings.VisualizerInstanceId))
                    {
                        _visualizerRemoteManager.DeleteVisualizerInstance(latestVersionSettings.VisualizerInstanceId,
                            module.OwnerPortalID);
                    }
                }

                previousVersionExist = true;
            }

            // Runs in both branches; newVersion equals latestVersion unless a new version was
            // created.
            UpdateModule(module, newVersion, settings);

            if (previousVersionExist)
            {
                // When the same version was overwritten, oldVersion equals newVersion, so the
                // settings read back are the ones UpdateModule just wrote.
                HandleModuleUpdate(module, latestVersion, newVersion);
            }
        }

        /// <summary>
        /// Only ListAndDetailsPage and Detail modules propagate changes. When a new version was created, every
        /// module referencing the old instance as ReferencedVisualizerInstance gets a new version
        /// pointing at the new instance. When the same version was updated, an Updated notification
        /// is sent instead.
        /// </summary>
        private void HandleModuleUpdate(ModuleInfo module, int oldVersion, int newVersion)
        {
            var oldVersionSettings = _versionManager.GetVersionSettings(module.ModuleID, oldVersion);

            switch (oldVersionSettings.VisualizerType)
            {
                case VisualizerType.Detail:
                case VisualizerType.ListAndDetailsPage:
                {
                    if (oldVersion != newVersion)
                    {
                        var newVersionSettings = _versionManager.GetVersionSettings(module.ModuleID, newVersion);
                        // Finds modules that point at the old instance through
                        // ReferencedVisualizerInstance rows. Distinct ensures that a module
                        // referencing it from several versions gets only one new version.
                        var referencingModuleIds =
                            _relationshipRepository.GetRelationshipsByItemId(oldVersionSettings.VisualizerInstanceId)
                                .Where(r => r.Type == ItemTypes.ReferencedVisualizerInstance.ToString())
                                .Select(r => r.ModuleId).Distinct();

                        referencingModuleIds.ForEach(moduleId =>
                        {
                            CreateNewRelatedContentVersionModule(moduleId, newVersionSettings.VisualizerInstanceId);
                        });
                    }
                    else
                    {
                        NotifyUpdate(module.PortalID, oldVersionSettings.VisualizerInstanceId,
                            StructuredContentChangeNotificationAction.Updated);

                    }
                }
                    break;
            }
        }

        /// <summary>
        /// Gives a referencing module a new version that points at visualizerInstanceId. The
        /// version settings do not carry VisualizerId or ContentTypeId, so both are recovered from
        /// the latest version's relationship rows.
        /// </summary>
        private void CreateNewRelatedContentVersionModule(int moduleId, string visualizerInstanceId)
        {
            var latestVersion = _versionManager.GetLatestVersion(moduleId);
            // The version is incremented whether or not the latest version is published.
            var newVersion = latestVersion + 1;
            var settings = _versionManager.GetVersionSettings(moduleId, latestVersion);

            var relatedContentItems =
                _relationshipRepository.GetItemsByModuleIdVersion(moduleId, latestVersion).ToList();

            // ContentItemIds and DetailsVisualizerId are not set, so those relationships are not
            // carried into the new version. ContentTypeId must exist as a ContentType row, because
            // AddContentTypeModuleRelationship parses it.
            var newSettings = new Entities.Settings
            {
                VisualizerInstanceId = settings.VisualizerInstanceId,
                VisualizerType = settings.VisualizerType,
                VisualizerId =
                    relatedContentItems.FirstOrDefault(r => r.Type == ItemTypes.Visualizer.ToString())?.ItemId
                        .ToString(),
                ContentTypeId =
                    relatedContentItems.FirstOrDefault(r => r.Type == ItemTypes.ContentType.ToString())?.ItemId
                        .ToString(),
                ReferencedVisualizerInstanceId = visualizerInstanceId
            };

            // The referencing module may sit on another page than the module being edited, so it is
            // looked up on any tab.
            var module = ServiceLocator<IModuleController, ModuleController>.Instance.GetModule(moduleId, Null.NullInteger, false);

            UpdateModule(module, newVersion, newSettings);
        }

        /// <summary>
        /// Writes the version first, then its relationships, then change tracking, module sync and
        /// the tab cache clear. The version is marked published when workflow is off for the
        /// module's tab.
        /// </summary>
        private void UpdateModule(ModuleInfo moduleInfo, int version, Entities.Settings settings)
        {
            var isWorkFlowEnabled = _tabWorkflowSettings.IsWorkflowEnabled(moduleInfo.PortalID, moduleInfo.TabID);
            var moduleId = moduleInfo.ModuleID;

            // The stored settings omit VisualizerId, ContentTypeId and ContentItemIds; those live
            // only as relationship rows added below.
            _versionManager.AddOrUpdateVersion(
                moduleId,
                version,
                !isWorkFlowEnabled,
                new Repositories.Dto.Settings
                {
                    VisualizerInstanceId = settings.VisualizerInstanceId,
                    VisualizerType = settings.VisualizerType,
                    DetailsPageId = settings.DetailsPageId,
                    DynamicFilteringEnabled = settings.DynamicFilteringEnabled,
                    ReferencedVisualizerInstanceId = settings.ReferencedVisualizerInstanceId
                });

            AddItemsModuleRelationships(moduleId, version, settings);

            _versionManager.TrackModuleChange(moduleInfo, version);

            // DNN's module sync marks the module's content as changed.
            ModuleController.SynchronizeModule(moduleId);

            // Clearing the tab's URL-provider cache lets slug lookups for the page use the new
            // version.
            _urlProviderController.ClearTabCache(moduleInfo.TabID);
        }

        /// <summary>
        /// Checks every version of the module for an item whose id matches the instance, whatever
        /// its relationship type. A malformed id makes Guid.Parse throw.
        /// </summary>
        private bool IsVisualizerInstanceInUse(int moduleId, string visualizerInstanceId)
        {
            var visualizerInstanceIdGuid = Guid.Parse(visualizerInstanceId);
            return _relationshipRepository.GetItemsByModuleId(moduleId).Any(i => i.ItemId == visualizerInstanceIdGuid);
        }

        /// <summary>
        /// Sends one change notification for the instance, carrying the portal and the action
        /// taken.
        /// </summary>
        private void NotifyUpdate(int portalId, string visualizerInstanceId, StructuredContentChangeNotificationAction notifyAction)
        {
            var notifications = new StructuredContentChangeNotification
            {
                PortalId = portalId,
                VisualizerInstanceId = visualizerInstanceId,
                Action = notifyAction
            };

            ServiceLocator<IStructuredContentNotifierService, StructuredContentNotifierService>.Instance.Notify(notifications);
        }

        /// <summary>
        /// VisualizerInstanceId and ContentTypeId are parsed unconditionally and must be Guids. The
        /// visualizer, details visualizer, content items and referenced instance are added only
        /// when present.
        /// </summary>
        private void AddItemsModuleRelationships(int moduleId, int version, Entities.Settings settings)
        {
            if (Logger.IsDebugEnabled)
            {
                Logger.Debug($"AddItemsModuleRelationships: Adding relationships: moduleId: {moduleId}, " +
                             $"versionId: {version}, visualizerInstanceId: {settings.VisualizerInstanceId}," +
                             $"visualizerId: {settings.VisualizerId}, contentTypeId: {settings.ContentTypeId}");
            }

            AddVisualizerInstanceModuleRelationship(moduleId, version, settings);
            AddVisualizerModuleRelationship(moduleId, version, settings);
            AddVisualizerDetailModuleRelationship(moduleId, version, settings);
            AddContentTypeModuleRelationship(moduleId, version, settings);
            AddContentItemsModuleRelationships(moduleId, version, settings);
            AddReferencedVisualizerInstanceModuleRelationships(moduleId, version, settings);
        }

        private void AddContentItemsModuleRelationships(int moduleId, int version, Entities.Settings settings)
        {
            // A null list adds nothing; each id must parse as a Guid.
            if (settings.ContentItemIds != null)
            {
                foreach (var contentItemId in settings.ContentItemIds)
                {
                    _relationshipRepository.AddItemModuleRelationship(new Relationship
                    {
                        ItemId = Guid.Parse(contentItemId),
                        Type = ItemTypes.ContentItem.ToString(),
                        VisualizerInstanceType = settings.VisualizerType.ToString(),
                        ModuleId = moduleId,
                        Version = version
                    });
                }
            }
        }

        /// <summary>
        /// Unlike the optional relationships, this has no emptiness check.
        /// </summary>
        private void AddContentTypeModuleRelationship(int moduleId, int version, Entities.Settings settings)
        {
            _relationshipRepository.AddItemModuleRelationship(new Relationship
            {
                ItemId = Guid.Parse(settings.ContentTypeId),
                Type = ItemTypes.ContentType.ToString(),
                VisualizerInstanceType = settings.VisualizerType.ToString(),
                ModuleId = moduleId,
                Version = version
            });
        }

        private void AddVisualizerDetailModuleRelationship(int moduleId, int version, Entities.Settings settings)
        {
            // Skipped when no details visualizer is set, for example on a plain list module.
            if (!string.IsNullOrEmpty(settings.DetailsVisualizerId))
            {
                _relationshipRepository.AddItemModuleRelationship(new Relationship
                {
                    ItemId = Guid.Parse(settings.DetailsVisualizerId),
                    Type = ItemTypes.DetailsVisualizer.ToString(),
                    VisualizerInstanceType = settings.VisualizerType.ToString(),
                    ModuleId = moduleId,
                    Version = version
                });
            }
        }

        private void AddVisualizerModuleRelationship(int moduleId, int version, Entities.Settings settings)
        {
            // Skipped when VisualizerId is empty, so a version can exist without a Visualizer row.
            if (!string.IsNullOrEmpty(settings.VisualizerId))
            {
                _relationshipRepository.AddItemModuleRelationship(new Relationship
                {
                    ItemId = Guid.Parse(settings.VisualizerId),
                    Type = ItemTypes.Visualizer.ToString(),
                    VisualizerInstanceType = settings.VisualizerType.ToString(),
                    ModuleId = moduleId,
                    Version = version
                });
            }
        }

        /// <summary>
        /// This row is what GetVisualizerInstances and IsVisualizerInstanceInUse later match on.
        /// </summary>
        private void AddVisualizerInstanceModuleRelationship(int moduleId, int version, Entities.Settings settings)
        {
            _relationshipRepository.AddItemModuleRelationship(new Relationship
            {
                ItemId = Guid.Parse(settings.VisualizerInstanceId),
                Type = ItemTypes.VisualizerInstance.ToString(),
                VisualizerInstanceType = settings.VisualizerType.ToString(),
                ModuleId = moduleId,
                Version = version
            });
        }

        private void AddReferencedVisualizerInstanceModuleRelationships(int moduleId, int version, Entities.Settings settings)
        {
            // This row is what HandleModuleUpdate queries to find modules that depend on another
            // module's instance.
            if (!string.IsNullOrEmpty(settings.ReferencedVisualizerInstanceId))
            {
                _relationshipRepository.AddItemModuleRelationship(new Relationship
                {
                    ItemId = Guid.Parse(settings.ReferencedVisualizerInstanceId),
                    Type = ItemTypes.ReferencedVisualizerInstance.ToString(),
                    VisualizerInstanceType = settings.VisualizerType.ToString(),
                    ModuleId = moduleId,
                    Version = version
                });
            }
        }

        /// <summary>
        /// Removes all data for the module, then notifies and deletes each of its remote instances.
        /// A module with no instance rows is left untouched.
        /// </summary>
        public void DeleteVisualizerInstances(int moduleId, int portalId)
        {
            if (Logger.IsDebugEnabled)
            {
                Logger.Debug($"DeleteVisualizerInstances: moduleId: {moduleId}, portalId: {portalId}");
            }

            // ToList is needed because the query is lazy: after DeleteModuleData removes the rows,
            // enumerating it would find nothing.
            var visualizerInstances = GetVisualizerInstances(moduleId).ToList();

            if (!visualizerInstances.Any())
            {
                return;
            }

            DeleteModuleData(moduleId, portalId);

            foreach (var visualizerInstance in visualizerInstances)
            {
                // Failures are logged per instance, so one failed remote delete does not stop the
                // others.
                try
                {
                    // The deletion is announced before the remote delete is attempted.
                    NotifyUpdate(portalId, visualizerInstance.ItemId.ToString(), StructuredContentChangeNotificationAction.Deleted);
                    _visualizerRemoteManager.DeleteVisualizerInstance(visualizerInstance.ItemId.ToString(), portalId);
                }
                catch(Exception e)
                {
                    DotNetNuke.Services.Exceptions.Exceptions.LogException(e);
                }
            }
        }

        /// <summary>
        /// Deletes relationship rows for all versions, then every version record.
        /// </summary>
        public void DeleteModuleData(int moduleId, int portalId)
        {
            if (Logger.IsDebugEnabled)
            {
                Logger.Debug($"DeleteModuleData: moduleId: {moduleId}, portalId: {portalId}");
            }

            _relationshipRepository.DeleteItemModuleRelationship(moduleId);
            _versionManager.DeleteVersions(moduleId);
        }

        /// <summary>
        /// The filter runs when the result is enumerated, not when this method returns.
        /// </summary>
        private IEnumerable<Item> GetVisualizerInstances(int moduleId)
        {
            return _relationshipRepository.GetItemsByModuleId(moduleId)
                .Where(i => i.Type == ItemTypes.VisualizerInstance.ToString());
        }

        /// <summary>
        /// This factory is what ServiceLocator calls when no other instance has been registered.
        /// </summary>
        protected override Func<IVisualizerManager> GetFactory()
        {
            return () => { return new VisualizerManager(); };
        }
        /// <summary>
        /// A shared static logger; the debug messages are built only when debug logging is on.
        /// </summary>
        private static readonly ILog Logger = LoggerSource.Instance.GetLogger(typeof(VisualizerManager));
    }
}
