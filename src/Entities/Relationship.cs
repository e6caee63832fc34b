/*
 * Serializable link between one version of a module and a content item, identified by a Guid and
 * typed by strings.
 */
using System;

namespace Welsatix.StructuredContent.Visualizer.Components.Entities
{
    [Serializable]
    public class Relationship
    {
        public int ModuleId { get; set; }
        public int Version { get; set; }
        public string Type { get; set; }
        public string VisualizerInstanceType { get; set; }
        public Guid ItemId { get; set; }

        /// <summary>
        /// Prints every field in one line; the import code uses this string in its info logs.
        /// </summary>
        public override string ToString()
        {
            return $"ModuleId={ModuleId}, Version={Version}, Type={Type}, VisualizerInstanceType={VisualizerInstanceType}, ItemId={ItemId}";
        }
    }
}
