/*
 * Holds the instance type name that the listener matches as Basic.
 */
namespace Welsatix.StructuredContent.Visualizer.Components.Integrations
{
    public class VisualizerInstanceType
    {
        public const string Basic = "Basic";
    }
}
