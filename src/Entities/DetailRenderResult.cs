/*
 * Data returned when a single detail item is rendered: the base render output plus the item's
 * name, slug and update time.
 */
using System;

namespace Welsatix.StructuredContent.Visualizer.Components.Entities
{
    public class DetailRenderResult : RenderResult
    {
        public string Name { get; set; }

        public string Slug { get; set; }

        public DateTime UpdateDate { get; set; }
    }
}
