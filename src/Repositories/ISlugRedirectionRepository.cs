/*
 * Internal contract mapping a slug to its redirect target, with lookup, add and delete by source
 * slug.
 */
namespace Welsatix.StructuredContent.Visualizer.Components.Repositories
{
    internal interface ISlugRedirectionRepository
    {
        string GetSlugRedirection(string slug);

        void AddSlugRedirection(string slug, string redirectTo);

        void DeleteSlugRedirection(string slug);
    }
}
