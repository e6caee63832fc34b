// Stand-in of the host platform: tabs (pages), tab change tracking and tab workflow settings.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using DotNetNuke.Data;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Framework;

namespace DotNetNuke.Entities.Tabs
{
    public class TabInfo
    {
        private string _tabPath;

        public int TabID { get; set; } = -1;
        public int PortalID { get; set; }
        public string TabName { get; set; }
        public string CultureCode { get; set; }
        public bool IsDeleted { get; set; }

        /// <summary>Role names (separated by ; or ,) that may view the page; empty = everyone.</summary>
        public string ViewRoles { get; set; }

        /// <summary>"//" + the page name without spaces or punctuation, unless stored.</summary>
        public string TabPath
        {
            get => string.IsNullOrEmpty(_tabPath) ? "//" + Regex.Replace(TabName ?? "", "[^A-Za-z0-9_-]", "") : _tabPath;
            set => _tabPath = value;
        }
    }

    public interface ITabController
    {
        TabInfo GetTab(int tabId, int portalId);
    }

    public class TabController : ServiceLocator<ITabController, TabController>, ITabController
    {
        protected override Func<ITabController> GetFactory()
        {
            return () => new TabController();
        }

        public TabInfo GetTab(int tabId, int portalId)
        {
            return Db.One<TabInfo>("SELECT * FROM Tabs WHERE TabID = @p0", tabId);
        }

        /// <summary>The live page of the portal whose TabPath (e.g. "//Home") matches, ignoring case; -1 if none.</summary>
        public static int GetTabByTabPath(int portalId, string tabPath, string cultureCode)
        {
            return Db.List<TabInfo>("SELECT * FROM Tabs WHERE PortalID = @p0 AND IsDeleted = 0 ORDER BY TabID", portalId)
                .FirstOrDefault(t => string.Equals(t.TabPath, tabPath, StringComparison.OrdinalIgnoreCase))?.TabID ?? -1;
        }
    }

    public interface ITabChangeTracker
    {
        void TrackModuleModification(ModuleInfo module, int moduleVersion, int userId);
    }

    /// <summary>Records module changes of a page in TabChanges.</summary>
    public class TabChangeTracker : ServiceLocator<ITabChangeTracker, TabChangeTracker>, ITabChangeTracker
    {
        protected override Func<ITabChangeTracker> GetFactory()
        {
            return () => new TabChangeTracker();
        }

        public void TrackModuleModification(ModuleInfo module, int moduleVersion, int userId)
        {
            Db.Execute("INSERT INTO TabChanges (TabID, ModuleID, ModuleVersion, UserID, CreatedOnDate) VALUES (@p0, @p1, @p2, @p3, @p4)",
                module.TabID, module.ModuleID, moduleVersion, userId, DateTime.Now);
        }
    }

    public interface ITabWorkflowSettings
    {
        bool IsWorkflowEnabled(int portalId, int tabId);
    }

    /// <summary>Tab setting WorkflowEnabled, else the portal setting of that name; false by default.</summary>
    public class TabWorkflowSettings : ServiceLocator<ITabWorkflowSettings, TabWorkflowSettings>, ITabWorkflowSettings
    {
        private const string SettingName = "WorkflowEnabled";

        protected override Func<ITabWorkflowSettings> GetFactory()
        {
            return () => new TabWorkflowSettings();
        }

        public bool IsWorkflowEnabled(int portalId, int tabId)
        {
            var value = Db.Scalar<string>("SELECT SettingValue FROM TabSettings WHERE TabID = @p0 AND SettingName = @p1", tabId, SettingName)
                        ?? PortalController.GetPortalSetting(SettingName, portalId, "false");
            return bool.TryParse(value, out var enabled) && enabled;
        }
    }
}
