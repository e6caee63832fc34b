/*
 * Serializable pair holding a validity flag and a render result kept as a string.
 */
using System;

namespace Welsatix.StructuredContent.Visualizer.Components.Entities
{
    [Serializable]
    public class RenderResultMetadata
    {
        public bool Valid { get; set; }
        public string RenderResult { get; set; }
    }
}
