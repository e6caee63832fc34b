/*
 * Identifies an exported content type by id and name, and says whether it is a system type.
 */
namespace Welsatix.StructuredContent.Visualizer.Components.ImportExport.Dto
{
    public class ContentTypeInfo
    {
        public string ContentTypeId { get; set; }
        public string ContentTypeName { get; set; }
        public bool IsSystem { get; set; }

        /// <summary>
        /// One-line form used when the export is logged.
        /// </summary>
        public override string ToString()
        {
            return $"ContentTypeId={ContentTypeId}, ContentTypeName={ContentTypeName}, IsSystem={IsSystem}";
        }
    }
}
