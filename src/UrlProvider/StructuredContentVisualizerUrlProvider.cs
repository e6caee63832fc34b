/*
 * Maps friendly URLs on pages that hold a detail visualizer to the content item slug query
 * parameter, and sends permanent redirects when a slug has been renamed. For incoming requests,
 * TransformFriendlyUrlToQueryString skips platform resource paths and falls back to the home tab.
 * It then asks UrlProviderController whether the tab has a detail visualizer and whether the slug
 * redirects. It returns either a query string or a 301 location. For generated URLs,
 * ChangeFriendlyUrl removes the "ContentItemSlug/" marker from the path.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using DotNetNuke.Common;
using DotNetNuke.Common.Utilities;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Tabs;
using DotNetNuke.Entities.Urls;
using DotNetNuke.Framework;
using Welsatix.StructuredContent.Visualizer.Components.Common;

namespace Welsatix.StructuredContent.Visualizer.Components.UrlProvider
{
    [Serializable]
// ReSharper disable once InconsistentNaming
    public class StructuredContentVisualizerUrlProvider : ExtensionUrlProvider
    {
        /// <summary>
        /// Requests whose raw URL contains any of these paths are left to the platform, because
        /// they address existing handlers, modules or services rather than content item pages.
        /// </summary>
        private const string DoNotRewriteRegex = "/DesktopModules/|/ctl/|/Providers/|/LinkClick\\.aspx|/Sitemap\\.aspx|/profilepic\\.ashx|/DnnImageHandler\\.ashx|/DependencyHandler\\.axd|/__browserLink/|/API/";

        private static readonly Regex ReplacingRegEx = new Regex("ContentItemSlug/(?<slug>[^/]+)", RegexOptions.IgnoreCase);
        /// <summary>
        /// A path segment equal to any of these names, compared without regard to case, means the
        /// URL already carries a known parameter, so the provider does not rewrite it.
        /// </summary>
        private readonly string[] _knownParameters = {Constants.RequestContentItemSlugParamName, Constants.RequestPageParamName, Constants.RequestFilterByTagsParamName, "ctl"};

        public override bool AlwaysUsesDnnPagePath(int portalId)
        {
            return true;
        }

        public override string ChangeFriendlyUrl(TabInfo tab, string friendlyUrlPath, FriendlyUrlOptions options, string cultureCode, ref string endingPageName,
            out bool useDnnPagePath, ref List<string> messages)
        {
            //If we're rewritting to include an unrecoginzed slug parameter, need to fix it up here
            useDnnPagePath = true;
            // Example: "/products/ContentItemSlug/red-shirt" matches with slug "red-shirt". The
            // whole match is replaced by the slug, so the path becomes "/products/red-shirt". With
            // no match, an empty string is returned.
            var match = ReplacingRegEx.Match(friendlyUrlPath);
            
            if (!match.Success)
            {
                return "";
            }

            var slug = match.Groups["slug"].Value;
            if (!string.IsNullOrEmpty(slug))
            {
                return friendlyUrlPath.Replace(match.Captures[0].Value, slug);
            }
            return ""; 
        }

        public override bool CheckForRedirect(int tabId, int portalid, string httpAlias, Uri requestUri, NameValueCollection queryStringCol,
            FriendlyUrlOptions options, out string redirectLocation, ref List<string> messages)
        {
            // No redirect is raised here. Renamed slugs are redirected from
            // TransformFriendlyUrlToQueryString through its status and location outputs.
            redirectLocation = null;
            return false;
        }

        public override Dictionary<string, string> GetProviderPortalSettings()
        {
            return null;
        }

        public override string TransformFriendlyUrlToQueryString(string[] urlParms, int tabId, int portalId, FriendlyUrlOptions options,
            string cultureCode, PortalAliasInfo portalAlias, ref List<string> messages, out int status, out string location)
        {
            status = 200;
            location = null;

            //Cannot handle alread existing resources
            if (HttpContext.Current != null && RegexUtils.GetCachedRegex(DoNotRewriteRegex, RegexOptions.IgnoreCase).IsMatch(HttpContext.Current.Request.RawUrl))
            {
                return string.Empty;
            }

            // A null tab id is replaced by the portal's home tab, so slugs on the home page can
            // still be resolved.
            if (tabId == Null.NullInteger)
            {
                var tabSettings = new PortalSettings(tabId, portalAlias);
                tabId = tabSettings.HomeTabId;
            }

            //Only deal with tabs where there is a detail Visualizer on the tab
            if (!ServiceLocator<IUrlProviderController, UrlProviderController>.Instance.ContainsVisualizerModuleOfDetailType(tabId))
            {
                return "";
            }

            string slug = null;
            var slugParameterIndex = -1;

            // The loop overwrites slug on every pass, so the last segment wins. For ["red-shirt"],
            // slug is "red-shirt" at index 0. A known parameter in any position stops the rewrite.
            for (var i = 0; i < urlParms.Length; ++i)
            {
                if (IsKnownParameter(urlParms[i]))
                {
                    //Nopt interested in this - it's a special known parameter
                    return "";
                }
                
                slug = urlParms[i];
                slugParameterIndex = i;
            }

            var resolution = ServiceLocator<IUrlProviderController, UrlProviderController>.Instance.ResolveSlug(slug);
            if (resolution != null)
            {
                //Resolution needed
                var resolvedUrlParams = urlParms.ToList();

                // For a 301, the old slug in the parameter list is replaced by its target and the
                // full page URL is rebuilt from those parameters. The empty return tells the
                // platform to redirect to location instead of rewriting.
                if (resolution.HttpStatus == 301)
                {
                    resolvedUrlParams[slugParameterIndex] = resolution.RedirectTo;
                    var tabSettings = new PortalSettings(tabId, portalAlias);
                    location = DotNetNuke.Common.Globals.NavigateURL(tabId, tabSettings, string.Empty, CreateQueryStringFromParameters(resolvedUrlParams.ToArray(), -1));
                    status = resolution.HttpStatus;
                    return string.Empty;
                }

                // Otherwise the slug segment is dropped, and the resolved slug goes into the query
                // string ahead of the remaining parameters.
                resolvedUrlParams.RemoveAt(slugParameterIndex);
                return string.Format("&{0}={1}", Constants.RequestContentItemSlugParamName, resolution.RedirectTo)
                       + CreateQueryStringFromParameters(resolvedUrlParams.ToArray(), -1);
            }

            if (slug == null)
            {
                return "";
            }
            
            // Example: ["red-shirt"] with no redirection returns "&", the slug parameter name, and
            // "=red-shirt".
            return string.Format("&{0}={1}", Constants.RequestContentItemSlugParamName, slug);
        }

        private bool IsKnownParameter(string parameter)
        {
            return _knownParameters.Any(p => String.Equals(p, parameter, StringComparison.InvariantCultureIgnoreCase));
        }
    }
}
