// Stand-in of the host platform: access levels and module/page permissions (table ModulePermission, Tabs.ViewRoles).
using System;
using System.Collections.Generic;
using System.Linq;
using DotNetNuke.Data;
using DotNetNuke.Entities.Tabs;
using DotNetNuke.Entities.Users;

namespace DotNetNuke.Security
{
    public enum SecurityAccessLevel
    {
        Anonymous = -1,
        View = 0,
        Edit = 1,
        Admin = 2,
        Host = 3
    }
}

namespace DotNetNuke.Security.Permissions
{
    /// <summary>A permission key (VIEW, EDIT, MANAGECONTENTITEMS, ...) granted to a role, named or by id (-1 = All Users).</summary>
    public class ModulePermissionInfo
    {
        public int ModuleID { get; set; }
        public string PermissionKey { get; set; }
        public int? RoleID { get; set; }
        public string RoleName { get; set; }
    }

    public class ModulePermissionCollection : List<ModulePermissionInfo>
    {
    }

    public class ModulePermissionController
    {
        /// <summary>True when the current user is the host user or in a role granted one of the keys (comma-separated).</summary>
        public static bool HasModulePermission(ModulePermissionCollection modulePermissions, string permissionKey)
        {
            var user = UserController.Instance.GetCurrentUserInfo();
            var keys = (permissionKey ?? "").Split(',').Select(k => k.Trim());
            return user.IsSuperUser || (modulePermissions ?? new ModulePermissionCollection()).Any(p =>
                keys.Contains(p.PermissionKey, StringComparer.OrdinalIgnoreCase) && !string.IsNullOrEmpty(p.RoleName) && user.IsInRole(p.RoleName));
        }

        internal static ModulePermissionCollection LoadModulePermissions(int moduleId)
        {
            var permissions = new ModulePermissionCollection();
            permissions.AddRange(Db.List<ModulePermissionInfo>(
                "SELECT mp.ModuleID, mp.PermissionKey, mp.RoleID, COALESCE(mp.RoleName, r.RoleName, CASE WHEN mp.RoleID = -1 THEN 'All Users' END) AS RoleName " +
                "FROM ModulePermission mp LEFT JOIN Roles r ON r.RoleID = mp.RoleID WHERE mp.ModuleID = @p0", moduleId));
            return permissions;
        }
    }

    public class TabPermissionController
    {
        /// <summary>A live page the current user may view: no ViewRoles, or the user is in one of them.</summary>
        public static bool CanViewPage(TabInfo tab)
        {
            if (tab == null || tab.IsDeleted)
            {
                return false;
            }

            var user = UserController.Instance.GetCurrentUserInfo();
            return string.IsNullOrWhiteSpace(tab.ViewRoles)
                   || tab.ViewRoles.Split(';', ',').Select(r => r.Trim()).Any(r => r.Length > 0 && user.IsInRole(r));
        }
    }
}
