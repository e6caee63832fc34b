// Stand-in of the host platform: portals, portal aliases, portal settings and the portal events.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using DotNetNuke.Common;
using DotNetNuke.ComponentModel;
using DotNetNuke.Data;
using DotNetNuke.Entities.Tabs;
using DotNetNuke.Entities.Users;
using DotNetNuke.Framework;

namespace DotNetNuke.Entities.Portals
{
    public class PortalInfo
    {
        public int PortalID { get; set; } = -1;
        public string PortalName { get; set; }
        public int HomeTabId { get; set; } = -1;
    }

    public class PortalAliasInfo
    {
        public int PortalAliasID { get; set; } = -1;
        public int PortalID { get; set; }
        public string HTTPAlias { get; set; }
        public bool IsPrimary { get; set; }
    }

    public class PortalCreatedEventArgs : EventArgs
    {
        public int PortalId { get; set; }
    }

    public interface IPortalEventHandlers
    {
        void PortalCreated(object sender, PortalCreatedEventArgs args);
    }

    public interface IPortalAliasController
    {
        IEnumerable<PortalAliasInfo> GetPortalAliasesByPortalId(int portalId);
        PortalAliasInfo GetPortalAlias(string alias);
    }

    public class PortalAliasController : ServiceLocator<IPortalAliasController, PortalAliasController>, IPortalAliasController
    {
        protected override Func<IPortalAliasController> GetFactory()
        {
            return () => new PortalAliasController();
        }

        public IEnumerable<PortalAliasInfo> GetPortalAliasesByPortalId(int portalId)
        {
            return Db.List<PortalAliasInfo>("SELECT * FROM PortalAlias WHERE PortalID = @p0 ORDER BY IsPrimary DESC, PortalAliasID", portalId);
        }

        public PortalAliasInfo GetPortalAlias(string alias)
        {
            return Db.One<PortalAliasInfo>("SELECT * FROM PortalAlias WHERE HTTPAlias = @p0", alias);
        }
    }

    public interface IPortalController
    {
        ArrayList GetPortals();
        PortalInfo GetPortal(int portalId);
        int CreatePortal(string portalName);
    }

    public class PortalController : ServiceLocator<IPortalController, PortalController>, IPortalController
    {
        protected override Func<IPortalController> GetFactory()
        {
            return () => new PortalController();
        }

        public ArrayList GetPortals()
        {
            return new ArrayList(Db.List<PortalInfo>("SELECT * FROM Portals ORDER BY PortalID"));
        }

        public PortalInfo GetPortal(int portalId)
        {
            return Db.One<PortalInfo>("SELECT * FROM Portals WHERE PortalID = @p0", portalId);
        }

        /// <summary>
        /// Inserts the portal (next id, the first is 0) with a Home page, a primary alias ({portal 0's primary alias}/{name}) and every desktop module,
        /// then raises PortalCreated on every MEF export of IPortalEventHandlers.
        /// </summary>
        public int CreatePortal(string portalName)
        {
            var portalId = Db.Scalar<int>("SELECT COALESCE(MAX(PortalID) + 1, 0) FROM Portals");
            Db.Execute("INSERT INTO Portals (PortalID, PortalName) VALUES (@p0, @p1)", portalId, portalName);
            var homeTabId = Db.Insert("INSERT INTO Tabs (PortalID, TabName, TabPath) VALUES (@p0, 'Home', '//Home')", portalId);
            Db.Execute("UPDATE Portals SET HomeTabId = @p1 WHERE PortalID = @p0", portalId, homeTabId);
            var rootAlias = PortalAliasController.Instance.GetPortalAliasesByPortalId(0).FirstOrDefault()?.HTTPAlias;
            var alias = (rootAlias == null ? "" : rootAlias + "/") + Regex.Replace(portalName.ToLowerInvariant(), "[^a-z0-9]", "");
            Db.Execute("INSERT INTO PortalAlias (PortalID, HTTPAlias, IsPrimary) VALUES (@p0, @p1, 1)", portalId, alias);
            Db.Execute("INSERT INTO PortalDesktopModules (PortalID, DesktopModuleID) SELECT @p0, DesktopModuleID FROM DesktopModules", portalId);

            var args = new PortalCreatedEventArgs { PortalId = portalId };
            foreach (var handler in ExtensionPoints.GetExports<IPortalEventHandlers>())
            {
                handler.PortalCreated(this, args);
            }

            return portalId;
        }

        public static void UpdatePortalSetting(int portalId, string settingName, string settingValue)
        {
            Db.Execute("INSERT INTO PortalSettings (PortalID, SettingName, SettingValue) VALUES (@p0, @p1, @p2) ON DUPLICATE KEY UPDATE SettingValue = @p2",
                portalId, settingName, settingValue);
        }

