/*
 * Exposes this assembly's version as a string, read once, e.g. 1.2.0.0.
 */
using System.Reflection;

namespace Welsatix.StructuredContent.Visualizer.Components.Common
{
    public static class ModuleAssembly
    {
        public static readonly string Version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
    }
}
