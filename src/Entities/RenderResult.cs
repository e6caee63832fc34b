/*
 * Serializable render output: HTML plus its script and CSS file lists, the rendered content item
 * id and Open Graph data.
 */
using System;

namespace Welsatix.StructuredContent.Visualizer.Components.Entities
{
    [Serializable]
    public class RenderResult
    {
        public string[] Scripts { get; set; }
        public string[] CssFiles { get; set; }
        public string Html { get; set; }
        public string ContentItemId { get; set; }
        public OpenGraphInfo OpenGraphInfo { get; set; }
        /// <summary>
        /// Metadata and Pagination are dynamic, so they accept any shape and the compiler does not
        /// check it.
        /// </summary>
        public dynamic Metadata { get; set; }
        public dynamic Pagination { get; set; }
    }
}
