// Stand-in of the host platform: Web API base controller, its authorization filters, and the module route registration.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Dispatcher;
using System.Web.Http.Filters;
using System.Web.Http.Routing;
using DotNetNuke.ComponentModel;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Users;
using DotNetNuke.Framework;
using DotNetNuke.Security;
using DotNetNuke.Security.Permissions;
using DotNetNuke.Services.Exceptions;

namespace DotNetNuke.Web.Api
{
    public abstract class DnnApiController : ApiController
    {
        /// <summary>The module named by the ModuleId (and TabId) request headers or query values; null if none.</summary>
        public ModuleInfo ActiveModule => Request.ActiveModule();

        public PortalSettings PortalSettings => PortalSettings.Current;

        public UserInfo UserInfo => UserController.Instance.GetCurrentUserInfo();
    }

    internal static class RequestExtensions
    {
        private const string ActiveModuleKey = "DnnActiveModule";

        internal static string Value(this HttpRequestMessage request, string name)
        {
            return request.Headers.TryGetValues(name, out var values)
                ? values.FirstOrDefault()
                : request.GetQueryNameValuePairs().FirstOrDefault(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
        }

        internal static int IntValue(this HttpRequestMessage request, string name)
        {
            return int.TryParse(request.Value(name), out var value) ? value : -1;
        }

        internal static ModuleInfo ActiveModule(this HttpRequestMessage request)
        {
            if (!request.Properties.TryGetValue(ActiveModuleKey, out var module))
            {
                var moduleId = request.IntValue("ModuleId");
                request.Properties[ActiveModuleKey] = module = moduleId < 0 ? null : ModuleController.Instance.GetModule(moduleId, request.IntValue("TabId"), false);
            }

            return (ModuleInfo)module;
        }
    }

    /// <summary>Base of the authorization attributes: a refused request gets 401.</summary>
    public abstract class DnnAuthorizeFilterBase : AuthorizationFilterAttribute
    {
        /// <summary>
        /// No [AllowAnonymous] check is made here, so every action under one of these filters is
        /// checked; DNN's authorization attributes skip the check when the action or controller
        /// allows anonymous access.
        /// </summary>
        public override void OnAuthorization(HttpActionContext actionContext)
        {
            if (!IsAuthorized(actionContext.Request, UserController.Instance.GetCurrentUserInfo()))
            {
                actionContext.Response = actionContext.Request.CreateErrorResponse(HttpStatusCode.Unauthorized, "Authorization has been denied for this request.");
            }
        }

        protected abstract bool IsAuthorized(HttpRequestMessage request, UserInfo user);
    }

    /// <summary>Signed-in users only.</summary>
    public class DnnAuthorizeAttribute : DnnAuthorizeFilterBase
    {
        /// <summary>
        /// Only sign-in is checked; DNN's DnnAuthorize also takes StaticRoles and DenyRoles
        /// properties, which this stub does not have.
        /// </summary>
        protected override bool IsAuthorized(HttpRequestMessage request, UserInfo user)
        {
            return user.UserID > 0;
        }
    }

    /// <summary>The access level (View: VIEW permission, Edit: EDIT permission, Admin, Host) and PermissionKey on the active module.</summary>
    public class DnnModuleAuthorizeAttribute : DnnAuthorizeFilterBase
    {
        public SecurityAccessLevel AccessLevel { get; set; }
        public string PermissionKey { get; set; }

        protected override bool IsAuthorized(HttpRequestMessage request, UserInfo user)
        {
            var module = request.ActiveModule();
            if (module == null)
            {
                return false;
            }

            var permissions = module.ModulePermissions;
            var allowed = AccessLevel == SecurityAccessLevel.Anonymous
                          || (AccessLevel == SecurityAccessLevel.View && ModulePermissionController.HasModulePermission(permissions, "VIEW"))
                          || (AccessLevel == SecurityAccessLevel.Edit && ModulePermissionController.HasModulePermission(permissions, "EDIT"))
                          || (AccessLevel == SecurityAccessLevel.Admin && user.IsInRole("Administrators"))
                          || (AccessLevel == SecurityAccessLevel.Host && user.IsSuperUser);
            return allowed && (string.IsNullOrEmpty(PermissionKey) || ModulePermissionController.HasModulePermission(permissions, PermissionKey));
        }
    }

