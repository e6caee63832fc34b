/*
 * Wraps platform localization for the visualizer. Shared strings come from the module's shared
 * resource file. A page's language is its own culture code or, when it has none, the portal's
 * default locale.
 */
using DotNetNuke.ComponentModel;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Tabs;
using DotNetNuke.Framework;
using DotNetNuke.Services.Localization;

namespace Welsatix.StructuredContent.Visualizer.Components.Common
{
    public class Localization
    {
        public static string GetString(string key)
        {
            return DotNetNuke.Services.Localization.Localization.GetString(key, Constants.SharedResourceFileName);
        }

        public static string GetPageLanguage(ModuleInfo moduleInfo)
        {
            // Uses the module's page and portal, so all modules on one page get the same language.
            return GetPageLanguage(moduleInfo.TabID, moduleInfo.PortalID);
        }

        public static string GetPageLanguage(int tabId, int portalId)
        {
            var page = ServiceLocator<ITabController,TabController>.Instance.GetTab(tabId, portalId);
            if (string.IsNullOrEmpty(page.CultureCode))
            {
                // this is the default language for the site
                return ComponentBase<ILocaleController, LocaleController>.Instance.GetDefaultLocale(portalId).Code;
            }

            // return the language for the current page
            return page.CultureCode;
        }
    }
}
