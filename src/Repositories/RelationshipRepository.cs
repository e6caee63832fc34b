/*
 * Reads and writes item-to-module relationship rows through named stored procedures via the
 * DotNetNuke DataProvider. Reader results are mapped onto DTOs or Relationship entities by CBO,
 * which matches column names to property names. Deletes can be scoped by item id, by module, or by
 * module and version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Welsatix.StructuredContent.Visualizer.Components.Entities;
using Welsatix.StructuredContent.Visualizer.Components.Repositories.Dto;
using DotNetNuke.Common.Utilities;
using DotNetNuke.Data;
using DotNetNuke.Framework;

namespace Welsatix.StructuredContent.Visualizer.Components.Repositories
{
    public class RelationshipRepository : ServiceLocator<IRelationshipRepository, RelationshipRepository>, IRelationshipRepository
    {
        /// <summary>
        /// Provider instance taken once at construction; every method sends it a procedure name
        /// plus positional parameters.
        /// </summary>
        private readonly DataProvider _dataProvider;

        public RelationshipRepository()
        {
            _dataProvider = DataProvider.Instance();
        }

        protected override Func<IRelationshipRepository> GetFactory()
        {
            return () => new RelationshipRepository();
        }

        public IEnumerable<int> GetModuleIdsByItemId(string itemId)
        {
            // Rows are first mapped onto Dto.Module, since CBO needs a type with a matching
            // property, and only then projected to plain ids.
            var modules = CBO.FillCollection<Dto.Module>(_dataProvider.ExecuteReader("StructuredContent_Visualizers_GetModuleIdsByItemId", itemId));

            // The Select is lazy, but it runs over the list that has already been filled, so the
            // database is not queried again when the result is enumerated.
            return modules.Select(m => m.ModuleId);
        }

        public IEnumerable<Dto.Item> GetItemsByModuleId(int moduleId)
        {
            return CBO.FillCollection<Dto.Item>(_dataProvider.ExecuteReader("StructuredContent_Visualizers_GetItemsByModuleId", moduleId));
        }

        /// <summary>
        /// Same mapping as GetItemsByModuleId, but limited to one version of the module.
        /// </summary>
        public IEnumerable<Dto.Item> GetItemsByModuleIdVersion(int moduleId, int version)
        {
            return CBO.FillCollection<Dto.Item>(_dataProvider.ExecuteReader("StructuredContent_Visualizers_GetItemsByModuleIdVersion", moduleId, version));
        }

        public IEnumerable<Relationship> GetRelationshipsByItemId(string itemId)
        {
            return CBO.FillCollection<Relationship>(_dataProvider.ExecuteReader("StructuredContent_Visualizers_GetRelationshipsByItemId", itemId));
        }

        public IEnumerable<Relationship> GetRelationshipsByItemIdAndType(string itemId, string type)
        {
            return CBO.FillCollection<Relationship>(_dataProvider.ExecuteReader("StructuredContent_Visualizers_GetRelationshipsByItemIdAndType", itemId, type));
        }

        public IEnumerable<Relationship> GetRelationshipsByModuleIdVersion(int moduleId, int version)
        {
            return CBO.FillCollection<Relationship>(_dataProvider.ExecuteReader("StructuredContent_Visualizers_GetRelationshipsByModuleIdVersion", moduleId, version));
        }

        public void AddItemModuleRelationship(Relationship relationship)
        {
            // Parameters are positional, so this order must match the parameter order of the
            // stored procedure.
            _dataProvider.ExecuteNonQuery("StructuredContent_Visualizers_Add", 
                relationship.ItemId, 
                relationship.Type,
                relationship.VisualizerInstanceType,
                relationship.ModuleId,
                relationship.Version
                );
        }

        /// <summary>
        /// These three overloads differ only by parameter types: a string runs the by-item
        /// procedure, a single int the by-module one, and two ints the by-module-and-version one.
        /// </summary>
        public void DeleteItemModuleRelationship(string itemId)
        {
            _dataProvider.ExecuteNonQuery("StructuredContent_Visualizers_DeleteByItemId", itemId);
        }

        public void DeleteItemModuleRelationship(int moduleId)
        {
            _dataProvider.ExecuteNonQuery("StructuredContent_Visualizers_DeleteByModuleId", moduleId);
        }

        public void DeleteItemModuleRelationship(int moduleId, int version)
        {
            _dataProvider.ExecuteNonQuery("StructuredContent_Visualizers_DeleteByModuleIdVersion", moduleId, version);
        }
    }
}
