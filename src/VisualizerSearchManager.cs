/*
 * Turns a module's published visualizer output into platform search documents, and queues search
 * deletions when related content changes. GetModifiedSearchDocuments chooses the rendering by
 * visualizer type. Basic and list modules give one document keyed by module id, and detail modules
 * give one document per content item keyed by module id and content item id. Detail indexing is
 * incremental and batched: the newest indexed update date is kept in a module setting, and a
 * module with more batches left is synchronized so the indexer returns to it.
 * DeleteSearchDocuments uses the same keys to remove stale documents and synchronizes the module
 * so its documents are rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DotNetNuke.Common.Utilities;
using DotNetNuke.Data;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Modules.Definitions;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Tabs;
using DotNetNuke.Framework;
using DotNetNuke.Instrumentation;
using DotNetNuke.Services.Exceptions;
using DotNetNuke.Services.Search.Entities;
using DotNetNuke.Services.Search.Internals;
using Welsatix.StructuredContent.Visualizer.Components.Common;
using Welsatix.StructuredContent.Visualizer.Components.Entities;
using Welsatix.StructuredContent.Visualizer.Components.Repositories.Dto;
using Settings = Welsatix.StructuredContent.Visualizer.Components.Repositories.Dto.Settings;
using VisualizerType = Welsatix.StructuredContent.Library.Components.VisualizerInstances.Dto.VisualizerType;

namespace Welsatix.StructuredContent.Visualizer.Components
{
// ReSharper disable once InconsistentNaming
    public class VisualizerSearchManager : ServiceLocator<IVisualizerSearchManager, VisualizerSearchManager>, IVisualizerSearchManager
    {
        private static readonly ILog Logger = LoggerSource.Instance.GetLogger(typeof(VisualizerSearchManager));
        /// <summary>
        /// Module setting that holds the newest UpdateDate among the detail items already indexed,
        /// written in the "u" sortable format. An empty or missing value makes the next detail run
        /// start from the beginning.
        /// </summary>
        private const string LastIndexedDetailDateSettingName = "LastIndexedDetailDateSettingName";

        private readonly IVisualizerManager _visualizerManager;
        private readonly IVersionManager _versionManager;
        private readonly IPortalAliasController _portalAliasController;

        public VisualizerSearchManager()
        {
            _visualizerManager = ServiceLocator<IVisualizerManager, VisualizerManager>.Instance;
            _versionManager = ServiceLocator<IVersionManager, VersionManager>.Instance;
            _portalAliasController = ServiceLocator<IPortalAliasController, PortalAliasController>.Instance;
        }

        protected override Func<IVisualizerSearchManager> GetFactory()
        {
            return () => new VisualizerSearchManager();
        }

        public IList<SearchDocument> GetModifiedSearchDocuments(ModuleInfo moduleInfo, DateTime beginDateUtc)
        {
            var searchDocuments = new List<SearchDocument>();

            try
            {
                // Only the published version is indexed, so a module without one yields no
                // documents.
                var publishedVersion = _versionManager.GetPublishedVersion(moduleInfo.ModuleID);
                
                if (publishedVersion == Null.NullInteger)
                {
                    return searchDocuments;
                }

                var settings = _versionManager.GetVersionSettings(moduleInfo.ModuleID, publishedVersion, moduleInfo.ModuleSettings);

                if (settings == null)
                {
                    return searchDocuments;
                }

                // ListAndDetailsPage adds the first list page and then the details, giving one
                // list document plus one per detail item. A type outside these four cases adds
                // nothing.
                switch (settings.VisualizerType)
                {
                    case VisualizerType.Basic:
                        searchDocuments.AddRange(IndexBasic(moduleInfo, publishedVersion, settings));
                        break;
                    case VisualizerType.List:
                        searchDocuments.AddRange(IndexListFirstPage(moduleInfo, publishedVersion, settings));
                        break;
                    case VisualizerType.Detail:
                        searchDocuments.AddRange(IndexAllDetails(moduleInfo, beginDateUtc, publishedVersion, settings));
                        break;
                    case VisualizerType.ListAndDetailsPage:
                        searchDocuments.AddRange(IndexListFirstPage(moduleInfo, publishedVersion, settings));
                        searchDocuments.AddRange(IndexAllDetails(moduleInfo, beginDateUtc, publishedVersion, settings));
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any failure, including the render exception from IndexBasic, is logged rather
                // than rethrown, and documents added before the failure are still returned.
                DotNetNuke.Services.Exceptions.Exceptions.LogException(ex);
            }

            return searchDocuments;
        }

        private IEnumerable<SearchDocument> IndexBasic(ModuleInfo moduleInfo, int publishedVersion, Settings settings)
        {
            var language = Localization.GetPageLanguage(moduleInfo);
            var renderResult = _visualizerManager.Render(moduleInfo, publishedVersion, settings, language, GetPageUrl(moduleInfo));
            // A null render becomes an exception, so the caller logs it and adds no document for
            // this module.
            if (renderResult == null)
            {
                throw new Exception(string.Format("Could not render module with id = {0} to index for search", moduleInfo.ModuleID));
            }

            return new List<SearchDocument>{CreateSearchDocument(moduleInfo, renderResult)};
        }
 
    
        private IEnumerable<SearchDocument> IndexListFirstPage(ModuleInfo moduleInfo, int publishedVersion, Settings settings)
        {
            var listPageUrl = GetPageUrl(moduleInfo);
            // The details page URL is built only when a details page is set; otherwise an empty
            // string is passed. Only page 1 of the list is rendered, so items on later pages reach
            // the index only through their detail documents.
            var detailsPageUrl = settings.DetailsPageId.HasValue ? GetPageUrl(settings.DetailsPageId.Value, moduleInfo.OwnerPortalID) : "";
            var language = Localization.GetPageLanguage(moduleInfo);
            var renderResult = _visualizerManager.RenderList(moduleInfo, publishedVersion, settings, language, 1, listPageUrl, detailsPageUrl, null, null, false, false);
                        
            return new List<SearchDocument>{CreateSearchDocument(moduleInfo, renderResult)};
        }

        private DateTime? GetLastIndexedDetailDate(ModuleInfo moduleInfo)
        {
            // A missing setting casts to null and fails TryParse in the same way as an empty one,
            // so both return null and force a full detail run.
            var lastIndexedDetailDateString = (string)moduleInfo.ModuleSettings[LastIndexedDetailDateSettingName];
        
            DateTime lastIndexedDetailDate;
            if (!DateTime.TryParse(lastIndexedDetailDateString, out lastIndexedDetailDate))
            {
                return null;
            }

            // TryParse turns the "u" text written by IndexAllDetails into a local time, and
            // ToUniversalTime converts it to UTC before it is passed on.
            return lastIndexedDetailDate.ToUniversalTime();
        }

        private IEnumerable<SearchDocument> IndexAllDetails(ModuleInfo moduleInfo, DateTime beginDateUtc, int publishedVersion, Settings settings)
        {
            Logger.DebugFormat("Indexing details of module {0}, version {1}, starting from {2}", 
                moduleInfo.ModuleID, publishedVersion, beginDateUtc.ToString("u"));
        
            DateTime? lastIndexedDetailDate;
            // When the module itself changed at or after the indexer's start date, the saved date
            // is ignored and every detail is rendered again. Otherwise rendering resumes from the
            // last indexed date.
            if (moduleInfo.LastModifiedOnDate.ToUniversalTime() >= beginDateUtc.ToUniversalTime())
            {
                lastIndexedDetailDate = null; //The user edits the module settings after the visualizer is initially configured
            }
            else
            {
                lastIndexedDetailDate = GetLastIndexedDetailDate(moduleInfo);
            }

            var language = Localization.GetPageLanguage(moduleInfo);

            // RenderDetailBatch receives the resume date, or null for a full run, and reports
            // through IsLastBatch whether more batches remain.
            var batch = _visualizerManager.RenderDetailBatch(moduleInfo, publishedVersion, settings, language, lastIndexedDetailDate, GetPageUrl(moduleInfo));
            
            if (!batch.IsLastBatch)
            {//If this is a batch other than the last one, mark the module dirty so that the search indexer will re-run the next time it runs
                ModuleController.SynchronizeModule(moduleInfo.ModuleID);
            }
            
            var renderResults = batch.RenderResults.ToList();

            // An empty batch leaves the saved date untouched and yields no documents.
            if (!renderResults.Any())
            {
                Logger.InfoFormat("No results rendered for module {0}, version {1}, staring from {2}", 
                    moduleInfo.ModuleID, publishedVersion, lastIndexedDetailDate?.ToString("u"));
                return Enumerable.Empty<SearchDocument>();
            }

            // The newest UpdateDate in the batch becomes the resume point for the next run.
            // Example: items updated at t1 < t2 < t3 save t3.
            var indexedDetailDate = renderResults.Max(r => r.UpdateDate);
            ModuleController.Instance.UpdateModuleSetting(moduleInfo.ModuleID, LastIndexedDetailDateSettingName, indexedDetailDate.ToString("u"));

            var searchDocuments = new List<SearchDocument>();
            foreach (var renderResult in renderResults)
            {
                var searchDocument = CreateSearchDocument(moduleInfo, renderResult);
                // The key joins module id and content item id. For example, module 42 and item
                // "abc" give "42_abc", the same key DeleteSearchDocument builds for that item, so
                // each detail can be replaced or removed on its own.
                searchDocument.UniqueKey = GetDetailsKey(moduleInfo.ModuleID, renderResult.ContentItemId);
                
                // XXX: This is specific to urls that use the default provider. We can't use an ExtensionUrlProvider to generate a 
                // url for a search url, since we need to genereate a search document for a detail every time that thing changes.
                // So, to overcome this issue, when you want users to be directed to a detail item, use a url like "http://www.example.com/pagename/ContentItemSlug/name"
                // and this friendly url will be translated to the module for indexing search
                searchDocument.QueryString = string.Format("{0}={1}", Constants.RequestContentItemSlugParamName, renderResult.Slug);
                // The item name replaces the module title that CreateSearchDocument set.
                searchDocument.Title = renderResult.Name;
                
                searchDocuments.Add(searchDocument);
            }

            return searchDocuments;
        }

        private void DeleteAllSearchDocuments(int moduleId, int portalId)
        {
            // Unlike the two overloads below, this deletion entry sets no UniqueKey. Instead it
            // names the module definition and the "module" search type, so it addresses the
            // module's documents as a whole rather than a single key.
            var moduleDefinition = ModuleDefinitionController.GetModuleDefinitionByFriendlyName(Constants.ModuleName);
            var searchDocument = new SearchDocumentToDelete
            {
                PortalId = portalId,
                ModuleId = moduleId,
                ModuleDefId = moduleDefinition.ModuleDefID,
                SearchTypeId = ServiceLocator<ISearchHelper, SearchHelper>.Instance.GetSearchTypeByName("module").SearchTypeId
            };
            DataProvider.Instance().AddSearchDeletedItems(searchDocument);
        }

        private void DeleteSearchDocument(int moduleId, int portalId)
        {
            var searchDocument = new SearchDocumentToDelete
            {
                UniqueKey = moduleId.ToString(CultureInfo.InvariantCulture),
                ModuleId = moduleId,
                PortalId = portalId
            };
            DataProvider.Instance().AddSearchDeletedItems(searchDocument);
        }

        private void DeleteSearchDocument(int moduleId, int portalId, Guid contentItemId)
        {
            var searchDocument = new SearchDocumentToDelete
            {
                UniqueKey = GetDetailsKey(moduleId, contentItemId.ToString()),
                ModuleId = moduleId,
                PortalId = portalId
            };
            DataProvider.Instance().AddSearchDeletedItems(searchDocument);
        }

        
        public void DeleteSearchDocuments(int portalId, Relationship relationship)
        {
            //We will only index the published version of the module
            if (relationship.Version != _versionManager.GetPublishedVersion(relationship.ModuleId))
            {
                return;
            }

            VisualizerType visualizerInstanceType;
            // If either string fails to parse, TryParse leaves the default value. Every branch
            // below accepts default(ItemTypes), so an unparsed item type triggers the same
            // deletion as a visualizer change.
            Enum.TryParse(relationship.VisualizerInstanceType, out visualizerInstanceType);

            ItemTypes type;
            Enum.TryParse(relationship.Type, out type);

            switch (visualizerInstanceType)
            {
                case VisualizerType.Basic:
                    // Each handled case first synchronizes the module, so the indexer calls
                    // GetModifiedSearchDocuments for it again, and then queues the old document
                    // for deletion. Basic and list visualizers hold only the module-keyed
                    // document.
                    if (type == ItemTypes.ContentItem || type == default(ItemTypes) || type == ItemTypes.Visualizer)
                    {
                        ModuleController.SynchronizeModule(relationship.ModuleId);
                        DeleteSearchDocument(relationship.ModuleId, portalId);
                    }
                    break;
                case VisualizerType.List:
                    if (type == ItemTypes.ContentItem || type == default(ItemTypes) || type == ItemTypes.Visualizer)
                    {
                        ModuleController.SynchronizeModule(relationship.ModuleId);
                        DeleteSearchDocument(relationship.ModuleId, portalId);
                    }
                    break;
                case VisualizerType.Detail:
                    // For detail visualizers, a changed content item removes only that item's
                    // document.
                    if (type == ItemTypes.ContentItem)
                    {
                        ModuleController.SynchronizeModule(relationship.ModuleId);
                        DeleteSearchDocument(relationship.ModuleId, portalId, relationship.ItemId);
                    }
                    
                    // Writing an empty string makes GetLastIndexedDetailDate return null, so the
                    // next IndexAllDetails run starts from the beginning after all old documents
                    // are removed.
                    if (type == default(ItemTypes) || type == ItemTypes.DetailsVisualizer)
                    {//This happens when the user changes the content type of items to display on a Visualizer
                        ModuleController.SynchronizeModule(relationship.ModuleId);
                        DeleteAllSearchDocuments(relationship.ModuleId, portalId);
                        //Also, reset the module setting LastIndexedDetailDate, since the search indexer will install all documents and not just the delta of changes
                        ModuleController.Instance.UpdateModuleSetting(relationship.ModuleId,
                            LastIndexedDetailDateSettingName, "");
                    }

                    break;
                case VisualizerType.ListAndDetailsPage:
                    // A content item change in a combined visualizer removes both that item's
                    // detail document and the module-keyed list document.
                    if (type == ItemTypes.ContentItem)
                    {
                        ModuleController.SynchronizeModule(relationship.ModuleId);
                        DeleteSearchDocument(relationship.ModuleId, portalId, relationship.ItemId);
                        DeleteSearchDocument(relationship.ModuleId, portalId);
                    }
                    
                    // A visualizer change removes only the list document here. Detail documents
                    // stay until a DetailsVisualizer change or an unparsed type arrives.
                    if (type == ItemTypes.Visualizer)
                    {
                        ModuleController.SynchronizeModule(relationship.ModuleId);
                        DeleteSearchDocument(relationship.ModuleId, portalId);
                    }
                    
                    if (type == default(ItemTypes) || type == ItemTypes.DetailsVisualizer)
                    {//This happens when the user changes the content type of items to display on a Visualizer
                        ModuleController.SynchronizeModule(relationship.ModuleId);
                        DeleteAllSearchDocuments(relationship.ModuleId, portalId);
                        //Also, reset the module setting LastIndexedDetailDate, since the search indexer will install all documents and not just the delta of changes
                        ModuleController.Instance.UpdateModuleSetting(relationship.ModuleId,
                            LastIndexedDetailDateSettingName, "");
                    }

                    break;
            }
        }

        private static SearchDocument CreateSearchDocument(ModuleInfo moduleInfo, RenderResult renderResult)
        {
            // UniqueKey defaults to the module id, which IndexAllDetails overrides for detail
            // documents. ModifiedTimeUtc is the time of indexing, not the content's update date.
            return new SearchDocument
            {
                UniqueKey = moduleInfo.ModuleID.ToString(CultureInfo.InvariantCulture),
                ModuleId = moduleInfo.ModuleID,
                PortalId = moduleInfo.PortalID,
                Title = moduleInfo.ModuleTitle,
                Body = HtmlUtils.Clean(renderResult.Html, false), //When we index the full page with the html tags, the quotes are rendered as ascii punctuation characters in the search results.
                //Instead, we index only the content of the module, removing all html tags. Yes, this means that technically, nothing is returned in the search
                //summary if they don't change the search query to highlight key words (but it works out pretty well neglecting this edge condition)
                ModifiedTimeUtc = DateTime.Now.ToUniversalTime()
            };
        }

        private static string GetDetailsKey(int moduleId, string contentItemId)
        {
            // Used by both indexing and deletion, so the keys of a detail document agree.
            return moduleId.ToString(CultureInfo.InvariantCulture) + "_" + contentItemId;
        }

        private string GetPageUrl(ModuleInfo moduleInfo)
        {
            return GetPageUrl(moduleInfo.TabID, moduleInfo.PortalID);
        }

        private string GetPageUrl(int tabId, int portalId)
        {
            // Links are built with the portal's primary alias rather than the alias of any
            // request. With no primary alias, First throws, and GetModifiedSearchDocuments catches
            // and logs the exception.
            var alias = _portalAliasController.GetPortalAliasesByPortalId(portalId).First(a => a.IsPrimary);
            var portalSettings = new PortalSettings(portalId) {PortalAlias = alias};

            return DotNetNuke.Common.Globals.NavigateURL(tabId, portalSettings, null);
        }
    }
}
