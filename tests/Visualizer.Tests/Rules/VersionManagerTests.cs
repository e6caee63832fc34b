/*
 * Tests rolling back and deleting a module's page versions through VersionManager. Each test
 * builds a fresh module on a new tab, seeds its versions through Site, and then checks the outcome
 * in the version, settings, relationship and render-cache repositories. The delete test also
 * checks the remote content service, and it removes the instances it created there even when an
 * assertion fails.
 */
using System.Linq;
using Welsatix.StructuredContent.Library.Components.VisualizerInstances.Dto;
using Welsatix.StructuredContent.Visualizer.Components;
using Welsatix.StructuredContent.Visualizer.Components.Cache;
using Welsatix.StructuredContent.Visualizer.Components.Cache.Dto;
using Welsatix.StructuredContent.Visualizer.Components.Entities;
using Welsatix.StructuredContent.Visualizer.Components.Repositories;
using Xunit;

namespace Visualizer.Tests.Rules
{
    /// <summary>Page versioning of a module: roll back and delete version.</summary>
    public class VersionManagerTests
    {
        [Fact]
        public void RollBackCopiesTheOldVersionAsLatestPlusOnePublished()
        {
            // The test seeds published versions 1 and 2 and draft 3, so rolling back version 1
            // must produce 3 + 1 = 4.
            var moduleId = Site.AddModule(Site.AddTab(Site.Unique("Versions"))).ModuleID;
            string first = Site.NewId(), second = Site.NewId(), draft = Site.NewId(), type = Site.NewId();
            Site.AddVersion(moduleId, 1, true, first, VisualizerType.List, (type, ItemTypes.ContentType));
            Site.AddVersion(moduleId, 2, true, second, VisualizerType.List, (type, ItemTypes.ContentType));
            Site.AddVersion(moduleId, 3, false, draft, VisualizerType.List, (type, ItemTypes.ContentType));

            var version = VersionManager.Instance.RollBackVersion(moduleId, 1);

            // The new version number is both returned and becomes the latest and the published
            // one, even though version 3 was an unpublished draft.
            Assert.Equal(4, version);
            Assert.Equal(4, VersionsRepository.Instance.GetLatestVersion(moduleId));
            Assert.Equal(4, VersionsRepository.Instance.GetPublishedVersion(moduleId));
            Assert.Equal(first, VersionManager.Instance.GetVersionSettings(moduleId, 4).VisualizerInstanceId);
            // The module's current settings must point at the rolled-back instance too, not only
            // the settings of version 4.
            Assert.Equal(first, SettingsRepository.Instance.GetSettings(moduleId).VisualizerInstanceId);
            var copied = RelationshipRepository.Instance.GetRelationshipsByModuleIdVersion(moduleId, 4).Select(r => r.Type + r.ItemId).OrderBy(s => s);
            var original = RelationshipRepository.Instance.GetRelationshipsByModuleIdVersion(moduleId, 1).Select(r => r.Type + r.ItemId).OrderBy(s => s);
            Assert.Equal(original, copied);
            // Without this count, two empty relationship lists would also pass the equality check
            // above.
            Assert.Equal(2, original.Count());
        }

        [Fact]
        public void DeleteVersionDropsItsDataAndTheRemoteInstanceNoOtherVersionUses()
        {
            var moduleId = Site.AddModule(Site.AddTab(Site.Unique("Versions"))).ModuleID;
            // Versions 1 and 2 share one remote instance, and version 3 has its own.
            var shared = Site.NewBasicInstance();
            var own = Site.NewBasicInstance();
            try
            {
                Site.AddVersion(moduleId, 1, true, shared, VisualizerType.Basic);
                Site.AddVersion(moduleId, 2, true, shared, VisualizerType.Basic);
                Site.AddVersion(moduleId, 3, true, own, VisualizerType.Basic);
                // A cached render of version 3 is set up here, so the assertions can show that
                // deleting the version evicts it.
                RenderResultMemoryCacheService.Instance.SetRenderResult(new CacheKey(moduleId, 3), new RenderResult { Html = "v3" });

                VersionManager.Instance.DeleteVersion(moduleId, 0, 3);

                Assert.Null(VersionsRepository.Instance.GetVersionSettings(moduleId, 3));
                // After version 3 is gone, version 2 becomes the latest.
                Assert.Equal(2, VersionManager.Instance.GetLatestVersion(moduleId));
                Assert.Empty(RelationshipRepository.Instance.GetRelationshipsByModuleIdVersion(moduleId, 3));
                Assert.Null(RenderResultMemoryCacheService.Instance.GetRenderResult(new CacheKey(moduleId, 3)));
                Assert.False(ContentService.Exists(own), "the instance of the deleted version only must go");

                // Version 1 still refers to the shared instance, so deleting version 2 must leave
                // that instance on the service.
                VersionManager.Instance.DeleteVersion(moduleId, 0, 2);

                Assert.True(ContentService.Exists(shared), "version 1 still uses the instance");
                Assert.Equal(shared, VersionManager.Instance.GetVersionSettings(moduleId, 1).VisualizerInstanceId);
            }
            finally
            {
                // Delete never checks the response status, so removing an instance that the
                // version delete already dropped does not fail the test.
                ContentService.Delete(shared);
                ContentService.Delete(own);
            }
        }
    }
}
