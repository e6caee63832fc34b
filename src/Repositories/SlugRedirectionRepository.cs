/*
 * Maps an old slug to the slug it now redirects to, stored through three stored procedures for
 * lookup, add and delete. Each call passes the slug as the key.
 */
using System;
using DotNetNuke.Data;
using DotNetNuke.Framework;

namespace Welsatix.StructuredContent.Visualizer.Components.Repositories
{
    internal class SlugRedirectionRepository : ServiceLocator<ISlugRedirectionRepository, SlugRedirectionRepository>, ISlugRedirectionRepository
    {
        private readonly DataProvider _dataProvider;

        public SlugRedirectionRepository()
        {
            _dataProvider = DataProvider.Instance();
        }

        public string GetSlugRedirection(string slug)
        {
            // ExecuteScalar returns the first column of the first row the procedure yields, read
            // as a string.
            return _dataProvider.ExecuteScalar<string>("StructuredContent_Visualizers_GetSlugRedirection", slug);
        }

        public void AddSlugRedirection(string slug, string redirectTo)
        {
            // redirectTo is stored as given, next to the slug it replaces.
            _dataProvider.ExecuteNonQuery("StructuredContent_Visualizers_AddSlugRedirection", slug, redirectTo);
        }

        public void DeleteSlugRedirection(string slug)
        {
            _dataProvider.ExecuteNonQuery("StructuredContent_Visualizers_DeleteSlugRedirection", slug);
        }

        protected override Func<ISlugRedirectionRepository> GetFactory()
        {
            return () => new SlugRedirectionRepository();
        }
    }
}
