/*
 * Holds the single ModuleId column that RelationshipRepository reads and projects to ints.
 */
namespace Welsatix.StructuredContent.Visualizer.Components.Repositories.Dto
{
    public class Module
    {
        public int ModuleId { get; set; }
    }
}
