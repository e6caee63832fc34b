// Stand-in of the host platform: WebForms module base, module context and host, messages, client resources.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using DotNetNuke.Common;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Professional.Entities.Modules;
using DotNetNuke.Services.Exceptions;
using DotNetNuke.Services.Localization;
using DotNetNuke.UI.Modules;
using DotNetNuke.UI.Skins;
using DotNetNuke.UI.Skins.Controls;

namespace DotNetNuke.Entities.Modules
{
    public class PortalModuleBase : UserControl
    {
        private ModuleInstanceContext _moduleContext;
        private string _localResourceFile;

        public ModuleInstanceContext ModuleContext => _moduleContext ?? (_moduleContext = new ModuleInstanceContext());

        public ModuleInfo ModuleConfiguration
        {
            get => ModuleContext.Configuration;
            set => ModuleContext.Configuration = value;
        }

        public int ModuleId => ModuleContext.ModuleId;
        public int TabId => ModuleContext.TabId;
        public int PortalId => ModuleContext.PortalId;
        public PortalSettings PortalSettings => PortalSettings.Current;

        /// <summary>App_LocalResources/{control file name}.resx beside the control.</summary>
        public string LocalResourceFile
        {
            get
            {
                if (_localResourceFile == null)
                {
                    var path = AppRelativeVirtualPath ?? TemplateSourceDirectory + "/" + GetType().Name + ".ascx";
                    var slash = path.LastIndexOf('/');
                    _localResourceFile = path.Substring(0, slash + 1) + "App_LocalResources/" + path.Substring(slash + 1) + ".resx";
                }

                return _localResourceFile;
            }
            set => _localResourceFile = value;
        }

        public string LocalizeString(string key)
        {
            return Localization.GetString(key, LocalResourceFile);
        }

        public int GetNextActionID()
        {
            return ModuleContext.GetNextActionID();
        }
    }
}

namespace DotNetNuke.Professional.Entities.Modules
{
    /// <summary>
    /// Licence check of the host's commercial edition, kept in force: this stand-in has no licence source, so every control
    /// is refused. On refusal OnInit shows the "no valid licence" message and throws ModuleLicenseException, which stops the
    /// subclass before its own work; ModuleHost catches it and keeps the message in place of the control.
    /// </summary>
    public class LicensedModuleBase : PortalModuleBase
    {
        public const string NoValidLicenseMessage = "This module has no valid licence: it needs the host's commercial edition.";

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            if (!IsLicensed())
            {
                Skin.AddModuleMessage(this, NoValidLicenseMessage, ModuleMessage.ModuleMessageType.RedError);
                throw new ModuleLicenseException(NoValidLicenseMessage);
            }
        }

        private static bool IsLicensed()
        {
            return false;
        }
    }

    public class ModuleLicenseException : Exception
    {
        public ModuleLicenseException(string message)
            : base(message)
        {
        }
    }
}

namespace DotNetNuke.UI.Modules
{
    public class ModuleInstanceContext
    {
        private int _nextActionId;

        public ModuleInfo Configuration { get; set; }
        public int ModuleId => Configuration?.ModuleID ?? -1;
        public int TabId => Configuration?.TabID ?? -1;
        public int PortalId => Configuration?.PortalID ?? PortalSettings.PortalId;
        /// <summary>
        /// Only the module's own settings are given here; DNN's ModuleInstanceContext.Settings also
        /// merges in the tab-module settings.
        /// </summary>
        public Hashtable Settings => Configuration?.ModuleSettings ?? new Hashtable();
        public PortalSettings PortalSettings => PortalSettings.Current;

        public int GetNextActionID()
        {
            return ++_nextActionId;
        }
    }

    /// <summary>
    /// Loads a module control (e.g. View.ascx) for a module when it initializes. A refused licence or a failing load
    /// leaves a module message in place of the control instead of failing the page.
    /// </summary>
    public class ModuleHost : Panel
    {
        private readonly ModuleInfo _module;
        private readonly string _controlSrc;

