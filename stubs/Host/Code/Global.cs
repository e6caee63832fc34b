// Example site standing in for the host: start-up (logging, routes, app-start hook) and, per request, the portal and friendly URLs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Web;
using System.Web.Http;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Tabs;
using DotNetNuke.Entities.Urls;
using DotNetNuke.Services.Localization;
using DotNetNuke.Web.Api;
using Newtonsoft.Json.Serialization;
using Welsatix.Components.Events;

namespace Host
{
    public class Global : HttpApplication
    {
        private static readonly string[] NotPages = { "API", "DesktopModules", "Portals" };

        protected void Application_Start(object sender, EventArgs e)
        {
            log4net.Config.XmlConfigurator.Configure();
            // JSON bodies bind by property name, also for [Serializable] types (Web API's default binds those by field)
            GlobalConfiguration.Configuration.Formatters.JsonFormatter.SerializerSettings.ContractResolver = new DefaultContractResolver { IgnoreSerializableAttribute = true };
            ServicesRoutingManager.RegisterRoutes();
            GlobalConfiguration.Configuration.EnsureInitialized();
            AppLifecycle.ApplicationBegin();
        }

        /// <summary>Sets the request's PortalSettings; a path /{page}/{…} goes through the URL providers to Default.aspx?TabId=N.</summary>
        protected void Application_BeginRequest(object sender, EventArgs e)
        {
            if (SynchronizationContext.Current == null || SynchronizationContext.Current is RequestSynchronizationContext)
            {
                SynchronizationContext.SetSynchronizationContext(new RequestSynchronizationContext(Context));
            }

            var request = Request;
            var segments = request.Path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            var aliases = PortalAliasController.Instance;
            var alias = segments.Length > 0 ? aliases.GetPortalAlias(request.Url.Authority + "/" + segments[0]) : null;
            if (alias != null)
            {
                segments = segments.Skip(1).ToArray();
            }
            else
            {
                alias = aliases.GetPortalAlias(request.Url.Authority);
            }

            var portalId = alias?.PortalID ?? 0;
            var tabId = int.TryParse(request.QueryString["TabId"] ?? request.Headers["TabId"], out var id) ? id : -1;
            var friendly = segments.Length == 0 || (!segments[0].Contains(".") && !NotPages.Contains(segments[0], StringComparer.OrdinalIgnoreCase));
            if (friendly && segments.Length > 0)
            {
                // Only the first path segment is looked up, as a top-level page; DNN's friendly
                // URLs also resolve nested pages, whose tab paths chain each parent name, as
                // //Parent//Child.
                tabId = TabController.GetTabByTabPath(portalId, "//" + segments[0], null);
                friendly = tabId >= 0;
            }

            var settings = new PortalSettings(tabId, alias);
            Context.Items[PortalSettings.ContextKey] = settings;
            Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture =
                CultureInfo.GetCultureInfo(settings.ActiveTab.CultureCode ?? LocaleController.Instance.GetDefaultLocale(settings.PortalId).Code);
            if (!friendly)
            {
                return;
            }

            tabId = settings.ActiveTab.TabID;
            var parameters = segments.Skip(1).ToArray();
            string query = null;
            foreach (var provider in ExtensionUrlProviderController.GetProviders(portalId))
            {
                var messages = new List<string>();
                var result = provider.TransformFriendlyUrlToQueryString(parameters, tabId, portalId, new FriendlyUrlOptions(), settings.ActiveTab.CultureCode,
                    alias, ref messages, out var status, out var location);
                if (status != 200)
                {
                    Response.StatusCode = status;
                    Response.RedirectLocation = location;
                    CompleteRequest();
                    return;
                }

                if (!string.IsNullOrEmpty(result))
                {
                    query = result;
                    break;
                }
            }

            // no provider took the path: the host reads /key/value pairs
            query = query ?? string.Concat(parameters.Select((p, i) => (i % 2 == 0 ? "&" : "=") + p));
            var extra = request.Url.Query.TrimStart('?');
            Context.RewritePath("~/Default.aspx?TabId=" + tabId + query + (extra.Length > 0 ? "&" + extra : ""));
        }
    }

    /// <summary>Mono gives request threads no synchronization context; the host's runs Send with the request's HttpContext.</summary>
    internal class RequestSynchronizationContext : SynchronizationContext
    {
        private readonly HttpContext _context;

        public RequestSynchronizationContext(HttpContext context)
        {
            _context = context;
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            var previous = HttpContext.Current;
            HttpContext.Current = _context;
            try
            {
                d(state);
            }
            finally
            {
                HttpContext.Current = previous;
            }
        }
    }
}
