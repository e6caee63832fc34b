/*
 * Two flags for what a user may do: manage content and edit settings.
 */
namespace Welsatix.StructuredContent.Visualizer.Components.Entities
{
    public class Permissions
    {
        public bool ManageContent { get; set; }

        public bool EditSettings { get; set; }
    }
}
