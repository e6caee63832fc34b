// Stand-in of the maker's library: token service contract and the endpoint registry read from appSettings.
using System;
using System.Configuration;
using DotNetNuke.Framework;

namespace Welsatix.Microservices.Framework.Authorization
{
    public interface ITokenService
    {
        string ObtainToken(int portalId);
        string ObtainToken(int portalId, int userId);
        string ObtainToken(int portalId, int userId, string[] roles);
    }
}

namespace Welsatix.Microservices.Framework.Registry
{
    public interface IRegistryService
    {
        string GetEndpoint(string key, string defaultValue);
    }

    public class RegistryService : ServiceLocator<IRegistryService, RegistryService>, IRegistryService
    {
        protected override Func<IRegistryService> GetFactory()
        {
            return () => new RegistryService();
        }

        public string GetEndpoint(string key, string defaultValue)
        {
            var value = ConfigurationManager.AppSettings[key];
            return string.IsNullOrEmpty(value) ? defaultValue : value;
        }
    }
}
