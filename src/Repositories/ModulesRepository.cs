/*
 * Reads lists of integer ids for detail-type visualizers from the database through the platform's
 * data provider, with one stored procedure per query. Each method reads the first column of every
 * returned row as an int into a new list, so a query with no rows gives an empty list. The service
 * locator creates instances through GetFactory.
 */
using System;
using System.Collections.Generic;
using DotNetNuke.Data;
using DotNetNuke.Framework;

namespace Welsatix.StructuredContent.Visualizer.Components.Repositories
{
    internal class ModulesRepository : ServiceLocator<IModulesRepository, ModulesRepository>, IModulesRepository
    {
        private readonly DataProvider _dataProvider;

        public ModulesRepository()
        {
            _dataProvider = DataProvider.Instance();
        }

        public IEnumerable<int> GetDetailVisualizerModuleIdsOnTab(int tabId)
        {
            var ids = new List<int>();

            // The using block disposes the reader even if reading throws. Only column 0 of each
            // row is read, so the procedure's first column must hold an integer id.
            using (var reader = _dataProvider.ExecuteReader("StructuredContent_Visualizers_GetDetailVisualizerModuleIdsOnTab", tabId))
            {
                while (reader.Read())
                {
                    ids.Add(reader.GetInt32(0));
                }
            }

            return ids;
        }

        public IEnumerable<int> GetDetailVisualizerTabIds(string contentTypeId)
        {
            var ids = new List<int>();

            using (var reader = _dataProvider.ExecuteReader("StructuredContent_Visualizers_GetDetailVisualizerTabIds", contentTypeId))
            {
                while (reader.Read())
                {
                    ids.Add(reader.GetInt32(0));
                }
            }

            return ids;
        }

        protected override Func<IModulesRepository> GetFactory()
        {
            return () => new ModulesRepository();
        }
    }
}
