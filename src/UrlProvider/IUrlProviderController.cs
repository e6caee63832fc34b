/*
 * Checks tabs for detail-type visualizer modules, manages slug redirections, resolves slugs and
 * clears a tab's cache.
 */
namespace Welsatix.StructuredContent.Visualizer.Components.UrlProvider
{
    public interface IUrlProviderController
    {
        bool ContainsVisualizerModuleOfDetailType(int tabId);

        void AddSlugRedirection(string slug, string redirectToSlug);

        SlugResolution ResolveSlug(string slug);

        void DeleteSlugRedirection(string slug);

        void ClearTabCache(int tabId);
    }
}