    /// <summary>The active module's definition name (or desktop module name) must be one of the given comma-separated names.</summary>
    public class SupportedModulesAttribute : DnnAuthorizeFilterBase
    {
        private readonly string[] _supportedModules;

        public SupportedModulesAttribute(string supportedModules)
        {
            _supportedModules = supportedModules.Split(',').Select(s => s.Trim()).ToArray();
        }

        protected override bool IsAuthorized(HttpRequestMessage request, UserInfo user)
        {
            var module = request.ActiveModule();
            return module != null && (_supportedModules.Contains(module.ModuleDefinition.DefinitionName, StringComparer.OrdinalIgnoreCase)
                                      || _supportedModules.Contains(module.DesktopModule.ModuleName, StringComparer.OrdinalIgnoreCase));
        }
    }

    /// <summary>Header RequestVerificationToken must equal the cookie __RequestVerificationToken.</summary>
    public class ValidateAntiForgeryTokenAttribute : DnnAuthorizeFilterBase
    {
        /// <summary>
        /// The header is only compared for equality with the cookie; DNN checks the pair through
        /// ASP.NET's AntiForgery validation, where the two tokens differ and are checked
        /// cryptographically.
        /// </summary>
        protected override bool IsAuthorized(HttpRequestMessage request, UserInfo user)
        {
            var cookie = request.Headers.GetCookies(ServicesFramework.AntiForgeryName).SelectMany(c => c.Cookies)
                .FirstOrDefault(c => c.Name == ServicesFramework.AntiForgeryName)?.Value;
            var header = request.Headers.TryGetValues("RequestVerificationToken", out var values) ? values.FirstOrDefault() : null;
            return !string.IsNullOrEmpty(cookie) && header == cookie;
        }
    }

    /// <summary>Exceptions become 500 with {"Message": ...} and are logged.</summary>
    public class DnnExceptionFilterAttribute : ExceptionFilterAttribute
    {
        public override void OnException(HttpActionExecutedContext actionExecutedContext)
        {
            var exception = actionExecutedContext.Exception;
            Exceptions.LogException(exception);
            actionExecutedContext.Response = actionExecutedContext.Request.CreateResponse(HttpStatusCode.InternalServerError, new { exception.Message });
        }
    }

    public interface IServiceRouteMapper
    {
        void RegisterRoutes(IMapRoute mapRouteManager);
    }

    public interface IMapRoute
    {
        IList<IHttpRoute> MapHttpRoute(string moduleFolderName, string routeName, string url, string[] namespaces);
    }

    /// <summary>Maps API/{moduleFolderName}/{url} for every IServiceRouteMapper of the program's assemblies; controllers are chosen within the route's namespaces.</summary>
    public sealed class ServicesRoutingManager : IMapRoute
    {
        internal const string NamespacesKey = "namespaces";
        private readonly HttpConfiguration _configuration;

        private ServicesRoutingManager(HttpConfiguration configuration)
        {
            _configuration = configuration;
        }

        public static void RegisterRoutes()
        {
            RegisterRoutes(GlobalConfiguration.Configuration);
        }

        public static void RegisterRoutes(HttpConfiguration configuration)
        {
            configuration.Services.Replace(typeof(IHttpControllerSelector), new NamespaceControllerSelector(configuration));
            var manager = new ServicesRoutingManager(configuration);
            // A mapper that throws stops the registration here; DNN logs the failure and goes on
            // with the next mapper.
            foreach (var type in ExtensionPoints.Types.Where(t => typeof(IServiceRouteMapper).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null))
            {
                ((IServiceRouteMapper)Activator.CreateInstance(type)).RegisterRoutes(manager);
            }
        }

