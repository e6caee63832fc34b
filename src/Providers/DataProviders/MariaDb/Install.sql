-- Structured Content Visualizer: the module's tables and stored procedures (MariaDB). Re-runnable.

CREATE TABLE IF NOT EXISTS StructuredContent_Visualizers (
    ItemId CHAR(36) NOT NULL,
    Type VARCHAR(50) NOT NULL,
    VisualizerInstanceType VARCHAR(50) NULL,
    ModuleId INT NOT NULL,
    Version INT NOT NULL,
    KEY IX_StructuredContent_Visualizers_ItemId (ItemId),
    KEY IX_StructuredContent_Visualizers_ModuleId (ModuleId, Version)
);

CREATE TABLE IF NOT EXISTS StructuredContent_Visualizers_Versions (
    ModuleId INT NOT NULL,
    Version INT NOT NULL,
    IsPublished TINYINT(1) NOT NULL DEFAULT 0,
    Settings LONGTEXT NULL,
    PRIMARY KEY (ModuleId, Version)
);

CREATE TABLE IF NOT EXISTS StructuredContent_Visualizers_RenderResults (
    RenderResultId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    ModuleId INT NOT NULL,
    Version INT NOT NULL,
    CacheKey VARCHAR(700) NOT NULL,
    ContentItemId VARCHAR(36) NULL,
    RenderResult LONGTEXT NULL,
    Valid TINYINT(1) NOT NULL DEFAULT 1,
    UNIQUE KEY IX_StructuredContent_Visualizers_RenderResults_CacheKey (CacheKey),
    KEY IX_StructuredContent_Visualizers_RenderResults_ModuleId (ModuleId, Version)
);

CREATE TABLE IF NOT EXISTS StructuredContent_Visualizers_SlugRedirections (
    Slug VARCHAR(255) NOT NULL PRIMARY KEY,
    RedirectTo VARCHAR(255) NOT NULL
);

-- MariaDB names are at most 64 characters: the host's data provider calls a longer procedure name as
-- its first 55 characters, "_" and the first 8 hex digits of the MD5 of the full name (full name in the comment).

DELIMITER $$

-- Relationships between a module version and the items it shows
CREATE OR REPLACE PROCEDURE StructuredContent_Visualizers_Add(IN pItemId CHAR(36), IN pType VARCHAR(50), IN pVisualizerInstanceType VARCHAR(50), IN pModuleId INT, IN pVersion INT)
BEGIN
    INSERT INTO StructuredContent_Visualizers (ItemId, Type, VisualizerInstanceType, ModuleId, Version)
    VALUES (pItemId, pType, pVisualizerInstanceType, pModuleId, pVersion);
END$$

CREATE OR REPLACE PROCEDURE StructuredContent_Visualizers_DeleteByItemId(IN pItemId CHAR(36))
BEGIN
    DELETE FROM StructuredContent_Visualizers WHERE ItemId = pItemId;
END$$

CREATE OR REPLACE PROCEDURE StructuredContent_Visualizers_DeleteByModuleId(IN pModuleId INT)
BEGIN
    DELETE FROM StructuredContent_Visualizers WHERE ModuleId = pModuleId;
END$$

CREATE OR REPLACE PROCEDURE StructuredContent_Visualizers_DeleteByModuleIdVersion(IN pModuleId INT, IN pVersion INT)
BEGIN
    DELETE FROM StructuredContent_Visualizers WHERE ModuleId = pModuleId AND Version = pVersion;
END$$

CREATE OR REPLACE PROCEDURE StructuredContent_Visualizers_GetModuleIdsByItemId(IN pItemId CHAR(36))
BEGIN
    SELECT DISTINCT ModuleId FROM StructuredContent_Visualizers WHERE ItemId = pItemId;
END$$

CREATE OR REPLACE PROCEDURE StructuredContent_Visualizers_GetItemsByModuleId(IN pModuleId INT)
BEGIN
    SELECT DISTINCT ItemId, Type FROM StructuredContent_Visualizers WHERE ModuleId = pModuleId;
END$$

CREATE OR REPLACE PROCEDURE StructuredContent_Visualizers_GetItemsByModuleIdVersion(IN pModuleId INT, IN pVersion INT)
BEGIN
    SELECT ItemId, Type FROM StructuredContent_Visualizers WHERE ModuleId = pModuleId AND Version = pVersion;
END$$

CREATE OR REPLACE PROCEDURE StructuredContent_Visualizers_GetRelationshipsByItemId(IN pItemId CHAR(36))
BEGIN
    SELECT ModuleId, Version, Type, VisualizerInstanceType, ItemId FROM StructuredContent_Visualizers WHERE ItemId = pItemId;
END$$

CREATE OR REPLACE PROCEDURE StructuredContent_Visualizers_GetRelationshipsByItemIdAndType(IN pItemId CHAR(36), IN pType VARCHAR(50))
BEGIN
    SELECT ModuleId, Version, Type, VisualizerInstanceType, ItemId FROM StructuredContent_Visualizers WHERE ItemId = pItemId AND Type = pType;
END$$

