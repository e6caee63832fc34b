/*
 * Visualizer settings for a module that SettingsRepository and VersionsRepository store as JSON.
 */
using System;
using Welsatix.StructuredContent.Library.Components.VisualizerInstances.Dto;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Welsatix.StructuredContent.Visualizer.Components.Repositories.Dto
{
    [Serializable]
    public class Settings
    {
        public string VisualizerInstanceId { get; set; }
        
        /// <summary>
        /// StringEnumConverter writes the enum by member name rather than by number, so stored JSON
        /// depends on VisualizerType member names staying the same.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public VisualizerType VisualizerType { get; set; }

        public int? DetailsPageId { get; set; }

        public bool DynamicFilteringEnabled { get; set; }

        public string ReferencedVisualizerInstanceId { get; set; }

        public override string ToString()
        {
            // Built from two format calls joined together; used for readable log lines.
            return string.Format("VisualizerInstanceId={0}, VisualizerType={1}, DetailsPageId?={2}, ", VisualizerInstanceId, VisualizerType, DetailsPageId) +
                string.Format("DynamicFilteringEnabled={0}, ReferencedVisualizerInstanceId={1}", DynamicFilteringEnabled, ReferencedVisualizerInstanceId);
        }
    }
}
