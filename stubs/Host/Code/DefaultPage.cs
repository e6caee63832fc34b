// Example site standing in for the host: the page of a tab, each module of it loaded in its pane through ModuleHost.
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using DotNetNuke.Common;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Modules.Actions;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Users;
using DotNetNuke.Framework;
using DotNetNuke.Security.Permissions;
using DotNetNuke.UI.Modules;

namespace Host
{
    public class DefaultPage : CDefault
    {
        protected HtmlGenericControl Body;
        protected HtmlGenericControl ContentPane;
        private readonly List<ModuleHost> _hosts = new List<ModuleHost>();

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            var tab = PortalSettings.Current.ActiveTab;
            if (tab.TabID < 0 || tab.IsDeleted)
            {
                throw new HttpException(404, "Page not found");
            }

            if (!TabPermissionController.CanViewPage(tab))
            {
                throw new HttpException(403, "Access denied");
            }

            Title = tab.TabName;
            Body.Attributes["data-tabid"] = tab.TabID.ToString();
            if (UserController.Instance.GetCurrentUserInfo().UserID > 0)
            {
                ServicesFramework.Instance.RequestAjaxScriptSupport();
            }

            foreach (var module in ModuleController.Instance.GetTabModules(tab.TabID).Values)
            {
                if (!ModulePermissionController.HasModulePermission(module.ModulePermissions, "VIEW"))
                {
                    continue;
                }

                // A plain div with an h2 title, where DNN wraps each module in a container skin
                // control.
                var container = new HtmlGenericControl("div");
                container.Attributes["class"] = "DnnContainer";
                container.Controls.Add(new LiteralControl("<h2>" + HttpUtility.HtmlEncode(module.ModuleTitle) + "</h2>"));
                (FindControl(module.PaneName) ?? ContentPane).Controls.Add(container);
                // Always loads View.ascx from the module's folder, where DNN loads the control
                // that its module definition registers for the empty control key.
                var host = new ModuleHost(module, "~/DesktopModules/" + module.DesktopModule.FolderName + "/View.ascx");
                container.Controls.Add(host);
                _hosts.Add(host);
            }
        }

        /// <summary>In edit mode, the actions of each module control as links above it.</summary>
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            if (!Globals.IsEditMode())
            {
                return;
            }

            foreach (var host in _hosts)
            {
                foreach (var action in (host.ModuleControl as IActionable)?.ModuleActions ?? new ModuleActionCollection())
                {
                    host.Parent.Controls.AddAt(1, new HtmlAnchor { HRef = action.Url, InnerText = action.Title });
                }
            }
        }
    }
}
