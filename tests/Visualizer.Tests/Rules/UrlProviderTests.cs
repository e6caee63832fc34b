/*
 * Checks StructuredContentVisualizerUrlProvider in both directions.
 * TransformFriendlyUrlToQueryString should turn a trailing slug on a Detail page into a
 * ContentItemSlug parameter, leave other pages' paths without parameters, and answer a renamed
 * slug with a 301 to the new slug on the same page. ChangeFriendlyUrl should drop the
 * ContentItemSlug label from built URLs. TabWithVisualizer gives a page its type only through a
 * relationship row, without a stored version.
 */
using System.Collections.Generic;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Tabs;
using DotNetNuke.Entities.Urls;
using Welsatix.StructuredContent.Library.Components.VisualizerInstances.Dto;
using Welsatix.StructuredContent.Visualizer.Components.Entities;
using Welsatix.StructuredContent.Visualizer.Components.UrlProvider;
using Xunit;

namespace Visualizer.Tests.Rules
{
    /// <summary>Friendly URLs of detail pages: StructuredContentVisualizerUrlProvider's transforms.</summary>
    public class UrlProviderTests
    {
        /// <summary>
        /// Portal 0, matching the pages that Site creates.
        /// </summary>
        private static readonly PortalAliasInfo Alias = new PortalAliasInfo { PortalID = 0, HTTPAlias = "site.test" };

        private static int TabWithVisualizer(string name, VisualizerType type)
        {
            var tabId = Site.AddTab(name);
            // Only a relationship row of version 1 is written, and its VisualizerInstanceType
            // carries the page type that each test varies.
            Site.Relate(Site.AddModule(tabId).ModuleID, 1, type, (Site.NewId(), ItemTypes.VisualizerInstance));
            return tabId;
        }

        private static string Transform(int tabId, string path, out int status, out string location)
        {
            var messages = new List<string>();
            // The path is split on '/', so "Page/2" arrives as two segments.
            return new StructuredContentVisualizerUrlProvider().TransformFriendlyUrlToQueryString(path.Split('/'), tabId, 0,
                new FriendlyUrlOptions(), "en-US", Alias, ref messages, out status, out location);
        }

        /// <summary>
        /// Only a Detail page maps the slug. A Page/2 path on a list-and-details page and a slug on
        /// a List page both give an empty query string, and all three cases answer 200.
        /// </summary>
        [Theory]
        [InlineData(VisualizerType.Detail, "my-article", "&ContentItemSlug=my-article")]
        [InlineData(VisualizerType.ListAndDetailsPage, "Page/2", "")]
        [InlineData(VisualizerType.List, "my-article", "")]
        public void ASlugOnADetailPageBecomesTheContentItemSlugParameter(VisualizerType onPage, string path, string expected)
        {
            var tabId = TabWithVisualizer(Site.Unique("Page"), onPage);

            Assert.Equal(expected, Transform(tabId, path, out var status, out _));
            Assert.Equal(200, status);
        }

        [Fact]
        public void ARenamedSlugRedirectsPermanentlyToTheNewSlugOnTheSamePage()
        {
            var name = Site.Unique("Renamed");
            var tabId = TabWithVisualizer(name, VisualizerType.Detail);
            string oldSlug = Site.Unique("old-article"), newSlug = Site.Unique("new-article");
            UrlProviderController.Instance.AddSlugRedirection(oldSlug, newSlug);

            // A redirect produces no query string; the location names the page and then the new
            // slug.
            Assert.Equal("", Transform(tabId, oldSlug, out var status, out var location));
            Assert.Equal(301, status);
            Assert.EndsWith("/" + name + "/" + newSlug, location);
        }

        /// <summary>
        /// A path without the label gives an empty string rather than the path itself.
        /// </summary>
        [Theory]
        [InlineData("/ContentItemSlug/my-article", "/my-article")]
        [InlineData("/Page/2/ContentItemSlug/my-article", "/Page/2/my-article")]
        [InlineData("/Page/2", "")]
        public void BuiltUrlsLoseTheContentItemSlugLabel(string path, string expected)
        {
            var ending = "";
            var messages = new List<string>();

            var changed = new StructuredContentVisualizerUrlProvider().ChangeFriendlyUrl(new TabInfo { TabName = "Details" }, path,
                new FriendlyUrlOptions(), "en-US", ref ending, out var useDnnPagePath, ref messages);

            Assert.Equal(expected, changed);
            // The page path is still expected to come from DNN.
            Assert.True(useDnnPagePath);
        }
    }
}
