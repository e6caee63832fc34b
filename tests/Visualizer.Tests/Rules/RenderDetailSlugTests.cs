/*
 * Checks how VisualizerManager.RenderDetail handles a slug it cannot show directly. A renamed slug
 * throws SlugRedirectException and leaves a 301 redirection behind in UrlProviderController. An
 * unknown slug throws SlugNotFoundException, removes any redirection stored for it and leaves the
 * module's stored version in place. Each test builds a fresh page and module through Site, so rows
 * from different runs don't collide.
 */
using Welsatix.StructuredContent.Library.Components.VisualizerInstances.Dto;
using Welsatix.StructuredContent.Visualizer.Components;
using Welsatix.StructuredContent.Visualizer.Components.Exceptions;
using Welsatix.StructuredContent.Visualizer.Components.Repositories;
using Welsatix.StructuredContent.Visualizer.Components.UrlProvider;
using Xunit;
using Settings = Welsatix.StructuredContent.Visualizer.Components.Repositories.Dto.Settings;

namespace Visualizer.Tests.Rules
{
    /// <summary>A detail render of a renamed or unknown slug, against the content service's seeded list-and-details instance.</summary>
    public class RenderDetailSlugTests
    {
        /// <summary>
        /// Both tests share these settings. They point the render at Site.ListAndDetailsInstance,
        /// so the outcome depends on what the content service holds for that instance, not on the
        /// module's stored version.
        /// </summary>
        private static readonly Settings Settings = new Settings
        {
            VisualizerInstanceId = Site.ListAndDetailsInstance,
            VisualizerType = VisualizerType.ListAndDetailsPage
        };

        [Fact]
        public void AnOldSlugRedirectsToTheNewOneAndIsRemembered()
        {
            var module = Site.AddModule(Site.AddTab(Site.Unique("Detail")));
            try
            {
                // The service is expected to know "first-steps" as a former slug of
                // "getting-started", so the render throws instead of returning HTML.
                var redirect = Assert.Throws<SlugRedirectException>(() =>
                    VisualizerManager.Instance.RenderDetail(module, 1, Settings, "en-US", "first-steps", "http://site.test/Detail"));

                Assert.Equal("first-steps", redirect.Slug);
                Assert.Equal("getting-started", redirect.RedirectTo);
                // The redirection must also be stored locally: resolving the old slug afterwards
                // gives status 301 and the new slug.
                var resolution = UrlProviderController.Instance.ResolveSlug("first-steps");
                Assert.Equal(301, resolution.HttpStatus);
                Assert.Equal("getting-started", resolution.RedirectTo);
            }
            finally
            {
                // The stored redirection outlives the test, so it is removed even when an
                // assertion fails.
                UrlProviderController.Instance.DeleteSlugRedirection("first-steps");
            }
        }

        [Fact]
        public void AnUnknownSlugIsNotFoundDropsItsRedirectionAndKeepsTheVersion()
        {
            var module = Site.AddModule(Site.AddTab(Site.Unique("Detail")));
            // The stored version names an instance of its own: a wrongly dropped version must not take the seeded one along.
            Site.AddVersion(module.ModuleID, 1, true, Site.NewId(), VisualizerType.ListAndDetailsPage);
            // The slug is unique, so no earlier run or test has stored anything under it.
            var slug = Site.Unique("no-such-article");
            // A redirection is planted first so the test can see the not-found path remove it.
            UrlProviderController.Instance.AddSlugRedirection(slug, "getting-started");

            var notFound = Assert.Throws<SlugNotFoundException>(() =>
                VisualizerManager.Instance.RenderDetail(module, 1, Settings, "en-US", slug, "http://site.test/Detail"));

            Assert.Equal(slug, notFound.Slug);
            Assert.Null(UrlProviderController.Instance.ResolveSlug(slug));
            // The not-found path must leave version 1 and its settings where they were.
            Assert.NotNull(VersionsRepository.Instance.GetVersionSettings(module.ModuleID, 1));
        }
    }
}
