// Stand-in of the host platform: modules, module settings, module events, desktop modules and module definitions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DotNetNuke.Common.Utilities;
using DotNetNuke.ComponentModel;
using DotNetNuke.Data;
using DotNetNuke.Entities.Modules.Actions;
using DotNetNuke.Entities.Modules.Definitions;
using DotNetNuke.Framework;
using DotNetNuke.Security.Permissions;
using DotNetNuke.Services.Search.Entities;

namespace DotNetNuke.Entities.Modules
{
    /// <summary>A module on a tab. Settings, permissions, definition and desktop module load on first use.</summary>
    public class ModuleInfo
    {
        private Hashtable _moduleSettings;
        private ModulePermissionCollection _modulePermissions;
        private ModuleDefinitionInfo _moduleDefinition;
        private DesktopModuleInfo _desktopModule;

        public int ModuleID { get; set; } = -1;
        public int TabID { get; set; } = -1;
        public int TabModuleID { get; set; } = -1;
        public int PortalID { get; set; }
        public int OwnerPortalID { get; set; } = -1;
        public int ModuleDefID { get; set; } = -1;
        public string ModuleTitle { get; set; }
        public string PaneName { get; set; } = "ContentPane";
        public int ModuleOrder { get; set; }
        public bool IsDeleted { get; set; }
        public int LastModifiedByUserID { get; set; } = -1;
        public DateTime LastModifiedOnDate { get; set; }
        public DateTime LastContentModifiedOnDate { get; set; }

        public Hashtable ModuleSettings
        {
            get => _moduleSettings ?? (_moduleSettings = ModuleID < 0 ? new Hashtable() : ModuleController.LoadSettings(ModuleID));
            set => _moduleSettings = value;
        }

        public ModulePermissionCollection ModulePermissions
        {
            get => _modulePermissions ?? (_modulePermissions = ModuleID < 0 ? new ModulePermissionCollection() : ModulePermissionController.LoadModulePermissions(ModuleID));
            set => _modulePermissions = value;
        }

        public ModuleDefinitionInfo ModuleDefinition
        {
            get => _moduleDefinition ?? (_moduleDefinition = ModuleDefinitionController.GetModuleDefinitionByID(ModuleDefID) ?? new ModuleDefinitionInfo());
            set => _moduleDefinition = value;
        }

        public int DesktopModuleID => ModuleDefinition.DesktopModuleID;

        public DesktopModuleInfo DesktopModule
        {
            get => _desktopModule ?? (_desktopModule = DesktopModuleController.GetDesktopModule(DesktopModuleID, PortalID) ?? new DesktopModuleInfo());
            set => _desktopModule = value;
        }
    }

    public interface IModuleController
    {
        ModuleInfo GetModule(int moduleId, int tabId, bool ignoreCache);
        Dictionary<int, ModuleInfo> GetTabModules(int tabId);
        int AddModule(ModuleInfo module);
        void UpdateModule(ModuleInfo module);
        void DeleteTabModule(int tabId, int moduleId, bool softDelete);
        void DeleteModule(int moduleId);
        void UpdateModuleSetting(int moduleId, string settingName, string settingValue);
        void DeleteModuleSetting(int moduleId, string settingName);
    }

    /// <summary>Modules over Modules/TabModules/ModuleSettings; raises the module events on every MEF export of IModuleEventHandler.</summary>
    public class ModuleController : ServiceLocator<IModuleController, ModuleController>, IModuleController
    {
        private const string SelectModule =
            "SELECT m.ModuleID, m.ModuleDefID, m.PortalID, m.PortalID AS OwnerPortalID, m.ModuleTitle, m.LastModifiedByUserID, m.LastModifiedOnDate, " +
            "m.LastContentModifiedOnDate, COALESCE(tm.TabID, -1) AS TabID, COALESCE(tm.TabModuleID, -1) AS TabModuleID, tm.PaneName, tm.ModuleOrder, " +
            "COALESCE(tm.IsDeleted, 0) AS IsDeleted FROM Modules m LEFT JOIN TabModules tm ON tm.ModuleID = m.ModuleID ";

        protected override Func<IModuleController> GetFactory()
        {
            return () => new ModuleController();
        }

