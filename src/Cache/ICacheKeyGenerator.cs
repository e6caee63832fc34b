/*
 * Contract for turning a CacheKey into its stored key, and into prefixes that clear all results,
 * details, lists or related content.
 */
using Welsatix.StructuredContent.Visualizer.Components.Cache.Dto;

namespace Welsatix.StructuredContent.Visualizer.Components.Cache
{
    public interface ICacheKeyGenerator
    {
        string GetPrefixKeyForAll(int moduleId);
        string GetPrefixKeyForAll(CacheKey key);
        string GetPrefixKeyForAllDetails(CacheKey key);
        string GetPrefixKeyForAllLists(CacheKey key);
        string GetPrefixKeyForRelatedContent(CacheKey key);
        string GetKeyAsString(CacheKey key);
    }
}
