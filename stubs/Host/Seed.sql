-- Example site standing in for the host: its seed data (portal 0, pages, users and roles, the Visualizer desktop module, its modules and URL provider); re-runnable.
INSERT IGNORE INTO Portals (PortalID, PortalName, HomeTabId) VALUES (0, 'Example Site', 1);
INSERT IGNORE INTO PortalAlias (PortalAliasID, PortalID, HTTPAlias, IsPrimary) VALUES (1, 0, '127.0.0.1:8080', 1);
-- portal 0 opted in to structured content (setting of the library's OptInManager)
INSERT IGNORE INTO PortalSettings (PortalID, SettingName, SettingValue) VALUES (0, 'StructuredContent_Enabled', 'True'), (0, 'DefaultLanguage', 'en-US');
INSERT IGNORE INTO Tabs (TabID, PortalID, TabName, TabPath) VALUES (1, 0, 'Home', '//Home'), (2, 0, 'List', '//List'), (3, 0, 'Details', '//Details'), (4, 0, 'Related', '//Related');
-- the List page works with a publishing workflow: saved versions wait for publish
INSERT IGNORE INTO TabSettings (TabID, SettingName, SettingValue) VALUES (2, 'WorkflowEnabled', 'true');

INSERT IGNORE INTO Roles (RoleID, PortalID, RoleName) VALUES (1, 0, 'Administrators'), (2, 0, 'Content Editors'), (3, 0, 'Registered Users');
INSERT IGNORE INTO Users (UserID, PortalID, Username, DisplayName, Email, IsSuperUser) VALUES
    (1, 0, 'host', 'Host', 'host@example.test', 1), (2, 0, 'admin', 'Administrator', 'admin@example.test', 0),
    (3, 0, 'editor', 'Editor', 'editor@example.test', 0), (4, 0, 'visitor', 'Visitor', 'visitor@example.test', 0);
INSERT IGNORE INTO UserRoles (UserID, RoleID) VALUES (2, 1), (2, 3), (3, 2), (3, 3), (4, 3);
INSERT IGNORE INTO HostSettings (SettingName, SettingValue) VALUES ('CrmVersion', '12');

INSERT IGNORE INTO DesktopModules (DesktopModuleID, ModuleName, FriendlyName, FolderName, BusinessControllerClass) VALUES
    (1, 'Visualizer', 'Visualizer', 'DrameTra/StructuredContentVisualizer',
     'Welsatix.StructuredContent.Visualizer.Components.BusinessController, Welsatix.StructuredContent.Visualizer');
INSERT IGNORE INTO PortalDesktopModules (PortalID, DesktopModuleID) VALUES (0, 1);
INSERT IGNORE INTO ModuleDefinitions (ModuleDefID, DesktopModuleID, FriendlyName, DefinitionName) VALUES (1, 1, 'Visualizer', 'Visualizer');
INSERT IGNORE INTO ExtensionUrlProviders (PortalId, ProviderName, ProviderType, SettingsControlSrc) VALUES
    (-1, 'Structured Content Visualizer', 'Welsatix.StructuredContent.Visualizer.Components.UrlProvider.StructuredContentVisualizerUrlProvider, Welsatix.StructuredContent.Visualizer',
     'DesktopModules/DrameTra/StructuredContentVisualizer/UrlProviderSettings.ascx');

-- Visualizer modules, no settings yet: one on Home, List and Details; on Related an item and the items related to it
INSERT IGNORE INTO Modules (ModuleID, ModuleDefID, PortalID, ModuleTitle, LastModifiedByUserID, LastModifiedOnDate, LastContentModifiedOnDate, CreatedOnDate) VALUES
    (1, 1, 0, 'Welcome', 2, NOW(), NOW(), NOW()), (2, 1, 0, 'Articles', 2, NOW(), NOW(), NOW()),
    (3, 1, 0, 'Article', 2, NOW(), NOW(), NOW()), (4, 1, 0, 'Related articles', 2, NOW(), NOW(), NOW()), (5, 1, 0, 'Article', 2, NOW(), NOW(), NOW());
INSERT IGNORE INTO TabModules (TabModuleID, TabID, ModuleID, PaneName, ModuleOrder) VALUES
    (1, 1, 1, 'ContentPane', 0), (2, 2, 2, 'ContentPane', 0), (3, 3, 3, 'ContentPane', 0), (4, 4, 4, 'ContentPane', 1), (5, 4, 5, 'ContentPane', 0);
DELETE FROM ModulePermission WHERE ModuleID IN (1, 2, 3, 4, 5);
INSERT INTO ModulePermission (ModuleID, PermissionKey, RoleID, RoleName)
    SELECT m.ModuleID, p.PermissionKey, p.RoleID, p.RoleName FROM Modules m CROSS JOIN (
        SELECT 'VIEW' AS PermissionKey, -1 AS RoleID, NULL AS RoleName
        UNION ALL SELECT k.PermissionKey, NULL, r.RoleName FROM
            (SELECT 'EDIT' AS PermissionKey UNION ALL SELECT 'MANAGECONTENTITEMS' UNION ALL SELECT 'MANAGEVISUALIZERSETTINGS') k
            CROSS JOIN (SELECT 'Administrators' AS RoleName UNION ALL SELECT 'Content Editors') r) p
    WHERE m.ModuleID IN (1, 2, 3, 4, 5);