        /// <summary>tabId Null.NullInteger takes the module on any tab (a live instance first).</summary>
        public ModuleInfo GetModule(int moduleId, int tabId, bool ignoreCache)
        {
            // In this stub, ignoreCache has no effect, and every call queries the database.
            // DotNetNuke serves the module from its cached tab modules unless ignoreCache is true.
            return Db.One<ModuleInfo>(SelectModule + "WHERE m.ModuleID = @p0 AND (@p1 = -1 OR tm.TabID = @p1) ORDER BY tm.IsDeleted, tm.TabModuleID LIMIT 1", moduleId, tabId);
        }

        public Dictionary<int, ModuleInfo> GetTabModules(int tabId)
        {
            return Db.List<ModuleInfo>(SelectModule + "WHERE tm.TabID = @p0 AND tm.IsDeleted = 0 ORDER BY tm.PaneName, tm.ModuleOrder, tm.TabModuleID", tabId)
                .ToDictionary(m => m.ModuleID);
        }

        /// <summary>Creates the module (with its settings and permissions) unless it has an id, places it on its tab, raises ModuleCreated.</summary>
        public int AddModule(ModuleInfo module)
        {
            var now = DateTime.Now;
            if (module.ModuleID < 0)
            {
                var settings = module.ModuleSettings;
                var permissions = module.ModulePermissions;
                module.ModuleID = Db.Insert(
                    "INSERT INTO Modules (ModuleDefID, PortalID, ModuleTitle, LastModifiedByUserID, LastModifiedOnDate, LastContentModifiedOnDate, CreatedOnDate) VALUES (@p0, @p1, @p2, @p3, @p4, @p4, @p4)",
                    module.ModuleDefID, module.PortalID, module.ModuleTitle, module.LastModifiedByUserID, now);
                module.OwnerPortalID = module.PortalID;
                foreach (DictionaryEntry setting in settings)
                {
                    UpdateModuleSetting(module.ModuleID, (string)setting.Key, Convert.ToString(setting.Value));
                }

                foreach (var permission in permissions)
                {
                    Db.Execute("INSERT INTO ModulePermission (ModuleID, PermissionKey, RoleID, RoleName) VALUES (@p0, @p1, @p2, @p3)",
                        module.ModuleID, permission.PermissionKey, permission.RoleID, permission.RoleName);
                }
            }

            module.LastModifiedOnDate = now;
            if (module.TabID >= 0)
            {
                module.TabModuleID = Db.Insert("INSERT INTO TabModules (TabID, ModuleID, PaneName, ModuleOrder) VALUES (@p0, @p1, @p2, @p3)",
                    module.TabID, module.ModuleID, module.PaneName, module.ModuleOrder);
            }

            Raise(module, (handler, args) => handler.ModuleCreated(this, args));
            return module.ModuleID;
        }

        public void UpdateModule(ModuleInfo module)
        {
            module.LastModifiedOnDate = DateTime.Now;
            Db.Execute("UPDATE Modules SET ModuleTitle = @p1, LastModifiedByUserID = @p2, LastModifiedOnDate = @p3 WHERE ModuleID = @p0",
                module.ModuleID, module.ModuleTitle, module.LastModifiedByUserID, module.LastModifiedOnDate);
            Db.Execute("UPDATE TabModules SET PaneName = @p2, ModuleOrder = @p3 WHERE TabID = @p0 AND ModuleID = @p1",
                module.TabID, module.ModuleID, module.PaneName, module.ModuleOrder);
            Raise(module, (handler, args) => handler.ModuleUpdated(this, args));
        }

        /// <summary>Removes the module from the tab (soft: marked deleted) and raises ModuleRemoved; a hard removal of the last instance deletes the module.</summary>
        public void DeleteTabModule(int tabId, int moduleId, bool softDelete)
        {
            var module = GetModule(moduleId, tabId, true);
            if (module == null)
            {
                return;
            }

            Db.Execute(softDelete
                ? "UPDATE TabModules SET IsDeleted = 1 WHERE TabID = @p0 AND ModuleID = @p1"
                : "DELETE FROM TabModules WHERE TabID = @p0 AND ModuleID = @p1", tabId, moduleId);
            Raise(module, (handler, args) => handler.ModuleRemoved(this, args));

            if (!softDelete && Db.Scalar<int>("SELECT COUNT(*) FROM TabModules WHERE ModuleID = @p0", moduleId) == 0)
            {
                DeleteModule(moduleId);
            }
        }

