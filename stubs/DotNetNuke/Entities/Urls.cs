// Stand-in of the host platform: extension URL providers and their registration (table ExtensionUrlProviders).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using DotNetNuke.ComponentModel;
using DotNetNuke.Data;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Tabs;

namespace DotNetNuke.Entities.Urls
{
    /// <summary>
    /// Empty in this stub, unlike the platform's class, which carries the friendly-URL settings
    /// that providers read, such as how spaces and punctuation are replaced.
    /// </summary>
    public class FriendlyUrlOptions
    {
    }

    [Serializable]
    public class ExtensionUrlProviderInfo
    {
        public int ExtensionUrlProviderId { get; set; } = -1;

        /// <summary>-1: every portal.</summary>
        public int PortalId { get; set; } = -1;
        public string ProviderName { get; set; }

        /// <summary>Type name, e.g. "Namespace.Type, Assembly".</summary>
        public string ProviderType { get; set; }
        public string SettingsControlSrc { get; set; }
    }

    public interface IExtensionUrlProviderSettingsControl
    {
        ExtensionUrlProviderInfo Provider { get; set; }
        void LoadSettings();
        Dictionary<string, string> SaveSettings();
    }

    [Serializable]
    public abstract class ExtensionUrlProvider
    {
        public ExtensionUrlProviderInfo ProviderConfig { get; set; }

        public abstract bool AlwaysUsesDnnPagePath(int portalId);

        public abstract string ChangeFriendlyUrl(TabInfo tab, string friendlyUrlPath, FriendlyUrlOptions options, string cultureCode,
            ref string endingPageName, out bool useDnnPagePath, ref List<string> messages);

        public abstract bool CheckForRedirect(int tabId, int portalid, string httpAlias, Uri requestUri, NameValueCollection queryStringCol,
            FriendlyUrlOptions options, out string redirectLocation, ref List<string> messages);

        public abstract Dictionary<string, string> GetProviderPortalSettings();

        public abstract string TransformFriendlyUrlToQueryString(string[] urlParms, int tabId, int portalId, FriendlyUrlOptions options,
            string cultureCode, PortalAliasInfo portalAlias, ref List<string> messages, out int status, out string location);

        /// <summary>Path segments after skipUpToIndex as "&amp;key=value..." pairs; a last key without value has no "=".</summary>
        protected string CreateQueryStringFromParameters(string[] urlParms, int skipUpToIndex)
        {
            var result = new StringBuilder();
            var isKey = true;
            foreach (var part in urlParms.Skip(skipUpToIndex + 1).Where(p => p.Length > 0))
            {
                result.Append(isKey ? "&" : "=").Append(part);
                isKey = !isKey;
            }

            return result.ToString();
        }
    }

    /// <summary>The registered extension URL providers (table ExtensionUrlProviders).</summary>
    public static class ExtensionUrlProviderController
    {
        /// <summary>A new instance of every provider registered for the portal or for all portals (PortalId -1), in registration order.</summary>
        public static List<ExtensionUrlProvider> GetProviders(int portalId)
        {
            return Db.List<ExtensionUrlProviderInfo>("SELECT * FROM ExtensionUrlProviders WHERE PortalId = -1 OR PortalId = @p0 ORDER BY ExtensionUrlProviderId", portalId)
                .Select(info =>
                {
                    var type = ExtensionPoints.FindType(info.ProviderType);
                    var provider = type == null ? null : (ExtensionUrlProvider)Activator.CreateInstance(type);
                    if (provider != null)
                    {
                        provider.ProviderConfig = info;
                    }

                    return provider;
                })
                .Where(p => p != null)
                .ToList();
        }

        /// <summary>Registers (or updates) a provider type for a portal (-1: every portal).</summary>
        public static void SaveProvider(ExtensionUrlProviderInfo provider)
        {
            Db.Execute("INSERT INTO ExtensionUrlProviders (PortalId, ProviderName, ProviderType, SettingsControlSrc) VALUES (@p0, @p1, @p2, @p3) " +
                       "ON DUPLICATE KEY UPDATE ProviderName = @p1, SettingsControlSrc = @p3",
                provider.PortalId, provider.ProviderName, provider.ProviderType, provider.SettingsControlSrc);
        }
    }
}
