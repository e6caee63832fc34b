/*
 * One id remapping applied during import: the item type, the old and new ids, and whether the
 * remapping should be used.
 */
namespace Welsatix.StructuredContent.Visualizer.Components.ImportExport.Dto
{
    public class ImportSystemItemReplaceInfo
    {
        public string Type { get; set; }
        /// <summary>
        /// When false, the import discards the entry and the id fields may be unset.
        /// </summary>
        public bool ValidReplacement { get; set; }
        public string OldId { get; set; }
        public string NewId { get; set; }

        public override string ToString()
        {
            return $"Type={Type}, ValidReplacement={ValidReplacement}, OldId={OldId}, NewId={NewId}";
        }
    }
}