        public ModuleHost(ModuleInfo moduleConfiguration, string controlSrc)
        {
            _module = moduleConfiguration;
            _controlSrc = controlSrc;
        }

        public Control ModuleControl { get; private set; }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            CssClass = "DnnModule DnnModule-" + _module.ModuleID;
            try
            {
                ModuleControl = Page.LoadControl(_controlSrc);
                if (ModuleControl is PortalModuleBase moduleControl)
                {
                    moduleControl.ModuleConfiguration = _module;
                }

                Controls.Add(ModuleControl);
            }
            catch (ModuleLicenseException ex)
            {
                RemoveModuleControl();
                Skin.AddModuleMessage(this, ex.Message, ModuleMessage.ModuleMessageType.RedError);
            }
            catch (Exception ex)
            {
                RemoveModuleControl();
                Exceptions.ProcessModuleLoadException(this, ex, Globals.IsEditMode());
            }
        }

        private void RemoveModuleControl()
        {
            if (ModuleControl != null && Controls.Contains(ModuleControl))
            {
                Controls.Remove(ModuleControl);
            }

            ModuleControl = null;
        }
    }
}

namespace DotNetNuke.UI.Skins.Controls
{
    public class ModuleMessage
    {
        public enum ModuleMessageType
        {
            GreenSuccess,
            YellowWarning,
            RedError,
            BlueInfo
        }
    }
}

namespace DotNetNuke.UI.Skins
{
    public class Skin
    {
        /// <summary>Puts a visible message (HTML) at the start of the control's content.</summary>
        public static void AddModuleMessage(Control control, string message, ModuleMessage.ModuleMessageType moduleMessageType)
        {
            if (control == null)
            {
                return;
            }

            var css = moduleMessageType == ModuleMessage.ModuleMessageType.GreenSuccess ? "dnnFormSuccess"
                : moduleMessageType == ModuleMessage.ModuleMessageType.YellowWarning ? "dnnFormWarning"
                : moduleMessageType == ModuleMessage.ModuleMessageType.RedError ? "dnnFormValidationSummary" : "dnnFormInfo";
            var div = new HtmlGenericControl("div") { InnerHtml = message };
            div.Attributes["class"] = "dnnModuleMessage dnnFormMessage " + css;
            control.Controls.AddAt(0, div);
        }
    }
}

namespace DotNetNuke.Web.Client.ClientResourceManagement
{
    public class ClientResourceManager
    {
        private const string RegisteredKey = "ClientResourceManager.Registered";

        /// <summary>Adds a script tag to the page header (else the form, else the page), once per path.</summary>
        public static void RegisterScript(Page page, string filePath)
        {
            Register(page, filePath, url =>
            {
                var script = new HtmlGenericControl("script");
                script.Attributes["type"] = "text/javascript";
                script.Attributes["src"] = url;
                return script;
            });
        }

        /// <summary>Adds a stylesheet link to the page header (else the form, else the page), once per path.</summary>
        public static void RegisterStyleSheet(Page page, string filePath)
        {
            Register(page, filePath, url =>
            {
                var link = new HtmlLink { Href = url };
                link.Attributes["rel"] = "stylesheet";
                link.Attributes["type"] = "text/css";
                return link;
            });
        }

        /// <summary>
        /// Tags go straight into the page in the order of the calls; DNN's ClientResourceManager
        /// hands the files to the Client Dependency Framework, which orders them by priority and
        /// may combine them.
        /// </summary>
        private static void Register(Page page, string filePath, Func<string, Control> create)
        {
            if (page == null || string.IsNullOrEmpty(filePath))
            {
                return;
            }

            var url = Globals.ResolveUrl(filePath);
            if (!(page.Items[RegisteredKey] is HashSet<string> registered))
            {
                page.Items[RegisteredKey] = registered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }

            if (registered.Add(url))
            {
                (page.Header ?? page.Form ?? (Control)page).Controls.Add(create(url));
            }
        }
    }
}