        /// <summary>Deletes the module, its instances, settings and permissions, then raises ModuleDeleted with the module as it was.</summary>
        public void DeleteModule(int moduleId)
        {
            var module = GetModule(moduleId, Null.NullInteger, true);
            if (module == null)
            {
                return;
            }

            var loaded = new object[] { module.ModuleSettings, module.ModulePermissions, module.ModuleDefinition, module.DesktopModule };
            Db.Execute("DELETE FROM ModuleSettings WHERE ModuleID = @p0; DELETE FROM ModulePermission WHERE ModuleID = @p0; " +
                       "DELETE FROM TabModules WHERE ModuleID = @p0; DELETE FROM Modules WHERE ModuleID = @p0", moduleId);
            Raise(module, (handler, args) => handler.ModuleDeleted(this, args));
        }

        public void UpdateModuleSetting(int moduleId, string settingName, string settingValue)
        {
            Db.Execute("INSERT INTO ModuleSettings (ModuleID, SettingName, SettingValue) VALUES (@p0, @p1, @p2) ON DUPLICATE KEY UPDATE SettingValue = @p2",
                moduleId, settingName, settingValue);
        }

        public void DeleteModuleSetting(int moduleId, string settingName)
        {
            Db.Execute("DELETE FROM ModuleSettings WHERE ModuleID = @p0 AND SettingName = @p1", moduleId, settingName);
        }

        /// <summary>Marks the module's content as changed, so the search indexer picks the module up again.</summary>
        public static void SynchronizeModule(int moduleId)
        {
            Db.Execute("UPDATE Modules SET LastContentModifiedOnDate = @p1 WHERE ModuleID = @p0", moduleId, DateTime.Now);
        }

        internal static Hashtable LoadSettings(int moduleId)
        {
            return new Hashtable(Db.Pairs("SELECT SettingName, SettingValue FROM ModuleSettings WHERE ModuleID = @p0", moduleId));
        }

        private static void Raise(ModuleInfo module, Action<IModuleEventHandler, ModuleEventArgs> raise)
        {
            var args = new ModuleEventArgs { Module = module };
            foreach (var handler in ExtensionPoints.GetExports<IModuleEventHandler>())
            {
                raise(handler, args);
            }
        }
    }

    public class DesktopModuleInfo
    {
        public int DesktopModuleID { get; set; } = -1;
        public string ModuleName { get; set; }
        public string FriendlyName { get; set; }
        public string FolderName { get; set; }
        public string BusinessControllerClass { get; set; }
        public string Category { get; set; }
    }

    /// <summary>Desktop modules over DesktopModules, PortalDesktopModules and ModuleCategories.</summary>
    public class DesktopModuleController
    {
        public static DesktopModuleInfo GetDesktopModule(int desktopModuleId, int portalId)
        {
            return Db.One<DesktopModuleInfo>("SELECT * FROM DesktopModules WHERE DesktopModuleID = @p0", desktopModuleId);
        }

        /// <summary>portalId Null.NullInteger: any portal; otherwise the module must be added to that portal.</summary>
        public static DesktopModuleInfo GetDesktopModuleByModuleName(string moduleName, int portalId)
        {
            return Db.One<DesktopModuleInfo>("SELECT d.* FROM DesktopModules d WHERE d.ModuleName = @p0 AND (@p1 = -1 OR EXISTS " +
                "(SELECT 1 FROM PortalDesktopModules p WHERE p.DesktopModuleID = d.DesktopModuleID AND p.PortalID = @p1))", moduleName, portalId);
        }

        public static int SaveDesktopModule(DesktopModuleInfo desktopModule, bool saveChildren, bool clearCache)
        {
            var d = desktopModule;
            // In this stub, saveChildren and clearCache are ignored, so only the DesktopModules
            // row is written. In DotNetNuke, saveChildren also saves the desktop module's module
            // definitions, and clearCache clears the cache.
            if (d.DesktopModuleID < 0)
            {
                return d.DesktopModuleID = Db.Insert("INSERT INTO DesktopModules (ModuleName, FriendlyName, FolderName, BusinessControllerClass, Category) VALUES (@p0, @p1, @p2, @p3, @p4)",
                    d.ModuleName, d.FriendlyName, d.FolderName, d.BusinessControllerClass, d.Category);
            }

            Db.Execute("UPDATE DesktopModules SET ModuleName = @p1, FriendlyName = @p2, FolderName = @p3, BusinessControllerClass = @p4, Category = @p5 WHERE DesktopModuleID = @p0",
                d.DesktopModuleID, d.ModuleName, d.FriendlyName, d.FolderName, d.BusinessControllerClass, d.Category);
            return d.DesktopModuleID;
        }

