/*
 * Pins down what VisualizerManager.Render does when the content service cannot give a render. An
 * instance the service does not know makes the render throw RenderingNotFoundException and removes
 * the version, its relationships and its cached render. A server error falls back to a stale
 * cached render when there is one, and otherwise throws an HttpException carrying the status.
 * ModuleWithStaleRender prepares the module for both cases, and FakeContentService stands in for
 * the service in the server-error case.
 */
using System;
using System.Web;
using DotNetNuke.Entities.Modules;
using Welsatix.StructuredContent.Library.Components.Authorization;
using Welsatix.StructuredContent.Library.Components.VisualizerInstances.Dto;
using Welsatix.StructuredContent.Visualizer.Components;
using Welsatix.StructuredContent.Visualizer.Components.Cache;
using Welsatix.StructuredContent.Visualizer.Components.Cache.Dto;
using Welsatix.StructuredContent.Visualizer.Components.Entities;
using Welsatix.StructuredContent.Visualizer.Components.Exceptions;
using Welsatix.StructuredContent.Visualizer.Components.Repositories;
using Xunit;
using Settings = Welsatix.StructuredContent.Visualizer.Components.Repositories.Dto.Settings;

namespace Visualizer.Tests.Rules
{
    /// <summary>What a render does when the content service fails: VisualizerManager's failure policy.</summary>
    public class RenderFailureTests
    {
        private const string PageUrl = "http://site.test/Rules";

        /// <summary>A module whose published version 1 shows a render that has gone stale.</summary>
        private static ModuleInfo ModuleWithStaleRender(string instanceId, string staleHtml)
        {
            var module = Site.AddModule(Site.AddTab(Site.Unique("Failure")));
            Site.AddVersion(module.ModuleID, 1, true, instanceId, VisualizerType.Basic);
            // A null staleHtml builds a module with no cached render at all, so nothing can be
            // shown when the call fails.
            if (staleHtml != null)
            {
                // Storing the entry and then invalidating it leaves it present but no longer
                // valid, which is what stale means here; the failure path can still read its Html.
                RenderResultMemoryCacheService.Instance.SetRenderResult(new CacheKey(module.ModuleID, 1), new RenderResult { Html = staleHtml });
                RenderResultMemoryCacheService.Instance.InvalidateAllRenderResult(module.ModuleID, 1);
            }

            return module;
        }

        [Fact]
        public void AnInstanceTheServiceDoesNotKnowDeletesTheVersion()
        {
            // No FakeContentService is set up in this test, so the call goes to the configured
            // content service, which is expected not to know a freshly made id.
            var instanceId = Site.NewId();
            var module = ModuleWithStaleRender(instanceId, "stale");
            var settings = new Settings { VisualizerInstanceId = instanceId, VisualizerType = VisualizerType.Basic };

            Assert.Throws<RenderingNotFoundException>(() => VisualizerManager.Instance.Render(module, 1, settings, "en-US", PageUrl));

            Assert.Null(VersionsRepository.Instance.GetVersionSettings(module.ModuleID, 1));
            Assert.Empty(RelationshipRepository.Instance.GetRelationshipsByModuleIdVersion(module.ModuleID, 1));
            // The cache entry must be gone entirely, not just left stale.
            Assert.Null(RenderResultMemoryCacheService.Instance.GetRenderResult(new CacheKey(module.ModuleID, 1)));
        }

        [Fact]
        public void AServerErrorShowsTheStaleRenderOrFails()
        {
            var instanceId = Site.NewId();
            var stale = ModuleWithStaleRender(instanceId, "stale render");
            // Both modules use the same instance, so the only difference between the two renders
            // is whether a stale render is cached.
            var uncached = ModuleWithStaleRender(instanceId, null);
            var settings = new Settings { VisualizerInstanceId = instanceId, VisualizerType = VisualizerType.Basic };
            try
            {
                // Every non-token request gets a 500; the fake still answers token requests
                // normally.
                using (new FakeContentService(n => Tuple.Create(500, "{\"Message\":\"down\"}")))
                {
                    Assert.Equal("stale render", VisualizerManager.Instance.Render(stale, 1, settings, "en-US", PageUrl).Html);

                    var error = Assert.Throws<HttpException>(() => VisualizerManager.Instance.Render(uncached, 1, settings, "en-US", PageUrl));
                    Assert.Equal(500, error.GetHttpCode());
                }

                // Unlike the not-found case, a server error must not delete the version.
                Assert.NotNull(VersionsRepository.Instance.GetVersionSettings(stale.ModuleID, 1));
            }
            finally
            {
                // Clears the token cache of portal 0 so that tokens handed out by the fake are not
                // reused by later tests.
                TokenServiceImpl.ClearCache(0, -1);
            }
        }
    }
}
