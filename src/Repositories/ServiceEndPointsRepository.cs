/*
 * Looks up the visualizer service URL in the registry service under a configured key, and passes a
 * built-in URL as the fallback argument.
 */
using Welsatix.Microservices.Framework.Registry;
using DotNetNuke.Framework;
using System;
using Welsatix.StructuredContent.Visualizer.Components.Common;

namespace Welsatix.StructuredContent.Visualizer.Components.Repositories
{
    internal class ServiceEndPointsRepository : ServiceLocator<IServiceEndPointsRepository, ServiceEndPointsRepository>, IServiceEndPointsRepository
    {
        protected override Func<IServiceEndPointsRepository> GetFactory()
        {
            return () => new ServiceEndPointsRepository();
        }

        public string GetStructuredContentVisualizerUrl()
        {
            // The registry service is resolved from its locator on each call rather than kept in a
            // field.
            return ServiceLocator<IRegistryService, RegistryService>.Instance.GetEndpoint(
                Constants.ServiceEndPointVisualizerConfigKey,
                "https://content-api.example/content/visualizer");
        }
    }
}
