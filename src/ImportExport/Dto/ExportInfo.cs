/*
 * Payload deserialized from a module's export content. It carries the module settings, a token for
 * the remote content import, the content type and visualizers used, the module's item
 * relationships and the visualizer instance configuration. The import matches system content types
 * and visualizers by name and remaps their ids on the target site.
 */
using System.Collections.Generic;
using System.Linq;
using Welsatix.StructuredContent.Library.Components.VisualizerInstances.Dto;
using Welsatix.StructuredContent.Visualizer.Components.Repositories.Dto;

namespace Welsatix.StructuredContent.Visualizer.Components.ImportExport.Dto
{
    public class ExportInfo
    {
        public Settings Settings { get; set; }
        public string ExportToken { get; set; }
        public ContentTypeInfo ContentTypeInfo { get; set; }
        public IEnumerable<VisualizerInfo> VisualizersInfo { get; set; }
        public IEnumerable<Item> Relationships { get; set; }
        public VisualizerInstance VisualizerInstance { get; set; }
        /// <summary>
        /// Builds a multi-line log string, one labelled line per member. Null objects print as
        /// empty, and the list members join their entries with ";".
        /// </summary>
        public override string ToString()
        {
            var visualizersInfoString = VisualizersInfo != null ? string.Join(";", VisualizersInfo.Select(x => x.ToString()).ToList()) : string.Empty;
            var relationshipsString = Relationships != null ? string.Join(";", Relationships.Select(x => x.ToString()).ToList()) : string.Empty;
            return
                $"Settings: {Settings?.ToString() ?? ""}.\n" +
                $"ExportToken: {ExportToken}\n" +
                $"ContentTypeInfo: {ContentTypeInfo?.ToString() ?? ""}\n" +
                $"VisualizersInfo: {visualizersInfoString}\n" +
                $"Relationships: {relationshipsString}\n" +
                $"VisualizerInstance: {VisualizerInstance?.ToString() ?? ""}";
        }
    }
}
