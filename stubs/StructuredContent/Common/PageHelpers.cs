// Stand-in of the maker's library: page helpers (Open Graph meta tags, 404 answer) and their DTO.
using System.Web;
using System.Web.UI.HtmlControls;
using DotNetNuke.Framework;
using DotNetNuke.UI.Modules;

namespace Welsatix.Common.Dto
{
    public class OpenGraphInfo
    {
        public string Title { get; set; }
        public string Content { get; set; }
        public string KeyWords { get; set; }
        public string Link { get; set; }
        public string ImageUrl { get; set; }
    }
}

namespace Welsatix.Common
{
    public static class OpenGraph
    {
        /// <summary>Sets the page title, description and keywords, and adds the og: meta tags to the page header.</summary>
        public static void SetPageMetaAndOpenGraph(CDefault page, ModuleInstanceContext moduleContext, Dto.OpenGraphInfo info)
        {
            if (!string.IsNullOrEmpty(info.Title))
            {
                page.Title = info.Title;
            }
            if (!string.IsNullOrEmpty(info.Content))
            {
                page.Description = info.Content;
            }
            if (!string.IsNullOrEmpty(info.KeyWords))
            {
                page.KeyWords = info.KeyWords;
            }
            if (page.Header == null)
            {
                return;
            }
            AddMeta(page, "og:title", info.Title);
            AddMeta(page, "og:description", info.Content);
            AddMeta(page, "og:url", info.Link);
            AddMeta(page, "og:image", info.ImageUrl);
        }

        private static void AddMeta(CDefault page, string property, string content)
        {
            if (string.IsNullOrEmpty(content))
            {
                return;
            }
            var meta = new HtmlMeta { Content = content };
            meta.Attributes["property"] = property;
            page.Header.Controls.Add(meta);
        }
    }

    public static class NavigationHelper
    {
        /// <summary>Answers the request with 404 and ends the response.</summary>
        public static void Return404Response(HttpResponse response, ModuleInstanceContext moduleContext)
        {
            response.Clear();
            response.StatusCode = 404;
            response.StatusDescription = "Not Found";
            response.TrySkipIisCustomErrors = true;
            response.End();
        }
    }
}
