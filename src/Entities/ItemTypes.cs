/*
 * Cache invalidation compares these member names with Relationship.Type strings, so renaming
 * breaks matching.
 */
namespace Welsatix.StructuredContent.Visualizer.Components.Entities
{
    public enum ItemTypes
    {
        ContentType,
        Visualizer,
        DetailsVisualizer,
        ContentItem,
        VisualizerInstance,
        ReferencedVisualizerInstance
    }
}
