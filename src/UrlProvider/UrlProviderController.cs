/*
 * Answers two cached lookups for the URL provider: whether a tab holds a detail visualizer, and
 * whether a slug redirects to another slug. On a cache miss, CBO.GetCachedObject runs a callback
 * that queries the repositories and stores the result under a per-tab or per-slug key built from
 * the constants below. Adding or deleting a slug redirection clears the affected slug keys after
 * the database write. ClearTabCache drops a tab's cached flag, so callers must invoke it after
 * changing the modules on a tab.
 */
using System;
using System.Linq;
using DotNetNuke.Common.Utilities;
using DotNetNuke.Framework;
using Welsatix.StructuredContent.Visualizer.Components.Common;
using Welsatix.StructuredContent.Visualizer.Components.Repositories;

namespace Welsatix.StructuredContent.Visualizer.Components.UrlProvider
{
    public class UrlProviderController : ServiceLocator<IUrlProviderController, UrlProviderController>, IUrlProviderController
    {
        /// <summary>
        /// ClearTabCache must use this same key.
        /// </summary>
        private const string ContainsVisualizerModuleOfDetailTypeKey = Constants.CachePrefix + "ContainsVisualizerModuleOfDetailType_{0}";
        /// <summary>
        /// Example: slug "red-shirt" is cached under the cache prefix followed by
        /// "ResolveSlug_red-shirt", and ClearSlugCache formats the same key.
        /// </summary>
        private const string ResolveSlugKey = Constants.CachePrefix + "ResolveSlug_{0}";

        private readonly ISlugRedirectionRepository _slugRedirectionRepository;
        private readonly IModulesRepository _modulesRepository;
        
        public UrlProviderController()
        {
            _slugRedirectionRepository = ServiceLocator<ISlugRedirectionRepository, SlugRedirectionRepository>.Instance;
            _modulesRepository = ServiceLocator<IModulesRepository, ModulesRepository>.Instance;
        }

        protected override Func<IUrlProviderController> GetFactory()
        {
            return () => new UrlProviderController();
        }

        public bool ContainsVisualizerModuleOfDetailType(int tabId)
        {
            // On a cache miss the callback runs with tabId as ParamList[0], and its bool is kept
            // for the cache timeout. A detail visualizer added to the tab later is not seen until
            // ClearTabCache runs or the entry expires.
            return CBO.GetCachedObject<bool>(
                new CacheItemArgs(
                    String.Format(ContainsVisualizerModuleOfDetailTypeKey, tabId),
                    Constants.CacheTimeout,
                    Constants.CachePriority,
                    tabId
                ),
                ContainsVisualizerModuleOfDetailTypeCallback);
        }

        public void AddSlugRedirection(string slug, string redirectToSlug)
        {
            _slugRedirectionRepository.AddSlugRedirection(slug, redirectToSlug);

            // Both slugs are cleared. The source slug now resolves to a redirect, and the target's
            // own cached resolution is dropped so it is read again on next use.
            ClearSlugCache(slug);
            ClearSlugCache(redirectToSlug);
        }

        private object ContainsVisualizerModuleOfDetailTypeCallback(CacheItemArgs cacheItemArgs)
        {
            var tabId = (int) cacheItemArgs.ParamList[0];

            return _modulesRepository.GetDetailVisualizerModuleIdsOnTab(tabId).Any();
        }

        public SlugResolution ResolveSlug(string slug)
        {
            var resolution = CBO.GetCachedObject<SlugResolution>(
                new CacheItemArgs(
                    String.Format(ResolveSlugKey, slug),
                    Constants.CacheTimeout,
                    Constants.CachePriority,
                    slug
                ),
                ResolveSlugCallback);

            // A slug with no redirection is cached as an entry with an empty RedirectTo rather
            // than as null, so misses are cached too; that marker is turned back into null here.
            // Example: no row for "red-shirt" gives null, while a row pointing to "new-name" gives
            // HttpStatus 301 and RedirectTo "new-name".
            return resolution.RedirectTo == "" ? null : resolution;
        }

        private object ResolveSlugCallback(CacheItemArgs cacheItemArgs)
        {
            var fromSlug = (string) cacheItemArgs.ParamList[0];

            var toSlug = _slugRedirectionRepository.GetSlugRedirection(fromSlug);

            if (toSlug == null)
            {
                return new SlugResolution{RedirectTo = ""};
            }

            return new SlugResolution {HttpStatus = 301, RedirectTo = toSlug};
        }

        public void DeleteSlugRedirection(string slug)
        {
            // The row is deleted before the cache is cleared, so a request in between cannot cache
            // the old redirect again.
            _slugRedirectionRepository.DeleteSlugRedirection(slug);

            ClearSlugCache(slug);
        }

        public void ClearTabCache(int tabId)
        {
            DataCache.ClearCache(String.Format(ContainsVisualizerModuleOfDetailTypeKey, tabId));
        }

        private void ClearSlugCache(string slug)
        {
            DataCache.ClearCache(String.Format(ResolveSlugKey, slug));
        }
    }

    public class SlugResolution
    {
        /// <summary>
        /// Stays zero when the slug has no redirection; ResolveSlugCallback sets 301 only when a
        /// target exists.
        /// </summary>
        public int HttpStatus { get; set; }
        public string RedirectTo { get; set; }
    }
}
