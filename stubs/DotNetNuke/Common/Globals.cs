// Stand-in of the host platform: Globals (page URLs, app-relative URLs, edit mode).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Hosting;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Tabs;
using DotNetNuke.Entities.Urls;

namespace DotNetNuke.Common
{
    public static class Globals
    {
        public static string NavigateURL()
        {
            return NavigateURL(PortalSettings.Current.ActiveTab.TabID);
        }

        public static string NavigateURL(int tabId)
        {
            return NavigateURL(tabId, PortalSettings.Current, string.Empty);
        }

        /// <summary>
        /// A known page gives the friendly form {alias}/{TabPath}[/ctl/{controlKey}]/{key}/{value}..., passed through every
        /// extension URL provider registered for the portal; an unknown page gives {alias}/Default.aspx?TabId=N&amp;...
        /// </summary>
        public static string NavigateURL(int tabId, PortalSettings settings, string controlKey, params string[] additionalParameters)
        {
            settings = settings ?? PortalSettings.Current;
            var pairs = (additionalParameters ?? new string[0]).SelectMany(p => (p ?? "").Split('&')).Where(p => p.Length > 0).ToList();
            var tab = tabId < 0 ? null : TabController.Instance.GetTab(tabId, settings.PortalId);
            if (tab == null)
            {
                return BaseUrl(settings) + "/Default.aspx?TabId=" + tabId
                       + (string.IsNullOrEmpty(controlKey) ? "" : "&ctl=" + controlKey)
                       + string.Concat(pairs.Select(p => "&" + p));
            }

            var pagePath = tab.TabPath.Replace("//", "/");
            var path = (string.IsNullOrEmpty(controlKey) ? "" : "/ctl/" + controlKey) + string.Concat(pairs.Select(p =>
            {
                var pair = p.Split(new[] { '=' }, 2);
                return "/" + pair[0] + (pair.Length > 1 && pair[1].Length > 0 ? "/" + pair[1] : "");
            }));

            foreach (var provider in ExtensionUrlProviderController.GetProviders(settings.PortalId))
            {
                var endingPageName = "";
                var messages = new List<string>();
                var changed = provider.ChangeFriendlyUrl(tab, path, new FriendlyUrlOptions(), tab.CultureCode, ref endingPageName, out var useDnnPagePath, ref messages);
                if (!string.IsNullOrEmpty(changed))
                {
                    path = "/" + changed.TrimStart('/');
                    pagePath = useDnnPagePath ? pagePath : "";
                }
            }

            return BaseUrl(settings) + pagePath + path;
        }

        public static string ResolveUrl(string url)
        {
            if (string.IsNullOrEmpty(url) || !url.StartsWith("~"))
            {
                return url;
            }

            return (HttpRuntime.AppDomainAppVirtualPath ?? "/").TrimEnd('/') + url.Substring(1);
        }

        public static bool IsEditMode()
        {
            return PortalSettings.Current.UserMode == PortalSettings.Mode.Edit;
        }

        /// <summary>The current request, or null outside a request (or where ASP.NET refuses it, as at application start).</summary>
        internal static HttpRequest Request
        {
            get
            {
                try
                {
                    return HttpContext.Current?.Request;
                }
                catch (HttpException)
                {
                    return null;
                }
            }
        }

        /// <summary>Maps a site path (~/ or /) to a file: through the hosting environment when hosted, else under the program's folder.</summary>
        internal static string MapPath(string virtualPath)
        {
            // Mono maps through the current request, so off the request thread the site's root is used.
            var mapped = HostingEnvironment.IsHosted ? HostingEnvironment.MapPath(virtualPath) : null;
            if (mapped != null)
            {
                return mapped;
            }

            return Path.Combine(HostingEnvironment.IsHosted ? HttpRuntime.AppDomainAppPath : AppDomain.CurrentDomain.BaseDirectory, virtualPath.TrimStart('~', '/').Replace('/', Path.DirectorySeparatorChar));
        }

        private static string BaseUrl(PortalSettings settings)
        {
            var alias = settings.PortalAlias?.HTTPAlias;
            if (string.IsNullOrEmpty(alias))
            {
                return ResolveUrl("~").TrimEnd('/');
            }

            return (Request?.Url.Scheme ?? "http") + "://" + alias.TrimEnd('/');
        }
    }
}
