/*
 * Paging and filter input for a list query.
 */
namespace Welsatix.StructuredContent.Visualizer.Components.Entities
{
    public class ListQuery
    {
        /// <summary>
        /// The requested page.
        /// </summary>
        public int Page { get; set; }
        public string Filter { get; set; }
    }
}
