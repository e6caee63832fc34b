/*
 * Open Graph values for a rendered page: title, content, keywords, link and image URL.
 */
namespace Welsatix.StructuredContent.Visualizer.Components.Entities
{
    public class OpenGraphInfo
    {
        public string Title { get; set; }
        public string Content { get; set; }
        public string KeyWords { get; set; }
        public string Link { get; set; }
        public string ImageUrl { get; set; }
    }
}
