/*
 * Contract building search documents for a module changed since a UTC time, and deleting documents
 * for a relationship.
 */
using System.Collections.Generic;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Services.Search.Entities;
using Welsatix.StructuredContent.Visualizer.Components.Entities;

namespace Welsatix.StructuredContent.Visualizer.Components
{
    public interface IVisualizerSearchManager
    {
        IList<SearchDocument> GetModifiedSearchDocuments(ModuleInfo moduleInfo, System.DateTime beginDateUtc);

        void DeleteSearchDocuments(int portalId, Relationship relationship);
    }
}
