/*
 * Reacts to structured content change notifications by finding the visualizer modules affected
 * through stored relationships. It collects identifiers from the notification, loads every
 * relationship for each one, and adjusts their type when a content item is named. For creates,
 * updates and encryptions it invalidates cached render output and search documents for matching
 * relationships. For deletes it either hard-deletes or re-versions modules tied to a removed
 * content type or visualizer, or clears renders and drops the item's module relationships.
 * Finally, when a slug changed, it clears redirections for both the old and the new slug.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Framework;
using DotNetNuke.Instrumentation;
using Welsatix.StructuredContent.Library.Components.Notifier;
using Welsatix.StructuredContent.Library.Components.Notifier.Dto;
using Welsatix.StructuredContent.Visualizer.Components.Cache;
using Welsatix.StructuredContent.Visualizer.Components.Entities;
using Welsatix.StructuredContent.Visualizer.Components.Repositories;
using Welsatix.StructuredContent.Visualizer.Components.UrlProvider;

namespace Welsatix.StructuredContent.Visualizer.Components.Integrations
{
    public class StructuredContentListener : ServiceLocator<IStructuredContentListener, StructuredContentListener>, IStructuredContentListener
    {
        private static readonly ILog Logger = LoggerSource.Instance.GetLogger(typeof(StructuredContentListener));
        private readonly IRenderResultCacheService _renderResultCacheService;
        private readonly IRelationshipRepository _relationshipRepository;
        private readonly IModuleController      _moduleController;
        private readonly IUrlProviderController _urlProviderController;
        private readonly IVisualizerManager _visualizerManager;
        private readonly IVersionManager _versionManager;
        private readonly IVisualizerSearchManager _visualizerSearchManager;
        public StructuredContentListener()
        {
            _renderResultCacheService = ServiceLocator<IRenderResultCacheService, RenderResultMemoryCacheService>.Instance;
            _relationshipRepository = ServiceLocator<IRelationshipRepository, RelationshipRepository>.Instance;
            _moduleController = ServiceLocator<IModuleController, ModuleController>.Instance;
            _urlProviderController = ServiceLocator<IUrlProviderController, UrlProviderController>.Instance;
            _visualizerManager = ServiceLocator<IVisualizerManager, VisualizerManager>.Instance;
            _versionManager = ServiceLocator<IVersionManager, VersionManager>.Instance;
            _visualizerSearchManager = ServiceLocator<IVisualizerSearchManager, VisualizerSearchManager>.Instance;
        }

        protected override Func<IStructuredContentListener> GetFactory()
        {
            return () => new StructuredContentListener();
        }

        public void Notify(StructuredContentChangeNotification notification)
        {
            // When the notification carries no identifiers at all, nothing is looked up or
            // cleared, and that includes the slug redirections at the end.
            var itemIds = GetItemId(notification);
            if (!itemIds.Any())
                return;

            var relationships = new List<Relationship>();
            foreach (var itemId in itemIds)
            {
                relationships.AddRange(_relationshipRepository.GetRelationshipsByItemId(itemId));
            }
            // This must run before the switch, because both the render invalidation and the delete
            // handling receive the relabelled relationships.
            SetRightTypeOfRelationship(relationships, notification);

            switch (notification.Action)
            {
                case StructuredContentChangeNotificationAction.CreateOrUpdate:
                case StructuredContentChangeNotificationAction.Encrypt:
                    ClearRenderForModules(notification, relationships);
                    break;

                case StructuredContentChangeNotificationAction.Delete:
                    // A content type without a content item, or any visualizer id, counts as a
                    // structural delete. A delete naming a content item goes to the else branch.
                    if (IsContentTypeOrVisualizer(notification))
                    {
                        if(Logger.IsDebugEnabled)
                            Logger.Debug("Notify: A delete contentType / visualizer notification has been recieved: " + $"contentTypeId: {notification.ContentTypeId}, visualizerId: {notification.VisualizerId}");

                        HandleDeletedContentTypeOrVisualizer(relationships, notification.PortalId);
                    }
                    else
                    {
                        ClearRenderForModules(notification, relationships);
                        // The render cache and search documents are cleared from the relationships
                        // already loaded, and then the item's stored relationships are removed.
                        _relationshipRepository.DeleteItemModuleRelationship(notification.ContentItemId);
                    }
                    break;
            }

            // Clear slug cache
            if (notification.Parameters != null &&
                notification.Parameters.OldSlug != notification.Parameters.NewSlug)
            {
                // This runs after every action, but only when Parameters is present and the old
                // and new slugs differ. Null or empty slugs are skipped in ClearSlugCache.
                ClearSlugCache(notification.Parameters.OldSlug);
                ClearSlugCache(notification.Parameters.NewSlug);
            }
        }

        private void ClearSlugCache(string slug)
        {
            if (!string.IsNullOrEmpty(slug))
            {
                _urlProviderController.DeleteSlugRedirection(slug);
            }
        }

        /// <summary>
        /// When the notification names a content item, relationships loaded as ContentType are
        /// retyped to ContentItem in place. Without a content item id, types are left as loaded.
        /// </summary>
        private void SetRightTypeOfRelationship(List<Relationship> relationships, StructuredContentChangeNotification notification)
        {
            if (string.IsNullOrEmpty(notification.ContentItemId))
                return;
            foreach (var r in relationships)
            {
                if (r.Type == ItemTypes.ContentType.ToString())
                    r.Type = ItemTypes.ContentItem.ToString();
            }
        }

        private void HandleDeletedContentTypeOrVisualizer(IEnumerable<Relationship> relationships, int portalId)
        {
            foreach (var r in relationships)
            {
                // A relationship on the module's published version removes the whole module, both
                // its visualizer data and the DNN module. Any other version is only passed back to
                // the version manager with false and null.
                var publishedVersion = _versionManager.GetPublishedVersion(r.ModuleId);
                if (r.Version == publishedVersion)
                    HardDeleteModule(r.ModuleId, portalId);
                else
                    _versionManager.AddOrUpdateVersion(r.ModuleId, r.Version, false, null);
            }
        }

        private void HardDeleteModule(int moduleId, int portalId)
        {
            // Visualizer data is deleted while the module still exists, and the DNN module is
            // removed afterwards.
            _visualizerManager.DeleteModuleData(moduleId, portalId);
            _moduleController.DeleteModule(moduleId);
        }

        private void ClearRenderForModules(StructuredContentChangeNotification notification, IEnumerable<Relationship> relationships)
        {
            // A relationship is cleared when its instance type is not Basic, when the
            // notification's content item id is not a GUID (including null or empty), or when its
            // ItemId equals that GUID. For example, a Basic relationship on item A is skipped for
            // a notification about a different valid GUID B, but a non-Basic one on A is still
            // cleared.
            foreach (var rel in relationships.Where(rel => rel.VisualizerInstanceType != VisualizerInstanceType.Basic || !Guid.TryParse(notification.ContentItemId, out var result) || rel.ItemId == result))
            {
                ClearRenderForModule(notification.PortalId, rel);
            }
        }

        private void ClearRenderForModule(int portalId, Relationship relationship)
        {
            _renderResultCacheService.InvalidateRenderResult(relationship);
            _visualizerSearchManager.DeleteSearchDocuments(portalId, relationship);
        }

        private static bool IsContentTypeOrVisualizer(StructuredContentChangeNotification notification)
        {
            // A visualizer id alone is enough, whereas a content type id counts only when no
            // content item id is present.
            return (!string.IsNullOrEmpty(notification.ContentTypeId) && string.IsNullOrEmpty(notification.ContentItemId)) || !string.IsNullOrEmpty(notification.VisualizerId);
        }

        private string[] GetItemId(StructuredContentChangeNotification notification)
        {
            var ids = new List<string>();
            if(!string.IsNullOrEmpty(notification.ContentItemId)) ids.Add(notification.ContentItemId);
            if(!string.IsNullOrEmpty(notification.ContentTypeId)) ids.Add(notification.ContentTypeId);
            if (!string.IsNullOrEmpty(notification.VisualizerId))
            {
                // For a visualizer delete, the item and type ids gathered so far are dropped. For
                // example, Delete with ContentItemId "a", VisualizerId "v" and
                // VisualizerInstanceId "i" yields ["v", "i"], while CreateOrUpdate would yield
                // ["a", "v", "i"].
                if (notification.Action == StructuredContentChangeNotificationAction.Delete)
                    ids.Clear();
                ids.Add(notification.VisualizerId);
            }
            if (!string.IsNullOrEmpty(notification.VisualizerInstanceId)) ids.Add(notification.VisualizerInstanceId);
            return ids.ToArray();
        }
    }
}