CREATE OR REPLACE PROCEDURE StructuredContent_Visualizers_GetRelationshipsByModuleIdVersion(IN pModuleId INT, IN pVersion INT)
BEGIN
    SELECT ModuleId, Version, Type, VisualizerInstanceType, ItemId FROM StructuredContent_Visualizers WHERE ModuleId = pModuleId AND Version = pVersion;
END$$

-- Modules and pages that render details by slug
CREATE OR REPLACE PROCEDURE StructuredContent_Visualizers_GetDetailVisualizerModuleIdsOnTab(IN pTabId INT)
BEGIN
    SELECT DISTINCT tm.ModuleID
    FROM TabModules tm
    JOIN StructuredContent_Visualizers v ON v.ModuleId = tm.ModuleID
    WHERE tm.TabID = pTabId AND tm.IsDeleted = 0
      AND v.VisualizerInstanceType IN ('Detail', 'ListAndDetailsPage');
END$$

CREATE OR REPLACE PROCEDURE StructuredContent_Visualizers_GetDetailVisualizerTabIds(IN pContentTypeId CHAR(36))
BEGIN
    SELECT DISTINCT tm.TabID
    FROM StructuredContent_Visualizers v
    JOIN TabModules tm ON tm.ModuleID = v.ModuleId
    WHERE v.ItemId = pContentTypeId AND v.Type = 'ContentType'
      AND v.VisualizerInstanceType IN ('Detail', 'ListAndDetailsPage')
      AND tm.IsDeleted = 0;
END$$

-- Slug redirections
CREATE OR REPLACE PROCEDURE StructuredContent_Visualizers_GetSlugRedirection(IN pSlug VARCHAR(255))
BEGIN
    SELECT RedirectTo FROM StructuredContent_Visualizers_SlugRedirections WHERE Slug = pSlug;
END$$

CREATE OR REPLACE PROCEDURE StructuredContent_Visualizers_AddSlugRedirection(IN pSlug VARCHAR(255), IN pRedirectTo VARCHAR(255))
BEGIN
    INSERT INTO StructuredContent_Visualizers_SlugRedirections (Slug, RedirectTo) VALUES (pSlug, pRedirectTo)
    ON DUPLICATE KEY UPDATE RedirectTo = pRedirectTo;
END$$

CREATE OR REPLACE PROCEDURE StructuredContent_Visualizers_DeleteSlugRedirection(IN pSlug VARCHAR(255))
BEGIN
    DELETE FROM StructuredContent_Visualizers_SlugRedirections WHERE Slug = pSlug;
END$$

-- Versions
CREATE OR REPLACE PROCEDURE StructuredContent_Visualizers_Versions_GetSettings(IN pModuleId INT, IN pVersion INT)
BEGIN
    SELECT Settings FROM StructuredContent_Visualizers_Versions WHERE ModuleId = pModuleId AND Version = pVersion;
END$$

CREATE OR REPLACE PROCEDURE StructuredContent_Visualizers_Versions_AddOrUpdate(IN pModuleId INT, IN pVersion INT, IN pIsPublished TINYINT(1), IN pSettings LONGTEXT)
BEGIN
    INSERT INTO StructuredContent_Visualizers_Versions (ModuleId, Version, IsPublished, Settings)
    VALUES (pModuleId, pVersion, pIsPublished, pSettings)
    ON DUPLICATE KEY UPDATE IsPublished = pIsPublished, Settings = pSettings;
END$$

-- A module with no version is at version 1
CREATE OR REPLACE PROCEDURE StructuredContent_Visualizers_GetLatestVersion(IN pModuleId INT)
BEGIN
    SELECT COALESCE(MAX(Version), 1) FROM StructuredContent_Visualizers_Versions WHERE ModuleId = pModuleId;
END$$

-- -1 when no version is published
CREATE OR REPLACE PROCEDURE StructuredContent_Visualizers_GetPublishedVersion(IN pModuleId INT)
BEGIN
    SELECT COALESCE(MAX(Version), -1) FROM StructuredContent_Visualizers_Versions WHERE ModuleId = pModuleId AND IsPublished = 1;
END$$

CREATE OR REPLACE PROCEDURE StructuredContent_Visualizers_Versions_Delete_ByModuleIdVersion(IN pModuleId INT, IN pVersion INT)
BEGIN
    DELETE FROM StructuredContent_Visualizers_Versions WHERE ModuleId = pModuleId AND Version = pVersion;
END$$

CREATE OR REPLACE PROCEDURE StructuredContent_Visualizers_Versions_Delete_ByModuleId(IN pModuleId INT)
BEGIN
    DELETE FROM StructuredContent_Visualizers_Versions WHERE ModuleId = pModuleId;
END$$

-- Render results (the permanent render cache); lists are invalidated with the related-content lists, as in memory
CREATE OR REPLACE PROCEDURE StructuredContent_Visualizers_RenderResult_GetRenderResultByKey(IN pKey VARCHAR(700))
BEGIN
    SELECT Valid, RenderResult FROM StructuredContent_Visualizers_RenderResults WHERE CacheKey = pKey;
END$$

