/*
 * Checks VisualizerManager.SetSettings on modules with and without workflow. Without workflow,
 * each save adds a new published version with its own relationships and leaves older versions as
 * they were. With workflow, once a version is published, later saves go into one draft version
 * that is overwritten in place. Its relationships are replaced, its cached render is dropped, and
 * the instance it no longer uses is deleted at the content service. Related makes relationship
 * lists comparable whatever order storage returns them in.
 */
using System.Linq;
using DotNetNuke.Entities.Modules;
using Welsatix.StructuredContent.Library.Components.VisualizerInstances.Dto;
using Welsatix.StructuredContent.Visualizer.Components;
using Welsatix.StructuredContent.Visualizer.Components.Cache;
using Welsatix.StructuredContent.Visualizer.Components.Cache.Dto;
using Welsatix.StructuredContent.Visualizer.Components.Entities;
using Welsatix.StructuredContent.Visualizer.Components.Repositories;
using Xunit;

namespace Visualizer.Tests.Rules
{
    /// <summary>Saving module settings: a new version after a published one, the draft overwritten in place.</summary>
    public class SetSettingsTests
    {
        /// <summary>
        /// Only the instance and the content type vary between saves, and both end up as
        /// relationships of the saved version.
        /// </summary>
        private static void Save(ModuleInfo module, string instanceId, string contentTypeId)
        {
            VisualizerManager.Instance.SetSettings(module, new Settings
            {
                VisualizerInstanceId = instanceId,
                VisualizerType = VisualizerType.Basic,
                ContentTypeId = contentTypeId
            });
        }

        /// <summary>
        /// Turns each relationship into "Type:ItemId" and sorts the results, so the assertions
        /// compare sets and not the order the repository returns.
        /// </summary>
        private static string[] Related(int moduleId, int version)
        {
            return RelationshipRepository.Instance.GetRelationshipsByModuleIdVersion(moduleId, version)
                .Select(r => r.Type + ":" + r.ItemId).OrderBy(s => s).ToArray();
        }

        [Fact]
        public void WithoutWorkflowEverySaveIsANewPublishedVersion()
        {
            var module = Site.AddModule(Site.AddTab(Site.Unique("Save")));
            // Fresh ids mean the module's relationships cannot match rows from other tests.
            string first = Site.NewId(), second = Site.NewId(), type = Site.NewId();

            Save(module, first, type);
            Save(module, second, type);

            Assert.Equal(2, VersionsRepository.Instance.GetLatestVersion(module.ModuleID));
            Assert.Equal(2, VersionsRepository.Instance.GetPublishedVersion(module.ModuleID));
            Assert.Equal(first, VersionsRepository.Instance.GetVersionSettings(module.ModuleID, 1).VisualizerInstanceId);
            // SettingsRepository is expected to hold the settings of the latest save.
            Assert.Equal(second, SettingsRepository.Instance.GetSettings(module.ModuleID).VisualizerInstanceId);
            Assert.Equal(new[] { "ContentType:" + type, "VisualizerInstance:" + second }, Related(module.ModuleID, 2));
            // Version 1 keeps its own relationships after version 2 is saved.
            Assert.Equal(new[] { "ContentType:" + type, "VisualizerInstance:" + first }, Related(module.ModuleID, 1));
        }

        [Fact]
        public void ADraftIsOverwrittenAndItsReplacedInstanceDeleted()
        {
            var module = Site.AddModule(Site.AddTab(Site.Unique("Draft"), workflow: true));
            // Only the replaced instance is created at the service, because the test checks that
            // it gets deleted there; the other two are plain ids.
            string published = Site.NewId(), replaced = Site.NewBasicInstance(), final = Site.NewId();
            string type = Site.NewId(), otherType = Site.NewId();
            try
            {
                Save(module, published, type);
                // Publishing version 1 makes the next save start draft version 2.
                VersionManager.Instance.PublishVersion(module.ModuleID, 1);
                Save(module, replaced, type);
                // This is a cached render of the draft, which the next save must drop.
                RenderResultMemoryCacheService.Instance.SetRenderResult(new CacheKey(module.ModuleID, 2), new RenderResult { Html = "draft" });

                // Saving while version 2 is still an unpublished draft overwrites it instead of
                // adding version 3. The content type changes as well, to show that the draft's
                // relationships are replaced rather than added to.
                Save(module, final, otherType);

                Assert.Equal(2, VersionsRepository.Instance.GetLatestVersion(module.ModuleID));
                Assert.Equal(1, VersionsRepository.Instance.GetPublishedVersion(module.ModuleID));
                Assert.Equal(final, VersionsRepository.Instance.GetVersionSettings(module.ModuleID, 2).VisualizerInstanceId);
                Assert.Equal(published, VersionsRepository.Instance.GetVersionSettings(module.ModuleID, 1).VisualizerInstanceId);
                Assert.Equal(new[] { "ContentType:" + otherType, "VisualizerInstance:" + final }, Related(module.ModuleID, 2));
                Assert.Null(RenderResultMemoryCacheService.Instance.GetRenderResult(new CacheKey(module.ModuleID, 2)));
                Assert.False(ContentService.Exists(replaced), "the draft's replaced instance must be deleted at the service");
            }
            finally
            {
                // Removes the instance at the service even if an assertion failed before its
                // deletion could be checked.
                ContentService.Delete(replaced);
            }
        }
    }
}
