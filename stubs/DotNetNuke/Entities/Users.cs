// Stand-in of the host platform: users and roles, host settings, and namespaces the module imports.
using System;
using System.Linq;
using System.Threading;
using System.Web;
using System.Web.Security;
using DotNetNuke.Common;
using DotNetNuke.Data;
using DotNetNuke.Entities.Controllers;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Framework;

namespace DotNetNuke.Entities.Users
{
    public class UserInfo
    {
        public int UserID { get; set; } = -1;
        public int PortalID { get; set; }
        public string Username { get; set; }
        public string DisplayName { get; set; }
        public string Email { get; set; }
        public bool IsSuperUser { get; set; }
        public string[] Roles { get; set; } = new string[0];

        /// <summary>The host user is in every role; everyone is in "All Users"; anonymous users are in "Unauthenticated Users".</summary>
        public bool IsInRole(string role)
        {
            // Unlike the platform, a role written as the user's id in square brackets does not
            // match here, so only "All Users", the anonymous role and the stored role names count.
            return IsSuperUser || role == "All Users"
                   || (UserID < 0 ? role == "Unauthenticated Users" : Roles.Any(r => string.Equals(r, role, StringComparison.OrdinalIgnoreCase)));
        }
    }

    public interface IUserController
    {
        UserInfo GetCurrentUserInfo();
    }

    public class UserController : ServiceLocator<IUserController, UserController>, IUserController
    {
        private const string ContextKey = "UserInfo";

        protected override Func<IUserController> GetFactory()
        {
            return () => new UserController();
        }

        /// <summary>The signed-in user (forms-authentication identity of the request or the thread) with its roles; anonymous: UserID -1.</summary>
        public UserInfo GetCurrentUserInfo()
        {
            var context = HttpContext.Current;
            if (context?.Items[ContextKey] is UserInfo cached)
            {
                return cached;
            }

            var portalId = PortalSettings.Current.PortalId;
            var name = CurrentUserName(context);
            var user = (name == null ? null : GetUserByName(portalId, name)) ?? new UserInfo { PortalID = portalId };
            if (context != null)
            {
                context.Items[ContextKey] = user;
            }

            return user;
        }

        /// <summary>The user of the portal (or the host user) with that name, with its role names; null if none.</summary>
        public static UserInfo GetUserByName(int portalId, string username)
        {
            var user = Db.One<UserInfo>("SELECT UserID, PortalID, Username, DisplayName, Email, IsSuperUser FROM Users " +
                                        "WHERE Username = @p0 AND (PortalID = @p1 OR IsSuperUser = 1) ORDER BY IsSuperUser LIMIT 1", username, portalId);
            if (user != null)
            {
                user.Roles = Db.Pairs("SELECT r.RoleName, r.RoleID FROM UserRoles ur JOIN Roles r ON r.RoleID = ur.RoleID WHERE ur.UserID = @p0", user.UserID).Keys.ToArray();
            }

            return user;
        }

        private static string CurrentUserName(HttpContext context)
        {
            var identity = context?.User?.Identity ?? Thread.CurrentPrincipal?.Identity;
            if (identity != null && identity.IsAuthenticated)
            {
                return identity.Name;
            }

            var cookie = Globals.Request?.Cookies[FormsAuthentication.FormsCookieName]?.Value;
            if (string.IsNullOrEmpty(cookie))
            {
                return null;
            }

            try
            {
                var ticket = FormsAuthentication.Decrypt(cookie);
                return ticket == null || ticket.Expired ? null : ticket.Name;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}

namespace DotNetNuke.Entities.Controllers
{
    public interface IHostController
    {
        string GetString(string key);
        string GetString(string key, string defaultValue);
    }

    /// <summary>Host settings from HostSettings.</summary>
    public class HostController : ServiceLocator<IHostController, HostController>, IHostController
    {
        protected override Func<IHostController> GetFactory()
        {
            return () => new HostController();
        }

        public string GetString(string key)
        {
            return GetString(key, string.Empty);
        }

        public string GetString(string key, string defaultValue)
        {
            return Db.Scalar<string>("SELECT SettingValue FROM HostSettings WHERE SettingName = @p0", key) ?? defaultValue;
        }
    }
}

namespace DotNetNuke.Entities.Host
{
    public class Host
    {
        public static int CrmVersion => int.TryParse(HostController.Instance.GetString("CrmVersion"), out var version) ? version : 0;
    }
}

namespace DotNetNuke.Entities.Content
{
    internal static class ContentNamespace
    {
    }
}

namespace DotNetNuke.Entities.Content.Workflow.Repositories
{
    internal static class WorkflowRepositoriesNamespace
    {
    }
}
