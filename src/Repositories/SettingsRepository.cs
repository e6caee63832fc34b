/*
 * Keeps a module's visualizer Settings as one JSON string in the module setting named "Settings".
 * Lookup by id resolves the module and then reads its settings table. A missing setting gives null
 * rather than an error.
 */
using System;
using System.Collections;
using Welsatix.StructuredContent.Visualizer.Components.Repositories.Dto;
using DotNetNuke.Common.Utilities;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Framework;

namespace Welsatix.StructuredContent.Visualizer.Components.Repositories
{
    public class SettingsRepository : ServiceLocator<ISettingsRepository, SettingsRepository>, ISettingsRepository
    {
        /// <summary>
        /// Every read, write and delete uses this single setting key.
        /// </summary>
        private const string SettingName = "Settings";
        private readonly IModuleController _moduleController;

        public SettingsRepository()
        {
            _moduleController = ModuleController.Instance;
        }

        public Settings GetSettings(int moduleId)
        {
            // Called with Null.NullInteger for the tab id and false for ignoreCache; when no
            // module is found, an ArgumentException naming the id is thrown instead of returning
            // null.
            var moduleInfo = _moduleController.GetModule(moduleId, Null.NullInteger, false);
            if (moduleInfo == null)
            {
                throw new ArgumentException(string.Format("Cannot retrieve module settings. ModuleId {0} cannot be found", moduleId));
            }

            return GetSettings(moduleInfo);
        }

        public Settings GetSettings(ModuleInfo moduleInfo)
        {
            return GetSettings(moduleInfo.ModuleSettings);
        }

        public Settings GetSettings(Hashtable moduleSettings)
        {
            // A module that has never been given settings returns null here, so callers must
            // handle null.
            if (!moduleSettings.ContainsKey(SettingName))
            {
                return null;
            }

            // Module setting values are held as strings, so the value is cast and then
            // deserialized from JSON.
            return Json.Deserialize<Settings>(((string) moduleSettings[SettingName]));
        }

        public void RemoveSettings(int moduleId)
        {
            _moduleController.DeleteModuleSetting(moduleId, SettingName);
        }

        public void SetSettings(int moduleId, Settings settings)
        {
            // Null settings are stored as an empty string instead of the setting being deleted;
            // RemoveSettings is the call that removes the key.
            var serialized = settings == null ? "" : Json.Serialize(settings);

            _moduleController.UpdateModuleSetting(moduleId, SettingName, serialized);
        }

        protected override Func<ISettingsRepository> GetFactory()
        {
            return () => new SettingsRepository();
        }
    }
}
