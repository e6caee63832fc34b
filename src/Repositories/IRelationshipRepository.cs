/*
 * Contract for storing and querying links between content items and modules, looked up by item id,
 * module id, module id and version, or item id and relationship type.
 */
using System.Collections.Generic;
using Welsatix.StructuredContent.Visualizer.Components.Entities;
using Welsatix.StructuredContent.Visualizer.Components.Repositories.Dto;

namespace Welsatix.StructuredContent.Visualizer.Components.Repositories
{
    public interface IRelationshipRepository
    {
        IEnumerable<int> GetModuleIdsByItemId(string itemId);

        IEnumerable<Relationship> GetRelationshipsByItemId(string itemId);
        
        IEnumerable<Relationship> GetRelationshipsByModuleIdVersion(int moduleId, int version);
        
        /// <summary>
        /// Takes no version, unlike GetItemsByModuleIdVersion below.
        /// </summary>
        IEnumerable<Item> GetItemsByModuleId(int moduleId);
        
        IEnumerable<Item> GetItemsByModuleIdVersion(int moduleId, int version);

        IEnumerable<Relationship> GetRelationshipsByItemIdAndType(string itemId, string type);
        
        void AddItemModuleRelationship(Relationship relationship);

        /// <summary>
        /// The delete overloads remove relationships by item id, by module id alone, or by module
        /// id and version.
        /// </summary>
        void DeleteItemModuleRelationship(string itemId);

        void DeleteItemModuleRelationship(int moduleId);

        void DeleteItemModuleRelationship(int moduleId, int version);
    }
}
