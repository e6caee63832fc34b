/*
 * Exposes the structured content visualizer URL as a plain string.
 */
namespace Welsatix.StructuredContent.Visualizer.Components.Repositories
{
    internal interface IServiceEndPointsRepository
    {
        string GetStructuredContentVisualizerUrl();
    }
}