        public static int AddDesktopModuleToPortal(int portalId, int desktopModuleId, bool addPermissions, bool clearCache)
        {
            // In this stub, addPermissions and clearCache are ignored. In DotNetNuke,
            // addPermissions also grants the portal's administrators deploy permission on the
            // desktop module.
            Db.Execute("INSERT IGNORE INTO PortalDesktopModules (PortalID, DesktopModuleID) VALUES (@p0, @p1)", portalId, desktopModuleId);
            return Db.Scalar<int>("SELECT PortalDesktopModuleID FROM PortalDesktopModules WHERE PortalID = @p0 AND DesktopModuleID = @p1", portalId, desktopModuleId);
        }

        public static void RemoveDesktopModuleFromPortal(int portalId, int desktopModuleId, bool clearCache)
        {
            Db.Execute("DELETE FROM PortalDesktopModules WHERE PortalID = @p0 AND DesktopModuleID = @p1", portalId, desktopModuleId);
        }

        public static void AddModuleCategory(string category)
        {
            Db.Execute("INSERT IGNORE INTO ModuleCategories (CategoryName) VALUES (@p0)", category);
        }
    }

    public abstract class ModuleSearchBase
    {
        public abstract IList<SearchDocument> GetModifiedSearchDocuments(ModuleInfo moduleInfo, DateTime beginDateUtc);
    }

    public interface IUpgradeable
    {
        string UpgradeModule(string version);
    }

    public interface IVersionable
    {
        void DeleteVersion(int moduleId, int version);
        int GetLatestVersion(int moduleId);
        int GetPublishedVersion(int moduleId);
        void PublishVersion(int moduleId, int version);
        int RollBackVersion(int moduleId, int version);
    }

    public interface IPortable
    {
        string ExportModule(int moduleId);
        void ImportModule(int moduleId, string content, string version, int userId);
    }

    public interface IActionable
    {
        ModuleActionCollection ModuleActions { get; }
    }

    public interface IVersionableControl
    {
        void SetModuleVersion(int version);
    }
}

namespace DotNetNuke.Entities.Modules.Actions
{
    public class ModuleAction
    {
        public ModuleAction(int id, string title, string cmdName, string cmdArg, string icon, string url)
        {
            ID = id;
            Title = title;
            CommandName = cmdName;
            CommandArgument = cmdArg;
            Icon = icon;
            Url = url;
        }

        public int ID { get; set; }
        public string Title { get; set; }
        public string CommandName { get; set; }
        public string CommandArgument { get; set; }
        public string Icon { get; set; }
        public string Url { get; set; }
    }

    public class ModuleActionCollection : List<ModuleAction>
    {
    }

    public class ModuleEventArgs : EventArgs
    {
        public ModuleInfo Module { get; set; }
    }

    public interface IModuleEventHandler
    {
        void ModuleCreated(object sender, ModuleEventArgs args);
        void ModuleUpdated(object sender, ModuleEventArgs args);
        void ModuleRemoved(object sender, ModuleEventArgs args);
        void ModuleDeleted(object sender, ModuleEventArgs args);
    }
}

namespace DotNetNuke.Entities.Modules.Definitions
{
    public class ModuleDefinitionInfo
    {
        public int ModuleDefID { get; set; } = -1;
        public int DesktopModuleID { get; set; } = -1;
        public string FriendlyName { get; set; }
        public string DefinitionName { get; set; }
    }

    public class ModuleDefinitionController
    {
        public static ModuleDefinitionInfo GetModuleDefinitionByID(int moduleDefId)
        {
            return Db.One<ModuleDefinitionInfo>("SELECT * FROM ModuleDefinitions WHERE ModuleDefID = @p0", moduleDefId);
        }

        public static ModuleDefinitionInfo GetModuleDefinitionByFriendlyName(string friendlyName)
        {
            return Db.One<ModuleDefinitionInfo>("SELECT * FROM ModuleDefinitions WHERE FriendlyName = @p0 ORDER BY ModuleDefID LIMIT 1", friendlyName);
        }
    }
}
