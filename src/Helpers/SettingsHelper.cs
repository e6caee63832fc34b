/*
 * Static helpers that read the Repositories.Dto Settings type to build the details page URL and to
 * split a filter parameter into tags.
 */
using System.Linq;
using Welsatix.StructuredContent.Visualizer.Components.Repositories.Dto;
using DotNetNuke.Common;

namespace Welsatix.StructuredContent.Visualizer.Components.Helpers
{
    public class SettingsHelper
    {
        /// <summary>
        /// Returns an empty string when no details page is set; otherwise DNN's Globals.NavigateURL
        /// builds the URL for that page id.
        /// </summary>
        public static string GetDetailsUrl(Settings settings)
        {
            if (settings.DetailsPageId == null)
            {
                return string.Empty;
            }
            return Globals.NavigateURL(settings.DetailsPageId.Value);
        }

        /// <summary>
        /// Returns null when the filter is empty or dynamic filtering is off. Otherwise it splits
        /// on commas and trims each part, so "news, sports" gives ["news", "sports"] and "a,,b"
        /// keeps an empty middle tag.
        /// </summary>
        public static string[] GetTagsFiltering(Settings settings, string filterParam)
        {
            if (string.IsNullOrEmpty(filterParam) || !settings.DynamicFilteringEnabled)
            {
                return null;
            }
            var tags = filterParam.Split(',').Select(t => t.Trim()).ToArray();
            return tags.Length > 0 ? tags : null;
        }
    }
}
