/*
 * Checks how StructuredContentListener.Notify reacts to content change notifications: which cached
 * renders it marks invalid, which relationships it removes, which modules or draft versions it
 * deletes, and which slug redirections it clears. Module builds a page with a Visualizer module
 * whose published version 1 is related to the given items, and stores a cached render for it.
 * Valid reads that entry back. Both helpers fill the module id into a key built with 0, so a test
 * can describe the key before its module exists.
 */
using System.Linq;
using DotNetNuke.Common.Utilities;
using DotNetNuke.Entities.Modules;
using Welsatix.StructuredContent.Library.Components.Notifier.Dto;
using Welsatix.StructuredContent.Library.Components.VisualizerInstances.Dto;
using Welsatix.StructuredContent.Visualizer.Components;
using Welsatix.StructuredContent.Visualizer.Components.Cache;
using Welsatix.StructuredContent.Visualizer.Components.Cache.Dto;
using Welsatix.StructuredContent.Visualizer.Components.Entities;
using Welsatix.StructuredContent.Visualizer.Components.Integrations;
using Welsatix.StructuredContent.Visualizer.Components.Repositories;
using Welsatix.StructuredContent.Visualizer.Components.UrlProvider;
using Xunit;

namespace Visualizer.Tests.Rules
{
    /// <summary>Content change notifications (StructuredContentListener).</summary>
    public class StructuredContentListenerTests
    {
        /// <summary>
        /// This is the in-memory cache service that the listener's effects are read from.
        /// </summary>
        private static readonly IRenderResultCacheService Cache = RenderResultMemoryCacheService.Instance;

        /// <summary>A module with published version 1 relating to the items, and a cached render of the key.</summary>
        private static int Module(VisualizerType type, CacheKey key, string renderedItem, params (string, ItemTypes)[] items)
        {
            var moduleId = Site.AddModule(Site.AddTab(Site.Unique("Listen"))).ModuleID;
            Site.AddVersion(moduleId, 1, true, Site.NewId(), type, items);
            // The CacheKey is changed in place, so the caller's key object carries the module id
            // afterwards.
            key.ModuleId = moduleId;
            // ContentItemId records which item the render shows; the tests rely on it to tell
            // renders of the changed item from renders of another item.
            Cache.SetRenderResult(key, new RenderResult { Html = "cached", ContentItemId = renderedItem });
            return moduleId;
        }

        private static bool Valid(int moduleId, CacheKey key)
        {
            key.ModuleId = moduleId;
            // The invalidated entry is still returned, with Valid false.
            return Cache.GetRenderResult(key).Valid;
        }

        private static void Notify(StructuredContentChangeNotification notification)
        {
            StructuredContentListener.Instance.Notify(notification);
        }

        /// <summary>
        /// CreateOrUpdate and Encrypt are expected to have the same effect.
        /// </summary>
        [Theory]
        [InlineData(StructuredContentChangeNotificationAction.CreateOrUpdate)]
        [InlineData(StructuredContentChangeNotificationAction.Encrypt)]
        public void AChangedItemStalesTheRendersShowingItButNotABasicModuleOfAnotherItem(StructuredContentChangeNotificationAction action)
        {
            string type = Site.NewId(), item = Site.NewId(), otherItem = Site.NewId();
            // A List module related only to the content type, with its page-2 render cached.
            var list = Module(VisualizerType.List, new CacheKey(0, 1) { Page = 2 }, null, (type, ItemTypes.ContentType));
            // A Detail module with a cached render of the changed item under the slug "changed".
            var detail = Module(VisualizerType.Detail, new CacheKey(0, 1) { Slug = "changed" }, item, (type, ItemTypes.ContentType), (item, ItemTypes.ContentItem));
            // A Basic module showing a different item of the same type.
            var basic = Module(VisualizerType.Basic, new CacheKey(0, 1), otherItem, (type, ItemTypes.ContentType), (otherItem, ItemTypes.ContentItem));
            // A second detail render in the same module shows another item and must stay valid.
            Cache.SetRenderResult(new CacheKey(detail, 1) { Slug = "unchanged" }, new RenderResult { Html = "cached", ContentItemId = otherItem });

            Notify(new StructuredContentChangeNotification { Action = action, ContentItemId = item, ContentTypeId = type });

            // The list render of the changed item's type goes stale, even though the module is not
            // related to the item itself.
            Assert.False(Valid(list, new CacheKey(0, 1) { Page = 2 }));
            Assert.False(Valid(detail, new CacheKey(0, 1) { Slug = "changed" }));
            Assert.True(Valid(detail, new CacheKey(0, 1) { Slug = "unchanged" }), "the detail of another item of the type stays");
            Assert.True(Valid(basic, new CacheKey(0, 1)));
        }

