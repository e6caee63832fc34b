/*
 * Builds the string cache keys for stored render results and the prefixes that clear groups of
 * them. Every key starts with the shared cache prefix, then RenderResult_ and the module id.
 * Except in the all-versions prefix, the version follows, so each prefix covers every key beneath
 * it. A CacheKey with a slug maps to a detail or related-content key. One without a slug maps to a
 * list key shaped by page, tags and filter.
 */
using System;
using System.Linq;
using DotNetNuke.Framework;
using Welsatix.StructuredContent.Visualizer.Components.Cache.Dto;
using Welsatix.StructuredContent.Visualizer.Components.Common;
using Welsatix.StructuredContent.Library.Components.VisualizerInstances.Dto;

namespace Welsatix.StructuredContent.Visualizer.Components.Cache
{
    public class CacheKeyGenerator : ServiceLocator<ICacheKeyGenerator, CacheKeyGenerator>, ICacheKeyGenerator
    {
        /// <summary>
        /// Covers every version of a module: module 5 gives DNN_Visualizer_RenderResult_5_, and the
        /// trailing underscore keeps module 55 outside it.
        /// </summary>
        private const string RenderResultCachePrefix = Constants.CachePrefix + "RenderResult_{0}_";
        private const string RenderResultVersionCachePrefix = Constants.CachePrefix + "RenderResult_{0}_{1}_";

        private const string RenderResultListKey = Constants.CachePrefix + "RenderResult_{0}_{1}_List_{2}.";
        private const string RenderResultListKeyWithTags = Constants.CachePrefix + "RenderResult_{0}_{1}_List_{2}.{3}.";
        /// <summary>
        /// The empty slot between the dots keeps a filter-only key such as List_1..x. distinct from
        /// a tags-only key such as List_1.x.
        /// </summary>
        private const string RenderResultListKeyWithFilter = Constants.CachePrefix + "RenderResult_{0}_{1}_List_{2}..{3}.";
        private const string RenderResultListKeyWithTagsAndWithFilter = Constants.CachePrefix + "RenderResult_{0}_{1}_List_{2}.{3}.{4}.";
        
        private const string RenderResultDetailKey = Constants.CachePrefix + "RenderResult_{0}_{1}_Detail_{2}.";
        private const string RenderResultRelatedContentKey = Constants.CachePrefix + "RenderResult_{0}_{1}_RelatedContent_{2}.";

        /// <summary>
        /// These three have no trailing separator so they match each entry of their kind, e.g.
        /// RenderResult_5_2_Detail matches RenderResult_5_2_Detail_my-slug.
        /// </summary>
        private const string AllRenderResultDetailsKey = Constants.CachePrefix + "RenderResult_{0}_{1}_Detail";
        private const string AllRenderResultListsKey = Constants.CachePrefix + "RenderResult_{0}_{1}_List";
        private const string AllRenderResultRelatedContentKey = Constants.CachePrefix + "RenderResult_{0}_{1}_RelatedContent";

        public string GetPrefixKeyForAll(int moduleId)
        {
            return string.Format(RenderResultCachePrefix, moduleId);
        }

        public string GetPrefixKeyForAll(CacheKey key)
        {
            return string.Format(RenderResultVersionCachePrefix, key.ModuleId, key.Version);
        }

        public string GetPrefixKeyForAllDetails(CacheKey key)
        {
            return string.Format(AllRenderResultDetailsKey, key.ModuleId, key.Version);
        }

        public string GetPrefixKeyForAllLists(CacheKey key)
        {
            return string.Format(AllRenderResultListsKey, key.ModuleId, key.Version);
        }

        public string GetPrefixKeyForRelatedContent(CacheKey key)
        {
            return string.Format(AllRenderResultRelatedContentKey, key.ModuleId, key.Version);
        }

        public string GetKeyAsString(CacheKey key)
        {
            var keyForDetail = GetKeyForDetail(key);
            // A non-empty slug always yields a detail or related-content key, so the list path is
            // reached only without a slug.
            if (!string.IsNullOrEmpty(keyForDetail))
            {
                return keyForDetail;
            }

            return GetKeyForList(key);
        }

        private string GetKeyForDetail(CacheKey key)
        {
            // detail
            if (string.IsNullOrEmpty(key.Slug))
            {
                return null;
            }

            // this key is only for referenced visualizer instances
            if (key.Type == VisualizerType.ContentReferenced)
            {
                // Related-content results get their own key family, so
                // GetPrefixKeyForRelatedContent can clear them apart from details.
                return string.Format(RenderResultRelatedContentKey, key.ModuleId, key.Version, key.Slug);
            }

            return string.Format(RenderResultDetailKey, key.ModuleId, key.Version, key.Slug);
        }

        private string GetKeyForList(CacheKey key)
        {
            // list
            if (!string.IsNullOrEmpty(key.Slug))
            {
                return null;
            }

            // An empty tags array still counts as tags and yields List_1.. rather than List_1., so
            // it is cached apart from a request with no tags.
            bool hasTags = key.Tags != null;
            bool hasFilter = !string.IsNullOrEmpty(key.Filter);
            
            bool hasTagsAndFilter = hasTags && hasFilter;
            bool hasTagsWithoutFilter = hasTags && !hasFilter;
            bool hasFilterWithoutTags = hasFilter && !hasTags;
            
            if (hasTagsWithoutFilter)
            {
                var tagsKey = GetTagsKey(key);
                return string.Format(RenderResultListKeyWithTags, key.ModuleId, key.Version, key.Page, tagsKey);
            }

            if (hasFilterWithoutTags)
            {
                return string.Format(RenderResultListKeyWithFilter, key.ModuleId, key.Version, key.Page, key.Filter);
            }

            if (hasTagsAndFilter)
            {
                var tagsKey = GetTagsKey(key);
                return string.Format(RenderResultListKeyWithTagsAndWithFilter, key.ModuleId, key.Version, key.Page, tagsKey, key.Filter);
            }

            return string.Format(RenderResultListKey, key.ModuleId, key.Version, key.Page);
        }

        private static string GetTagsKey(CacheKey key)
        {
            // Sorting before joining makes b,a and a,b share one key, for example List_1.a,b.
            return string.Join(",", key.Tags.OrderBy(t => t));
        }

        protected override Func<ICacheKeyGenerator> GetFactory()
        {
            return () => new CacheKeyGenerator();
        }
    }
}
