/*
 * Identifies one cached render result: module, version and page, plus an optional slug, tags,
 * filter and visualizer type that CacheKeyGenerator turns into a string.
 */
using Welsatix.StructuredContent.Library.Components.VisualizerInstances.Dto;

namespace Welsatix.StructuredContent.Visualizer.Components.Cache.Dto
{
    public class CacheKey
    {
        public int Page { get; set; } = 1;

        public CacheKey(int moduleId, int version)
        {
            ModuleId = moduleId;
            Version = version;
        }

        public int ModuleId { get; set; }

        public int Version { get; set; }

        public string Slug { get; set; }

        public string[] Tags { get; set; }

        public string Filter { get; set; }

        public VisualizerType Type { get; set; }
    }
}
