/*
 * Serializable per-module visualizer configuration: instance, visualizer and details-visualizer
 * ids, content type, selected content items, visualizer type, optional details page, dynamic
 * filtering switch and a referenced instance id.
 */
using System;
using System.Collections.Generic;
using Welsatix.StructuredContent.Library.Components.VisualizerInstances.Dto;

namespace Welsatix.StructuredContent.Visualizer.Components.Entities
{
    [Serializable]
    public class Settings
    {
        public string VisualizerInstanceId { get; set; }
        public string DetailsVisualizerId { get; set; }
        public string VisualizerId { get; set; }
        public string ContentTypeId { get; set; }
        public IEnumerable<string> ContentItemIds { get; set; }
        public VisualizerType VisualizerType { get; set; }
        /// <summary>
        /// Null when no details page is set; a set value is treated as a page id.
        /// </summary>
        public int? DetailsPageId { get; set; }
        public bool DynamicFilteringEnabled { get; set; }
        public string ReferencedVisualizerInstanceId { get; set; }
    }
}