        [Fact]
        public void ADeletedItemStalesItsRendersAndLosesItsRelationships()
        {
            string type = Site.NewId(), item = Site.NewId();
            // The module is related to both the type and the item, so the test can see that only
            // the item's relationship is removed.
            var list = Module(VisualizerType.List, new CacheKey(0, 1), null, (type, ItemTypes.ContentType), (item, ItemTypes.ContentItem));

            Notify(new StructuredContentChangeNotification { Action = StructuredContentChangeNotificationAction.Delete, ContentItemId = item, ContentTypeId = type });

            Assert.False(Valid(list, new CacheKey(0, 1)));
            Assert.Empty(RelationshipRepository.Instance.GetRelationshipsByItemId(item));
            // The type's relationship is the only one left.
            Assert.Single(RelationshipRepository.Instance.GetRelationshipsByItemId(type));
            // Deleting an item does not remove the module.
            Assert.NotNull(ModuleController.Instance.GetModule(list, Null.NullInteger, true));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ADeletedTypeOrVisualizerDeletesModulesPublishingItAndEmptiesDrafts(bool visualizer)
        {
            var deleted = Site.NewId();
            var kind = visualizer ? ItemTypes.Visualizer : ItemTypes.ContentType;
            // This module has the deleted id in its published version 1.
            var publishing = Module(VisualizerType.List, new CacheKey(0, 1), null, (deleted, kind));
            // This module publishes an unrelated id in version 1, and the next line gives it the
            // deleted id only in unpublished draft version 2.
            var drafting = Module(VisualizerType.List, new CacheKey(0, 1), null, (Site.NewId(), kind));
            Site.AddVersion(drafting, 2, false, Site.NewId(), VisualizerType.List, (deleted, kind));
            // A deleted visualizer's notice names its content type too: modules of that type stay.
            var otherType = Site.NewId();
            var bystander = Module(VisualizerType.List, new CacheKey(0, 1), null, (otherType, ItemTypes.ContentType));

            // For a deleted visualizer, the notice carries otherType as its content type. The
            // bystander module shows that naming a type in such a notice deletes none of that
            // type's modules.
            Notify(new StructuredContentChangeNotification
            {
                Action = StructuredContentChangeNotificationAction.Delete,
                ContentTypeId = visualizer ? otherType : deleted,
                VisualizerId = visualizer ? deleted : null
            });

            // The module that publishes the deleted item is removed along with its versions and
            // relationships.
            Assert.Null(ModuleController.Instance.GetModule(publishing, Null.NullInteger, true));
            Assert.Null(VersionsRepository.Instance.GetVersionSettings(publishing, 1));
            Assert.Empty(RelationshipRepository.Instance.GetItemsByModuleId(publishing));
            Assert.NotNull(ModuleController.Instance.GetModule(drafting, Null.NullInteger, true));
            // Version 2 is still the latest version number but has lost its settings, while
            // version 1 stays published and intact.
            Assert.Equal(2, VersionsRepository.Instance.GetLatestVersion(drafting));
            Assert.Equal(1, VersionsRepository.Instance.GetPublishedVersion(drafting));
            Assert.Null(VersionManager.Instance.GetVersionSettings(drafting, 2));
            Assert.NotNull(VersionManager.Instance.GetVersionSettings(drafting, 1));
            Assert.NotNull(ModuleController.Instance.GetModule(bystander, Null.NullInteger, true));
        }

        [Fact]
        public void ARenamedSlugClearsTheRedirectionsOfBothSlugs()
        {
            var urls = UrlProviderController.Instance;
            string oldSlug = Site.Unique("old"), newSlug = Site.Unique("new");
            // Two chained redirections: old to new, and new on to a third slug.
            urls.AddSlugRedirection(oldSlug, newSlug);
            urls.AddSlugRedirection(newSlug, Site.Unique("newer"));
            var item = Site.NewId();

            // A notice whose old and new slugs are equal is not a rename, so the redirection must
            // stay.
            Notify(new StructuredContentChangeNotification
            {
                Action = StructuredContentChangeNotificationAction.CreateOrUpdate,
                ContentItemId = item,
                Parameters = new StructuredContentChangeParameters { OldSlug = oldSlug, NewSlug = oldSlug }
            });
            Assert.NotNull(urls.ResolveSlug(oldSlug));

            // A real rename clears the redirections stored under both the old slug and the new
            // slug.
            Notify(new StructuredContentChangeNotification
            {
                Action = StructuredContentChangeNotificationAction.CreateOrUpdate,
                ContentItemId = item,
                Parameters = new StructuredContentChangeParameters { OldSlug = oldSlug, NewSlug = newSlug }
            });
            Assert.Null(urls.ResolveSlug(oldSlug));
            Assert.Null(urls.ResolveSlug(newSlug));
        }
    }
}