CREATE OR REPLACE PROCEDURE StructuredContent_Visualizers_RenderResult_Add(IN pModuleId INT, IN pVersion INT, IN pKey VARCHAR(700), IN pContentItemId VARCHAR(36), IN pRenderResult LONGTEXT)
BEGIN
    INSERT INTO StructuredContent_Visualizers_RenderResults (ModuleId, Version, CacheKey, ContentItemId, RenderResult, Valid)
    VALUES (pModuleId, pVersion, pKey, pContentItemId, pRenderResult, 1);
    SELECT LAST_INSERT_ID();
END$$

CREATE OR REPLACE PROCEDURE StructuredContent_Visualizers_RenderResult_Update(IN pKey VARCHAR(700), IN pRenderResult LONGTEXT)
BEGIN
    UPDATE StructuredContent_Visualizers_RenderResults SET RenderResult = pRenderResult, Valid = 1 WHERE CacheKey = pKey;
END$$

CREATE OR REPLACE PROCEDURE StructuredContent_Visualizers_RenderResult_DeleteByModu_0cab7015( -- StructuredContent_Visualizers_RenderResult_DeleteByModuleIdVersionContentItemId
    IN pModuleId INT, IN pVersion INT, IN pContentItemId VARCHAR(36))
BEGIN
    DELETE FROM StructuredContent_Visualizers_RenderResults WHERE ModuleId = pModuleId AND Version = pVersion AND ContentItemId = pContentItemId;
END$$

CREATE OR REPLACE PROCEDURE StructuredContent_Visualizers_RenderResult_DeleteByModuleId(IN pModuleId INT)
BEGIN
    DELETE FROM StructuredContent_Visualizers_RenderResults WHERE ModuleId = pModuleId;
END$$

CREATE OR REPLACE PROCEDURE StructuredContent_Visualizers_RenderResult_DeleteByModu_2575e500( -- StructuredContent_Visualizers_RenderResult_DeleteByModuleIdVersion
    IN pModuleId INT, IN pVersion INT)
BEGIN
    DELETE FROM StructuredContent_Visualizers_RenderResults WHERE ModuleId = pModuleId AND Version = pVersion;
END$$

CREATE OR REPLACE PROCEDURE StructuredContent_Visualizers_RenderResult_InvalidateAl_5582816b( -- StructuredContent_Visualizers_RenderResult_InvalidateAllByModuleIdVersion
    IN pModuleId INT, IN pVersion INT)
BEGIN
    UPDATE StructuredContent_Visualizers_RenderResults SET Valid = 0 WHERE ModuleId = pModuleId AND Version = pVersion;
END$$

CREATE OR REPLACE PROCEDURE StructuredContent_Visualizers_RenderResult_InvalidateBy_4d197ef7( -- StructuredContent_Visualizers_RenderResult_InvalidateByModuleIdVersionContentItemId
    IN pModuleId INT, IN pVersion INT, IN pContentItemId VARCHAR(36))
BEGIN
    UPDATE StructuredContent_Visualizers_RenderResults SET Valid = 0
    WHERE ModuleId = pModuleId AND Version = pVersion AND ContentItemId = pContentItemId;
END$$

CREATE OR REPLACE PROCEDURE StructuredContent_Visualizers_RenderResult_InvalidateDe_d5bea904( -- StructuredContent_Visualizers_RenderResult_InvalidateDetailsByModuleIdVersion
    IN pModuleId INT, IN pVersion INT)
BEGIN
    UPDATE StructuredContent_Visualizers_RenderResults SET Valid = 0
    WHERE ModuleId = pModuleId AND Version = pVersion
      AND CacheKey LIKE CONCAT('DNN\_Visualizer\_RenderResult\_', pModuleId, '\_', pVersion, '\_Detail%');
END$$

CREATE OR REPLACE PROCEDURE StructuredContent_Visualizers_RenderResult_InvalidateLi_00e05ecc( -- StructuredContent_Visualizers_RenderResult_InvalidateListsByModuleIdVersion
    IN pModuleId INT, IN pVersion INT)
BEGIN
    UPDATE StructuredContent_Visualizers_RenderResults SET Valid = 0
    WHERE ModuleId = pModuleId AND Version = pVersion
      AND (CacheKey LIKE CONCAT('DNN\_Visualizer\_RenderResult\_', pModuleId, '\_', pVersion, '\_List%')
        OR CacheKey LIKE CONCAT('DNN\_Visualizer\_RenderResult\_', pModuleId, '\_', pVersion, '\_RelatedContent%'));
END$$

-- Upgrade 02.05.00: a stored key in the old form lacks the dot that ends its page number or slug
CREATE OR REPLACE PROCEDURE StructuredContent_Visualizers_RenderResult_UpdateCacheKeyBatch(IN pBatchSize INT)
BEGIN
    UPDATE StructuredContent_Visualizers_RenderResults SET CacheKey = CONCAT(CacheKey, '.')
    WHERE CacheKey NOT LIKE '%.'
    LIMIT pBatchSize;
    SELECT ROW_COUNT();
END$$

DELIMITER ;