        public static string GetPortalSetting(string settingName, int portalId, string defaultValue)
        {
            return Db.Scalar<string>("SELECT SettingValue FROM PortalSettings WHERE PortalID = @p0 AND SettingName = @p1", portalId, settingName) ?? defaultValue;
        }
    }

    /// <summary>The portal of a request: its alias, active tab and user mode.</summary>
    public class PortalSettings
    {
        /// <summary>Key of HttpContext.Items under which the site may put the request's PortalSettings.</summary>
        public const string ContextKey = "PortalSettings";

        private Mode? _userMode;

        public enum Mode
        {
            View,
            Edit,
            Layout
        }

        public PortalSettings()
        {
        }

        public PortalSettings(int portalId)
        {
            Load(portalId, -1);
        }

        /// <summary>The portal of the alias (else of the tab, else 0); the tab becomes ActiveTab (else the home page).</summary>
        public PortalSettings(int tabId, PortalAliasInfo portalAlias)
        {
            PortalAlias = portalAlias;
            var tab = tabId < 0 ? null : TabController.Instance.GetTab(tabId, -1);
            Load(portalAlias?.PortalID ?? tab?.PortalID ?? 0, tab?.TabID ?? -1);
        }

        /// <summary>From HttpContext.Items["PortalSettings"] (set by the site, else built from the request's alias and TabId); portal 0 outside a request.</summary>
        public static PortalSettings Current
        {
            get
            {
                var context = HttpContext.Current;
                if (context == null)
                {
                    // Outside a request, this stub gives the settings of portal 0, while
                    // DotNetNuke's current portal settings are null there.
                    return new PortalSettings(0);
                }

                if (!(context.Items[ContextKey] is PortalSettings settings))
                {
                    // When the site has stored no settings, they are built here from the request's
                    // alias and TabId and kept in Items for the rest of the request. DotNetNuke
                    // only reads what its request pipeline stored.
                    context.Items[ContextKey] = settings = FromRequest(Globals.Request);
                }

                return settings;
            }
        }

        public int PortalId { get; set; }
        public string PortalName { get; set; }
        public int HomeTabId { get; set; } = -1;
        public PortalAliasInfo PortalAlias { get; set; }
        public TabInfo ActiveTab { get; set; }

        /// <summary>Edit when the request asks for it (query edit=true, or header/cookie UserMode=Edit) and the user may edit (host, Administrators, Content Editors).</summary>
        public Mode UserMode
        {
            get => (_userMode ?? (_userMode = ResolveUserMode())).Value;
            set => _userMode = value;
        }

        private static PortalSettings FromRequest(HttpRequest request)
        {
            if (request == null)
            {
                return new PortalSettings(0);
            }

            var aliases = PortalAliasController.Instance;
            var segment = request.Url.AbsolutePath.Trim('/').Split('/')[0];
            var alias = (segment.Length > 0 ? aliases.GetPortalAlias(request.Url.Authority + "/" + segment) : null) ?? aliases.GetPortalAlias(request.Url.Authority);
            var tabId = int.TryParse(request.QueryString["TabId"] ?? request.Headers["TabId"], out var id) ? id : -1;
            return new PortalSettings(tabId, alias);
        }

        private static bool IsEdit(string value)
        {
            return string.Equals(value, "Edit", StringComparison.OrdinalIgnoreCase);
        }

        private void Load(int portalId, int tabId)
        {
            PortalId = portalId;
            var portal = PortalController.Instance.GetPortal(portalId);
            PortalName = portal?.PortalName;
            HomeTabId = portal?.HomeTabId ?? -1;
            var activeTabId = tabId >= 0 ? tabId : HomeTabId;
            ActiveTab = (activeTabId >= 0 ? TabController.Instance.GetTab(activeTabId, portalId) : null) ?? new TabInfo { PortalID = portalId };
        }

        private Mode ResolveUserMode()
        {
            var request = Globals.Request;
            if (request == null)
            {
                return Mode.View;
            }

            // The mode comes from the query, a header or a cookie, and Layout is reached only
            // through the setter. DotNetNuke reads the mode from the authenticated user's
            // personalization profile instead.
            var asked = string.Equals(request.QueryString["edit"], "true", StringComparison.OrdinalIgnoreCase)
                        || IsEdit(request.Headers["UserMode"]) || IsEdit(request.Cookies["UserMode"]?.Value);
            var user = asked ? UserController.Instance.GetCurrentUserInfo() : null;
            return user != null && user.UserID > 0 && (user.IsSuperUser || user.IsInRole("Administrators") || user.IsInRole("Content Editors"))
                ? Mode.Edit
                : Mode.View;
        }
    }
}
