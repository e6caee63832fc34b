// Example site standing in for the host: installer (upgrade), search indexer, versioning, import/export, module and portal admin, URL provider settings.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.UI.HtmlControls;
using DotNetNuke.Application;
using DotNetNuke.Common;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Modules.Definitions;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Tabs;
using DotNetNuke.Entities.Urls;
using DotNetNuke.Entities.Users;
using DotNetNuke.Framework;
using DotNetNuke.Security.Permissions;
using DotNetNuke.Services.Search.Internals;
using DotNetNuke.UI.Modules;
using Newtonsoft.Json;
using Welsatix.StructuredContent.Library.Components.OptIn;

namespace Host
{
    public class HostHandler : IHttpHandler
    {
        private const string ModuleName = "Visualizer";

        public bool IsReusable => false;

        public void ProcessRequest(HttpContext context)
        {
            var response = context.Response;
            response.ContentType = "text/plain";
            var user = UserController.Instance.GetCurrentUserInfo();
            if (!user.IsSuperUser)
            {
                response.StatusCode = 403;
                response.Write("Host user only (sign in as host).");
                return;
            }

            var q = context.Request.QueryString;
            var moduleId = Int(q["moduleId"]);
            var tabId = Int(q["tabId"]);
            var portalId = Int(q["portalId"]);
            var version = Int(q["version"]);
            var modules = ModuleController.Instance;
            object answer;
            switch (q["command"])
            {
                case "upgrade":
                    // Runs UpgradeModule once, with the version given in the query; DNN's
                    // installer calls it for each version in the module manifest's upgrade list.
                    answer = Controller<IUpgradeable>(DesktopModuleController.GetDesktopModuleByModuleName(ModuleName, -1)).UpgradeModule(q["version"]);
                    break;
                case "index":
                    var since = q["since"] == null ? DateTime.MinValue
                        : DateTime.Parse(q["since"], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
                    var indexed = Module(moduleId);
                    var documents = Controller<ModuleSearchBase>(indexed.DesktopModule).GetModifiedSearchDocuments(indexed, since);
                    var searchTypeId = SearchHelper.Instance.GetSearchTypeByName("module").SearchTypeId;
                    foreach (var document in documents)
                    {
                        document.PortalId = indexed.PortalID;
                        document.TabId = indexed.TabID;
                        document.ModuleId = indexed.ModuleID;
                        document.ModuleDefId = indexed.ModuleDefID;
                        document.SearchTypeId = searchTypeId;
                    }

                    // with the link the host's search results would show for each document
                    answer = documents.Select(d => new { Document = d, Url = Globals.NavigateURL(d.TabId, PortalSettings.Current, "", d.QueryString) });
                    break;
                case "latest":
                case "published":
                case "publish":
                case "rollback":
                case "deleteversion":
                    answer = Versioning(q["command"], moduleId, version);
                    break;
                case "export":
                    answer = Controller<IPortable>(Module(moduleId).DesktopModule).ExportModule(moduleId);
                    break;
                case "import":
                    var content = new StreamReader(context.Request.InputStream).ReadToEnd();
                    var before = Versions(moduleId);
                    var portable = Controller<IPortable>(Module(moduleId).DesktopModule);
                    portable.ImportModule(moduleId, content, q["version"] ?? portable.GetType().Assembly.GetName().Version.ToString(3), user.UserID);
                    var after = Versions(moduleId);
                    answer = new { Edition = DotNetNukeContext.Current.Application.SKU, Before = before, After = after, Changed = !before.Equals(after) };
                    break;
                case "addmodule":
                    answer = AddModule(tabId, q["title"]);
                    break;
                case "removemodule":
                    modules.DeleteTabModule(tabId, moduleId, q["soft"] != "false");
                    answer = new { OnTab = modules.GetTabModules(tabId).ContainsKey(moduleId), ModuleExists = modules.GetModule(moduleId, -1, true) != null };
                    break;
                case "deletemodule":
                    modules.DeleteModule(moduleId);
                    answer = new { ModuleExists = modules.GetModule(moduleId, -1, true) != null };
                    break;
                case "createportal":
                    var created = PortalController.Instance.CreatePortal(q["name"]);
                    answer = new { PortalId = created, VisualizerInPortal = DesktopModuleController.GetDesktopModuleByModuleName(ModuleName, created) != null };
                    break;
                case "optin":
                    OptInManager.Instance.Enable(portalId);
                    answer = new { PortalId = portalId, Enabled = OptInManager.Instance.IsEnabled(portalId), VisualizerInPortal = DesktopModuleController.GetDesktopModuleByModuleName(ModuleName, portalId) != null };
                    break;
                case "modulesetting":
                    modules.UpdateModuleSetting(moduleId, q["name"], q["value"]);
                    answer = Module(moduleId).ModuleSettings[q["name"]];
                    break;
                case "urlprovidersettings":
                    var provider = ExtensionUrlProviderController.GetProviders(PortalSettings.Current.PortalId).Select(p => p.ProviderConfig)
                        .First(p => !string.IsNullOrEmpty(p.SettingsControlSrc));
                    response.ContentType = "text/html";
                    new ProviderSettingsPage(provider).ProcessRequest(context);
                    return;
                default:
                    response.StatusCode = 400;
                    answer = "Unknown command";
                    break;
            }

            if (answer is string || answer is int)
            {
                response.Write(answer);
                return;
            }

            response.ContentType = "application/json";
            response.Write(JsonConvert.SerializeObject(answer, Formatting.Indented));
        }

        private static int Int(string value)
        {
            return int.TryParse(value, out var number) ? number : -1;
        }

        private static ModuleInfo Module(int moduleId)
        {
            return ModuleController.Instance.GetModule(moduleId, -1, true) ?? throw new HttpException(404, "No module " + moduleId);
        }

        /// <summary>The desktop module's BusinessControllerClass, created by reflection.</summary>
        private static T Controller<T>(DesktopModuleInfo desktopModule) where T : class
        {
            var type = Type.GetType(desktopModule?.BusinessControllerClass ?? "", true);
            return Activator.CreateInstance(type) as T ?? throw new HttpException(400, type.FullName + " is not " + typeof(T).Name);
        }

        private static object Versions(int moduleId)
        {
            var versionable = Controller<IVersionable>(Module(moduleId).DesktopModule);
            return new { Latest = versionable.GetLatestVersion(moduleId), Published = versionable.GetPublishedVersion(moduleId) };
        }

        private static object Versioning(string command, int moduleId, int version)
        {
            var versionable = Controller<IVersionable>(Module(moduleId).DesktopModule);
            switch (command)
            {
                case "latest":
                    return versionable.GetLatestVersion(moduleId);
                case "published":
                    return versionable.GetPublishedVersion(moduleId);
                case "publish":
                    versionable.PublishVersion(moduleId, version);
                    break;
                case "rollback":
                    return new { NewVersion = versionable.RollBackVersion(moduleId, version), Versions = Versions(moduleId) };
                default:
                    versionable.DeleteVersion(moduleId, version);
                    break;
            }

            return Versions(moduleId);
        }

        /// <summary>A Visualizer module on the tab with the default permissions: VIEW for All Users, editing for Administrators and Content Editors.</summary>
        private static int AddModule(int tabId, string title)
        {
            var tab = TabController.Instance.GetTab(tabId, -1) ?? throw new HttpException(404, "No page " + tabId);
            var permissions = new ModulePermissionCollection { new ModulePermissionInfo { PermissionKey = "VIEW", RoleID = -1, RoleName = "All Users" } };
            foreach (var role in new[] { "Administrators", "Content Editors" })
            {
                permissions.AddRange(new[] { "EDIT", "MANAGECONTENTITEMS", "MANAGEVISUALIZERSETTINGS" }
                    .Select(key => new ModulePermissionInfo { PermissionKey = key, RoleName = role }));
            }

            return ModuleController.Instance.AddModule(new ModuleInfo
            {
                PortalID = tab.PortalID,
                TabID = tabId,
                ModuleDefID = ModuleDefinitionController.GetModuleDefinitionByFriendlyName(ModuleName).ModuleDefID,
                ModuleTitle = title,
                LastModifiedByUserID = UserController.Instance.GetCurrentUserInfo().UserID,
                ModulePermissions = permissions
            });
        }

        /// <summary>The host's URL provider settings page: the provider's settings control in a ModuleHost, LoadSettings when it loaded.</summary>
        private class ProviderSettingsPage : CDefault
        {
            private readonly ExtensionUrlProviderInfo _provider;
            private ModuleHost _host;

            public ProviderSettingsPage(ExtensionUrlProviderInfo provider)
            {
                _provider = provider;
                AppRelativeVirtualPath = "~/Host.ashx";
            }

            protected override void OnInit(EventArgs e)
            {
                base.OnInit(e);
                var form = new HtmlForm { ID = "Form" };
                Controls.Add(form);
                form.Controls.Add(new HtmlGenericControl("h2") { InnerText = _provider.ProviderName });
                _host = new ModuleHost(new ModuleInfo { PortalID = PortalSettings.Current.PortalId, ModuleTitle = _provider.ProviderName },
                    "~/" + _provider.SettingsControlSrc.TrimStart('~', '/'));
                form.Controls.Add(_host);
            }

            protected override void OnLoad(EventArgs e)
            {
                base.OnLoad(e);
                // Only LoadSettings is called; the control's SaveSettings, which DNN's settings
                // page calls to store the provider's settings, never runs here.
                if (_host.ModuleControl is IExtensionUrlProviderSettingsControl settings)
                {
                    settings.Provider = _provider;
                    settings.LoadSettings();
                }
            }
        }
    }
}
