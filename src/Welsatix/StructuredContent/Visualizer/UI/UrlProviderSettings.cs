/*
 * Acts as the settings control for the extension URL provider, which has nothing to configure.
 * Loading shows a yellow warning, and saving returns an empty dictionary.
 */
using System.Collections.Generic;
using Welsatix.StructuredContent.Visualizer.Components.Common;
using DotNetNuke.Entities.Urls;
using DotNetNuke.Professional.Entities.Modules;
using DotNetNuke.UI.Skins;
using DotNetNuke.UI.Skins.Controls;

namespace Welsatix.StructuredContent.Visualizer.UI
{
    public class UrlProviderSettings : LicensedModuleBase, IExtensionUrlProviderSettingsControl
    {
        public void LoadSettings()
        {
            // The warning text is looked up under the NoSettingsWarning resource key.
            Skin.AddModuleMessage(this, Localization.GetString("NoSettingsWarning"), ModuleMessage.ModuleMessageType.YellowWarning);
        }

        public Dictionary<string, string> SaveSettings()
        {
            // Returning an empty dictionary means there are no provider settings to store.
            return new Dictionary<string, string>();
        }

        public ExtensionUrlProviderInfo Provider
        {
            get; set;
        }
    }
}
