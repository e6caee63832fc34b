/*
 * Groups detail render results into batches, with a flag that marks the final batch.
 */
using System.Collections.Generic;

namespace Welsatix.StructuredContent.Visualizer.Components.Entities
{
    public class DetailRenderResultBatch
    {
        /// <summary>
        /// The detail results in this batch.
        /// </summary>
        public IEnumerable<DetailRenderResult> RenderResults { get; set; }
        /// <summary>
        /// True when no further batches follow this one.
        /// </summary>
        public bool IsLastBatch { get; set; }
    }
}
