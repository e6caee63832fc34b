// Stand-in of the maker's library: the content service address, the per-portal opt-in state and the opt-in manager.
using System;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Framework;
using Welsatix.Common;
using Welsatix.Microservices.Framework.Registry;
using Welsatix.StructuredContent.Library.Components.OptIn;

namespace Welsatix.StructuredContent.Library.Components
{
    public interface IServiceEndPointsRepository
    {
        string GetStructuredContentApiUrl();
    }

    public class ServiceEndPointsRepository : ServiceLocator<IServiceEndPointsRepository, ServiceEndPointsRepository>, IServiceEndPointsRepository
    {
        protected override Func<IServiceEndPointsRepository> GetFactory()
        {
            return () => new ServiceEndPointsRepository();
        }

        public string GetStructuredContentApiUrl()
        {
            return RegistryService.Instance.GetEndpoint("Services.Endpoints.StructuredContent.Api", "https://content-api.example/content/api/");
        }
    }

    public interface ISettingService
    {
        bool IsStructuredContentEnabled(int portalId);
    }

    public class SettingService : ServiceLocator<ISettingService, SettingService>, ISettingService
    {
        protected override Func<ISettingService> GetFactory()
        {
            return () => new SettingService();
        }

        public bool IsStructuredContentEnabled(int portalId)
        {
            return OptInManager.Instance.IsEnabled(portalId);
        }
    }
}

namespace Welsatix.StructuredContent.Library.Components.OptIn
{
    public interface IOptIn
    {
        void Enable(int portalId);
    }

    public interface IOptInManager
    {
        bool IsEnabled(int portalId);
        void Enable(int portalId);
    }

    public class OptInManager : ServiceLocator<IOptInManager, OptInManager>, IOptInManager
    {
        private const string EnabledSettingName = "StructuredContent_Enabled";

        protected override Func<IOptInManager> GetFactory()
        {
            return () => new OptInManager();
        }

        public bool IsEnabled(int portalId)
        {
            return bool.TryParse(PortalController.GetPortalSetting(EnabledSettingName, portalId, "False"), out var enabled) && enabled;
        }

        /// <summary>Stores the opt-in of the portal and lets every registered IOptIn act on it.</summary>
        public void Enable(int portalId)
        {
            PortalController.UpdatePortalSetting(portalId, EnabledSettingName, bool.TrueString);
            foreach (var optIn in IocUtil.GetInstanceContracts<IOptIn>())
            {
                optIn.Enable(portalId);
            }
        }
    }
}
