/*
 * Row shape that RelationshipRepository fills from item queries, with a ToString meant for log
 * output.
 */
using System;

namespace Welsatix.StructuredContent.Visualizer.Components.Repositories.Dto
{
    public class Item
    {
        public Guid ItemId { get; set; }

        public string Type { get; set; }

        public override string ToString()
        {
            return string.Format("ItemId={0}, Type={1}", ItemId, Type);
        }
    }
}