        /// <summary>
        /// Only one route, API/{moduleFolderName}/{url}, is made, and its name gets the route count
        /// so that repeated names stay unique. DNN also maps the url under
        /// DesktopModules/{moduleFolderName}/API/ and under each portal alias prefix, so its list
        /// can hold several routes.
        /// </summary>
        public IList<IHttpRoute> MapHttpRoute(string moduleFolderName, string routeName, string url, string[] namespaces)
        {
            var routes = _configuration.Routes;
            var route = routes.CreateRoute("API/" + moduleFolderName + "/" + url, new Dictionary<string, object>(), new Dictionary<string, object>(),
                new Dictionary<string, object> { { NamespacesKey, namespaces } }, null);
            routes.Add(moduleFolderName + "-" + routeName + "-" + routes.Count, route);
            return new List<IHttpRoute> { route };
        }
    }

    internal class NamespaceControllerSelector : IHttpControllerSelector
    {
        private readonly HttpConfiguration _configuration;
        private readonly Lazy<List<Type>> _controllerTypes;
        private readonly ConcurrentDictionary<Type, HttpControllerDescriptor> _descriptors = new ConcurrentDictionary<Type, HttpControllerDescriptor>();

        public NamespaceControllerSelector(HttpConfiguration configuration)
        {
            _configuration = configuration;
            _controllerTypes = new Lazy<List<Type>>(() => configuration.Services.GetHttpControllerTypeResolver()
                .GetControllerTypes(configuration.Services.GetAssembliesResolver()).ToList());
        }

        public HttpControllerDescriptor SelectController(HttpRequestMessage request)
        {
            var routeData = request.GetRouteData();
            var name = routeData != null && routeData.Values.TryGetValue("controller", out var value) ? value as string : null;
            object namespaces = null;
            routeData?.Route.DataTokens?.TryGetValue(ServicesRoutingManager.NamespacesKey, out namespaces);
            var matches = _controllerTypes.Value.Where(t => string.Equals(t.Name, name + "Controller", StringComparison.OrdinalIgnoreCase)
                                                           && (!(namespaces is string[] allowed) || allowed.Contains(t.Namespace))).ToList();
            if (matches.Count != 1)
            {
                throw new HttpResponseException(request.CreateErrorResponse(matches.Count == 0 ? HttpStatusCode.NotFound : HttpStatusCode.InternalServerError,
                    (matches.Count == 0 ? "No controller named " : "More than one controller named ") + name));
            }

            return Describe(matches[0]);
        }

        public IDictionary<string, HttpControllerDescriptor> GetControllerMapping()
        {
            return _controllerTypes.Value.GroupBy(Name, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => Describe(g.First()), StringComparer.OrdinalIgnoreCase);
        }

        private static string Name(Type type)
        {
            return type.Name.Substring(0, type.Name.Length - "Controller".Length);
        }

        private HttpControllerDescriptor Describe(Type type)
        {
            return _descriptors.GetOrAdd(type, t => new HttpControllerDescriptor(_configuration, Name(t), t));
        }
    }
}

namespace DotNetNuke.Web.Api.Internal
{
    /// <summary>Signed-in users who may edit the page: host, Administrators, Content Editors, or EDIT permission on a module of the TabId page.</summary>
    public class DnnPageEditorAttribute : DnnAuthorizeFilterBase
    {
        protected override bool IsAuthorized(HttpRequestMessage request, UserInfo user)
        {
            return user.UserID > 0 && (user.IsSuperUser || user.IsInRole("Administrators") || user.IsInRole("Content Editors")
                                       || ModuleController.Instance.GetTabModules(request.IntValue("TabId")).Values
                                           .Any(m => ModulePermissionController.HasModulePermission(m.ModulePermissions, "EDIT")));
        }
    }
}
