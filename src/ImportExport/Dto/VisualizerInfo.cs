/*
 * Identifies an exported visualizer by id and name, and says whether it is a system visualizer.
 */
namespace Welsatix.StructuredContent.Visualizer.Components.ImportExport.Dto
{
    public class VisualizerInfo
    {
        public string VisualizerId { get; set; }
        public string VisualizerName { get; set; }
        public bool IsSystem { get; set; }

        /// <summary>
        /// One-line form used when the export is logged.
        /// </summary>
        public override string ToString()
        {
            return $"VisualizerId={VisualizerId}, VisualizerName={VisualizerName}, IsSystem={IsSystem}";
        }
    }
}
