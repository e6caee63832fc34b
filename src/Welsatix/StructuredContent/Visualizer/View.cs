/*
 * Renders a visualizer module in two stages. During Init, InitializeRender resolves the version
 * and its settings and renders into _renderResult according to the visualizer type. During Load,
 * SetRenderResult registers the result's CSS and scripts, sets Open Graph data, and writes the
 * processed HTML and data attributes into ScopeWrapper. Slug redirects, missing slugs, invalid
 * page numbers and missing renderings are handled by redirecting, returning 404 or showing
 * edit-mode warnings. The menu actions reuse the _settings and _visualizerInstanceId left by
 * InitializeRender, and SetModuleVersion changes the rendered version only if it is called before
 * Init.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Web.UI.WebControls;
using Welsatix.Common;
using Welsatix.StructuredContent.Library.Components.VisualizerInstances.Dto;
using Welsatix.StructuredContent.Visualizer.Components;
using Welsatix.StructuredContent.Visualizer.Components.AdvancedQuery;
using Welsatix.StructuredContent.Visualizer.Components.Common;
using Welsatix.StructuredContent.Visualizer.Components.Entities;
using Welsatix.StructuredContent.Visualizer.Components.Exceptions;
using Welsatix.StructuredContent.Visualizer.Components.Helpers;
using Welsatix.StructuredContent.Visualizer.Components.RenderProcessing;
using Welsatix.StructuredContent.Visualizer.Components.Repositories.Dto;
using Settings = Welsatix.StructuredContent.Visualizer.Components.Repositories.Dto.Settings;
using System.Web.UI.HtmlControls;
using System.IO;
using DotNetNuke.Common;
using DotNetNuke.Common.Utilities;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Modules.Actions;
using DotNetNuke.Web.Client.ClientResourceManagement;
using DotNetNuke.Framework;
using DotNetNuke.Security.Permissions;
using DotNetNuke.Services.Exceptions;
using DotNetNuke.Professional.Entities.Modules;
using DotNetNuke.UI.Skins.Controls;
using DotNetNuke.UI.Skins;
using DotNetNuke.Entities.Portals;
using OpenGraphInfo = Welsatix.StructuredContent.Visualizer.Components.Entities.OpenGraphInfo;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Welsatix.StructuredContent.Visualizer
{
    public class View : LicensedModuleBase, IActionable, IVersionableControl
    {
        private readonly IVisualizerManager _visualizerManager;
        private readonly IVersionManager _versionManager;
        private readonly IAdvancedQueryManager _advancedQueryManager;
        private readonly IRenderProcessorOrchestrator _renderProcessor;

        /// <summary>
        /// This field is set only in edit mode, so outside edit mode it stays null and the Manage
        /// Content action is not offered.
        /// </summary>
        private string _visualizerInstanceId;
        private Settings _settings;
        /// <summary>
        /// The render result stays null when a branch returns early or an exception is caught.
        /// OnLoad then writes empty HTML.
        /// </summary>
        private RenderResult _renderResult;
        /// <summary>
        /// Null.NullInteger is the marker for "no explicit version", which makes InitializeRender
        /// use the published version.
        /// </summary>
        private int _version = Null.NullInteger;
        /// <summary>
        /// This element receives the processed HTML and the data-mid, data-vid and metadata
        /// attributes.
        /// </summary>
        protected HtmlGenericControl ScopeWrapper;

        public View()
        {
            _versionManager = ServiceLocator<IVersionManager, VersionManager>.Instance;
            _visualizerManager = ServiceLocator<IVisualizerManager, VisualizerManager>.Instance;
            _advancedQueryManager = ServiceLocator<IAdvancedQueryManager, AdvancedQueryManager>.Instance;
            _renderProcessor = ServiceLocator<IRenderProcessorOrchestrator, RenderProcessorOrchestrator>.Instance;
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            // Rendering happens during Init, so _renderResult and _settings are ready when OnLoad
            // writes them out.
            InitializeRender();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            
            SetRenderResult(_renderResult);
        }

        private void InitializeRender()
        {
            // A non-empty slug parameter marks a request for a single content item rather than a
            // list.
            var paramContentItemSlug = Request.Params[Constants.RequestContentItemSlugParamName];
            var isDetailPageCall = !string.IsNullOrEmpty(paramContentItemSlug);
            var currentPageUrl = Globals.NavigateURL();
            var language = Localization.GetPageLanguage(ModuleConfiguration);

            try
            {
                // A version set through SetModuleVersion takes precedence over the published one.
                var version = _version == Null.NullInteger
                    ? _versionManager.GetPublishedVersion(ModuleId)
                    : _version;

                _settings = _versionManager.GetVersionSettings(ModuleContext.ModuleId, version, ModuleContext.Settings);

                // In edit mode the instance id is kept and the editor script is registered even
                // when no settings exist, because this runs before the null check.
                if (PortalSettings.UserMode == PortalSettings.Mode.Edit)
                {
                    _visualizerInstanceId = _settings?.VisualizerInstanceId;
                    RegisterModuleScript("ModuleEditor.js");
                }

                if (_settings == null)
                {
                    ShowSettingsNotSetWarningIfNeeded();
                    return;
                }

                switch (_settings.VisualizerType)
                {
                    case VisualizerType.Basic:
                        _renderResult = _visualizerManager.Render(ModuleConfiguration, version, _settings, language, currentPageUrl);
                        break;
                    case VisualizerType.ListAndDetailsPage:
                        {
                            // Tag and OData filters are computed only for the list-rendering
                            // types.
                            var tagsFilter = GetTagsFiltering(_settings);
                            var oDataFilter = GetODataFiltering(_settings);

                            // For a list, the page number comes from the request and the details
                            // URL is null.
                            _renderResult = isDetailPageCall
                                ? _visualizerManager.RenderDetail(ModuleConfiguration, version, _settings, language, paramContentItemSlug, currentPageUrl)
                                : _visualizerManager.RenderList(ModuleConfiguration, version, _settings, language, GetPageFromParams(), currentPageUrl, null, tagsFilter, oDataFilter, false, false);

                            // The AJAX list script is registered only for list output, not for a
                            // detail rendering.
                            if (!isDetailPageCall)
                            {
                                RegisterAjaxListJs();
                            }
                            break;
                        }
                    case VisualizerType.List:
                        {
                            var detailsUrl = SettingsHelper.GetDetailsUrl(_settings);
                            var tagsFilter = GetTagsFiltering(_settings);
                            var oDataFilter = GetODataFiltering(_settings);

                            // Unlike ListAndDetailsPage, this passes a details URL, so list items link
                            // to the details page configured in the settings.
                            _renderResult = _visualizerManager.RenderList(ModuleConfiguration, version, _settings, language, GetPageFromParams(), currentPageUrl, detailsUrl, tagsFilter, oDataFilter, false, false);

                            RegisterAjaxListJs();
                            break;
                        }
                    // Without a slug, a Detail module renders nothing. The early return skips the
                    // null-result warning below, and OnLoad writes empty HTML.
                    case VisualizerType.Detail:
                        if (isDetailPageCall)
                        {
                            _renderResult = _visualizerManager.RenderDetail(ModuleConfiguration, version, _settings, language,
                                paramContentItemSlug, currentPageUrl);
                        }
                        else
                        {
                            if (Globals.IsEditMode())
                            {
                                Skin.AddModuleMessage(
                                    this,
                                    string.Format(LocalizeString("DetailWithNoSlugNoRenderingResult"), Globals.NavigateURL()),
                                    ModuleMessage.ModuleMessageType.YellowWarning);
                            }
                            return;
                        }
                        break;
                    case VisualizerType.ContentReferenced:
                        if (isDetailPageCall)
                        {
                            _renderResult = _visualizerManager.RenderRelatedContent(ModuleConfiguration, version, _settings, language, paramContentItemSlug, currentPageUrl);
                        }
                        else
                        {
                            // The warning is suppressed in print mode and pop-ups, while the
                            // Detail branch above shows it there too.
                            if (Globals.IsEditMode() && !IsSpecialPageMode)
                            {
                                Skin.AddModuleMessage(
                                    this,
                                    string.Format(LocalizeString("RelatedContentWithNoSlugNoRenderingResult"), Globals.NavigateURL()),
                                    ModuleMessage.ModuleMessageType.YellowWarning);
                            }
                            return;
                        }
                        break;
                    default:
                        // Unknown visualizer types render nothing, which triggers the null-result
                        // warning below in edit mode.
                        _renderResult = null;
                        break;
                }

                if (_renderResult == null && Globals.IsEditMode())
                {
                    Skin.AddModuleMessage(this, LocalizeString("RenderResultIsNull"), ModuleMessage.ModuleMessageType.YellowWarning);
                }
            }
            catch (SlugRedirectException ex)
            {
                // Every occurrence of the old slug in the raw URL is replaced, and the redirect is
                // sent as permanent. For example, /news/old-title?page=2 becomes
                // /news/new-title?page=2.
                Response.RedirectPermanent(Request.RawUrl.Replace(ex.Slug, ex.RedirectTo));
            }
            catch (SlugNotFoundException)
            {
                NavigationHelper.Return404Response(Response, ModuleContext);
            }
            catch (InvalidPageException)
            {
                // A malformed page parameter, such as page=0 or page=abc, sends the user to the
                // current page without parameters.
                Response.Redirect(Globals.NavigateURL());
            }
            catch (RenderingNotFoundException)
            {
                // A missing rendering is treated like missing settings, so the warning appears
                // only in edit mode outside print and pop-up pages.
                ShowSettingsNotSetWarningIfNeeded();
            }
            catch (Exception ex)
            {
                // Any other failure is handed to the module load exception handler, with the
                // edit-mode flag passed along.
                Exceptions.ProcessModuleLoadException(this, ex, Globals.IsEditMode());
            }
        }

        private void RegisterAjaxListJs()
        {
            // AJAX service support is requested before the list script, which is registered next.
            ServiceLocator<IServicesFramework, ServicesFramework>.Instance.RequestAjaxScriptSupport();
            RegisterModuleScript("VisualizerList.js");
        }

        private void RegisterModuleScript(string name)
        {
            ClientResourceManager.RegisterScript(Page, $"{Constants.ModuleInstallationRelativePath}ClientScripts/{name}");
        }

        private void ShowSettingsNotSetWarningIfNeeded()
        {
            if (Globals.IsEditMode() && !IsSpecialPageMode)
            {
                Skin.AddModuleMessage(this, LocalizeString("SettingsNotSetWarning"), ModuleMessage.ModuleMessageType.YellowWarning);
            }
        }

        private void SetRenderResult(RenderResult renderResult)
        {
            // A null result still goes through SetRenderHtml, so the processor runs on an empty
            // string. The data attributes are not added in this case.
            if (renderResult == null)
            {
                SetRenderHtml("");
                return;
            }

            foreach (var item in renderResult.CssFiles)
            {
                ClientResourceManager.RegisterStyleSheet(Page, item);
            }

            foreach (var item in renderResult.Scripts)
            {
                ClientResourceManager.RegisterScript(Page, item);
            }

            SetOpenGraphMetadata(renderResult);
            SetRenderHtml(renderResult.Html);
            SetDataAttributes();

            // The content-item metadata attribute is written only outside edit mode.
            if (!Globals.IsEditMode())
            {
                SetRenderMetadata(renderResult);
            }
        }

        private void SetDataAttributes()
        {
            // On this path _renderResult is non-null, which happens only after the settings null
            // check, so data-vid comes from existing settings.
            ScopeWrapper.Attributes.Add("data-mid", ModuleId.ToString());
            ScopeWrapper.Attributes.Add("data-vid", _settings?.VisualizerInstanceId);
        }

        private void SetRenderHtml(string html)
        {            
            // All output, including the empty string, passes through the render processor with the
            // module configuration and settings before it reaches the page.
            ScopeWrapper.InnerHtml = _renderProcessor.Process(html, ModuleConfiguration, _settings);
        }

        private void SetRenderMetadata(RenderResult renderResult)
        {
            if (renderResult.Metadata == null)
            {
                return;
            }

            // A serialization failure is logged and the page renders without the metadata
            // attribute.
            try
            {
                ScopeWrapper.Attributes.Add(Constants.DataContentItemsAttribute, JsonConvert.SerializeObject(renderResult.Metadata));
            }
            catch (Exception ex)
            {
                Exceptions.LogException(ex);
            }
        }

        private void SetOpenGraphMetadata(RenderResult renderResult)
        {
            var openGraphInfo = renderResult.OpenGraphInfo;

            if (openGraphInfo == null)
            {
                return;
            }

            // The cast requires the hosting page to be CDefault. A null KeyWords value is passed
            // on as an empty string.
            OpenGraph.SetPageMetaAndOpenGraph((CDefault)Page, ModuleContext, new Welsatix.Common.Dto.OpenGraphInfo
            {
                Title = openGraphInfo.Title,
                Content = openGraphInfo.Content,
                KeyWords = openGraphInfo.KeyWords ?? "",
                Link = openGraphInfo.Link,
                ImageUrl = openGraphInfo.ImageUrl
            });
        }

        private int GetPageFromParams()
        {
            var pageParam = Request.Params[Constants.RequestPageParamName];

            // A missing page parameter means the first page.
            if (pageParam == null)
            {
                return 1;
            }

            // "3" gives page 3, while "0", "-2" or "abc" throw InvalidPageException, which
            // InitializeRender turns into a redirect.
            var isValidPageParam = int.TryParse(pageParam, out int page) && page >= 1;

            if (!isValidPageParam)
            {
                throw new InvalidPageException();
            }

            return page;
        }

        private string GetODataFiltering(Settings settings)
        {
            // An OData filter is built from the request parameters only when dynamic filtering is
            // enabled and an advanced query exists for this module on this tab. Otherwise the
            // result is null.
            if (!settings.DynamicFilteringEnabled)
            {
                return null;
            }

            if (!_advancedQueryManager.IsAdvancedQuerySet(ModuleId, TabId))
            {
                return null;
            }

            return _advancedQueryManager.GetODataFilterQuery(ModuleId, TabId, Request.Params);
        }

        private string[] GetTagsFiltering(Settings settings)
        {
            // The tag list from the query string may be null, and it is resolved together with the
            // settings by SettingsHelper.
            var queryStringFilter = Request.Params[Constants.RequestFilterByTagsParamName];
            return SettingsHelper.GetTagsFiltering(settings, queryStringFilter);
        }

        public ModuleActionCollection ModuleActions
        {
            get
            {
                ModuleActionCollection actions = new ModuleActionCollection();

                // The module counts as a draft when its latest version is not published.
                var isDraftVersion = !_versionManager.IsLatestVersionPublished(ModuleId);
                var permissions = LoadPermissions(ModuleConfiguration.ModulePermissions);

                // A non-null _visualizerInstanceId implies that _settings was non-null, since the
                // id was read through _settings?. The Manage Content action is left out for
                // ContentReferenced and Detail modules.
                if (permissions.ManageContent && _visualizerInstanceId != null
                    && _settings.VisualizerType != VisualizerType.ContentReferenced
                    && _settings.VisualizerType != VisualizerType.Detail)
                {
                    actions.Add(new ModuleAction(
                     GetNextActionID(),
                     LocalizeString("ManageContent"),
                     "EditContent.Action",
                     "",
                     Constants.ModuleInstallationRelativePath + "Images/content.svg",
                     JavascriptCall(
                         ModuleId,
                         isDraftVersion,
                         _visualizerInstanceId,
                         "MANAGE_CONTENT",
                         permissions,
                         _settings?.DetailsPageId,
                         ModuleContext.Configuration.PaneName)));
                }

                // The settings action needs only EditSettings, and the instance id passed may be
                // null when no settings exist.
                if (permissions.EditSettings)
                {
                    actions.Add(new ModuleAction(
                        GetNextActionID(),
                        LocalizeString("ManageSettings"),
                        "EditContent.Action",
                        "",
                        Constants.ModuleInstallationRelativePath + "Images/visualizer.svg",
                        JavascriptCall(
                             ModuleId,
                             isDraftVersion,
                             _visualizerInstanceId,
                             "MANAGE_SETTINGS",
                             permissions,
                             _settings?.DetailsPageId,
                             ModuleContext.Configuration.PaneName)));
                }

                return actions;
            }
        }

        private static Permissions LoadPermissions(ModulePermissionCollection modulePermissions)
        {
            return new Permissions
            {
                ManageContent = ModulePermissionController.HasModulePermission(modulePermissions, Constants.ManageContentItemsPermissionKey),
                EditSettings = ModulePermissionController.HasModulePermission(modulePermissions, Constants.EditSettingsPermissionKey)
            };
        }

        private static string JavascriptCall(params object[] arguments)
        {
            // Each argument is serialized separately and joined with commas. For example, (5,
            // true, "abc", null) becomes
            // javascript:window.dnn.visualizerModuleEditorLoad(5,true,'abc',null).
            var actionArguments = arguments.Select(Serialize);

            return $"javascript:window.dnn.visualizerModuleEditorLoad({string.Join(",", actionArguments)})";
        }

        public void SetModuleVersion(int version)
        {
            // This takes effect only when called before Init, since InitializeRender reads
            // _version there.
            _version = version;
        }

        private static string Serialize(object obj)
        {
            var strBuilder = new StringBuilder();
            using (var textWriter = new StringWriter(strBuilder))
            {
                using (var writer = new JsonTextWriter(textWriter))
                {
                    // Single quotes keep the JSON free of double quotes inside the javascript:
                    // URL.
                    writer.QuoteChar = '\'';

                    // CamelCase names make a Permissions object serialize as
                    // {'manageContent':true,'editSettings':false}.
                    var ser = new JsonSerializer { ContractResolver = new CamelCasePropertyNamesContractResolver() };
                    ser.Serialize(writer, obj);
                }
            }

            return strBuilder.ToString();
        }

        /// <summary>
        /// Both checks are case-sensitive, exact matches against "true".
        /// </summary>
        private bool IsSpecialPageMode => Request.QueryString["dnnprintmode"] == "true" || Request.QueryString["popUp"] == "true";
    }
}
