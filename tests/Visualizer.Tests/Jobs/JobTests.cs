/*
 * Each test drives one job end to end against the running example site. It builds pages and
 * modules through Site and Web and seeds visualizer instances at the content service. It then
 * starts the job over HTTP as the anonymous user, the editor or a host command, and checks the
 * answer, rows in the site database and what the content service still holds. The private helpers
 * build matching pairs of a content service instance and the module settings that point at it, so
 * both name the same visualizers. Job17 briefly flips a portal 0 setting that portal creation in
 * Job11, Job18 and Job17 itself depends on, so these tests cannot overlap.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Visualizer.Tests.Rules;
using Welsatix.StructuredContent.Visualizer.Components.UrlProvider;
using Xunit;

namespace Visualizer.Tests.Jobs
{
    /// <summary>
    /// One test a job of JOBS.md, started the way the job is started on the running example site
    /// (HTTP to the site, Host.ashx for the host's installer, scheduler and admin pages).
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Ids used together by BasicInstance and BasicSettings: a visualizer, the content type its
        /// settings name, and the content item a Basic instance shows.
        /// </summary>
        private const string Plain = "22222222-0000-4000-8000-000000000004";
        private const string HtmlType = "11111111-0000-4000-8000-000000000002";
        private const string Banner = "33333333-0000-4000-8000-000000000101";
        /// <summary>
        /// Text the site shows in place of the module when the licence check fails; Job01 and Job02
        /// look for it inside the module's container.
        /// </summary>
        private const string LicenceRefused = "This module has no valid licence";

        /// <summary>
        /// Creates a ListAndDetailsPage instance at the content service and returns its id. The
        /// page size lives only on the instance, so two instances with different sizes let Job03
        /// tell module versions apart.
        /// </summary>
        private static string ListInstance(int pageSize)
        {
            return ContentService.NewInstance(new { Type = "ListAndDetailsPage", VisualizerId = Web.Card, DetailsVisualizerId = Web.Details, DynamicFilteringEnabled = true, PagingEnabled = true, PageSize = pageSize });
        }

        /// <summary>
        /// Module settings for an instance from ListInstance, naming the same card and details
        /// visualizers; they carry no page size of their own.
        /// </summary>
        private static object ListSettings(string instance)
        {
            return new { VisualizerInstanceId = instance, VisualizerId = Web.Card, DetailsVisualizerId = Web.Details, ContentTypeId = Web.Article, VisualizerType = "ListAndDetailsPage", DynamicFilteringEnabled = true };
        }

        /// <summary>
        /// Detail settings default to Web.Article; Job06 and Job07 pass a fresh type so that only
        /// their own modules can match.
        /// </summary>
        private static object DetailSettings(string instance, string contentTypeId = Web.Article)
        {
            return new { VisualizerInstanceId = instance, VisualizerId = Web.Details, ContentTypeId = contentTypeId, VisualizerType = "Detail" };
        }

        private static string BasicInstance()
        {
            return ContentService.NewInstance(new { Type = "Basic", VisualizerId = Plain, ContentItemIds = new[] { Banner } });
        }

        /// <summary>
        /// The item defaults to Banner; Job19 passes a fresh item so the relationship it removes
        /// belongs to this module only.
        /// </summary>
        private static object BasicSettings(string instance, string item = Banner)
        {
            return new { VisualizerInstanceId = instance, VisualizerId = Plain, ContentTypeId = HtmlType, ContentItemIds = new[] { item }, VisualizerType = "Basic" };
        }

        /// <summary>
        /// The change goes to the notification endpoint as the editor, in the context of the given
        /// page.
        /// </summary>
        private static void Notify(int tabId, object change)
        {
            Web.Editor.Api("VisualizerNotification/NotifyContentItemChange", tabId, body: change);
        }

        /// <summary>
        /// Ordinal ordering makes the comparison independent of row order and of culture, so two
        /// lists of "Type:ItemId" strings compare equal only when they hold the same entries.
        /// </summary>
        private static string[] Sorted(params string[] values)
        {
            return values.OrderBy(v => v, StringComparer.Ordinal).ToArray();
        }

        private static string[] Related(int moduleId, int version)
        {
            return Sorted(Db.Relationships(moduleId, version));
        }

        /// <summary>The text inside the container of the module on the page.</summary>
        private static string ModuleBox(string page, string moduleId)
        {
            // Singleline lets the lazy group span lines, and the match stops at the first "</div>"
            // that is followed only by whitespace and another "</div>". The failure message
            // carries the whole page so a missing container can be diagnosed.
            var box = Regex.Match(page, "<div class=\"DnnModule DnnModule-" + moduleId + "\">(.*?)</div>\\s*</div>", RegexOptions.Singleline);
            Assert.True(box.Success, "no container of module " + moduleId + " in " + page);
            return box.Groups[1].Value;
        }

        [Fact]
        public void Job01_APageShowsTheLicenceMessageInPlaceOfTheModule()
        {
            var tab = Site.AddTab(Site.Unique("Job1"));
            var module = Web.AddModule(tab);

            var page = Web.Anonymous.Get("Default.aspx?TabId=" + tab);

            Assert.Contains(LicenceRefused, ModuleBox(page, module.ToString()));
            // ScopeWrapper must be absent from the whole page, not only from the container, so no
            // visualizer markup leaks out anywhere.
            Assert.DoesNotContain("ScopeWrapper", page);
        }

        [Fact]
        public void Job02_TheUrlProviderSettingsShowTheLicenceMessage()
        {
            var page = Web.Command("command=urlprovidersettings");

            // On this command page the module container carries the id -1 rather than a real
            // module id.
            Assert.Contains(LicenceRefused, ModuleBox(page, "-1"));
        }

        [Fact]
        public void Job03_TheListApiPagesFiltersAndShowsTheLatestVersionInEditMode()
        {
            // The workflow page keeps version 1 published with page size 2 while the editor's
            // version 2 uses page size 3.
            var tab = Site.AddTab(Site.Unique("Job3"), workflow: true);
            var module = Web.AddModule(tab);
            Web.Save(module, tab, ListSettings(ListInstance(2)));
            Web.Command("command=publish&version=1&moduleId=" + module);
            Web.Save(module, tab, ListSettings(ListInstance(3)));
            // Maps the category query parameter onto an OData filter, so "category=Guides" becomes
            // "Category eq 'Guides'".
            Web.Command("command=modulesetting&name=Visualizer_AdvancedFilter_Rewrite&moduleId=" + module + "&value="
                        + Uri.EscapeDataString("[{\"QueryStringParams\":[\"category\"],\"ODataFilterQueryFormat\":\"Category eq '[category]'\"}]"));
            // The expected order of the list API: articles tagged a or b, case ignored, newest
            // UpdateDate first, ties broken by Name.
            var tagged = ContentService.Articles().Where(i => i["Tags"].Any(t => new[] { "a", "b" }.Contains((string)t, StringComparer.OrdinalIgnoreCase)))
                .OrderByDescending(i => (DateTime)i["UpdateDate"]).ThenBy(i => (string)i["Name"]).ToList();

            // In edit mode the editor gets latest version 2 (page size 3), so page 2 holds the 4th
            // to 6th tagged items. The anonymous call gets published version 1 (page size 2), so
            // its page 2 holds the 3rd and 4th.
            AssertPage(Web.Editor.Api("List/Get?page=2&filter=a,b", tab, module, edit: true), tagged, 2, 3);
            AssertPage(Web.Anonymous.Api("List/Get?page=2&filter=a,b", tab, module), tagged, 2, 2);
            AssertPage(Web.Anonymous.Api("List/Get?page=1&filter=a,b&category=Guides", tab, module),
                tagged.Where(i => (string)i["Fields"]["Category"] == "Guides").ToList(), 1, 2);
        }

        /// <summary>
        /// The expected page is a slice of the full list; for example, page 2 with size 3 skips 3
        /// items and takes the next 3. totalItems must equal the count of all matching items, not
        /// the count on the page.
        /// </summary>
        private static void AssertPage(JToken answer, List<JToken> items, int page, int pageSize)
        {
            Assert.Equal(items.Skip((page - 1) * pageSize).Take(pageSize).Select(i => (string)i["Id"]), answer["Metadata"].Select(m => (string)m["Id"]));
            Assert.Equal(items.Count, (int)answer["pagination"]["totalItems"]);
            Assert.Equal(pageSize, (int)answer["pagination"]["pageSize"]);
            Assert.Equal(page, (int)answer["pagination"]["page"]);
        }

        [Fact]
        public void Job04_SavingANewDetailVersionGivesTheModulesReferencingItANewVersion()
        {
            // The related module sits on another page, so the cascade has to reach beyond the
            // detail module's own page.
            int tab = Site.AddTab(Site.Unique("Job4")), relatedTab = Site.AddTab(Site.Unique("Job4"));
            int detail = Web.AddModule(tab), related = Web.AddModule(relatedTab);
            string first = ContentService.NewInstance(new { Type = "Detail", VisualizerId = Web.Details });
            string second = ContentService.NewInstance(new { Type = "Detail", VisualizerId = Web.Details });
            string relatedInstance = ContentService.NewInstance(new { Type = "ContentReferenced", VisualizerId = Web.Related });
            Web.Save(detail, tab, DetailSettings(first));
            // The related module refers to the first detail instance through
            // ReferencedVisualizerInstanceId.
            Web.Save(related, relatedTab, new { VisualizerInstanceId = relatedInstance, VisualizerId = Web.Related, ContentTypeId = Web.Article, VisualizerType = "ContentReferenced", ReferencedVisualizerInstanceId = first });

            Web.Save(detail, tab, DetailSettings(second));

            // Without a workflow every save is published at once, so both modules end with
            // versions 1 and 2 published.
            Assert.Equal(new[] { "1 published", "2 published" }, Db.Versions(detail));
            Assert.Equal(Sorted("VisualizerInstance:" + second, "Visualizer:" + Web.Details, "ContentType:" + Web.Article), Related(detail, 2));
            Assert.Equal(new[] { "1 published", "2 published" }, Db.Versions(related));
            // Version 2 of the related module keeps its own instance but now references the second
            // detail instance, both in its relationships and in its stored settings.
            Assert.Equal(Sorted("VisualizerInstance:" + relatedInstance, "Visualizer:" + Web.Related, "ContentType:" + Web.Article, "ReferencedVisualizerInstance:" + second),
                Related(related, 2));
            Assert.Equal(second, (string)JObject.Parse(Db.Text("SELECT Settings FROM StructuredContent_Visualizers_Versions WHERE ModuleId = @p0 AND Version = 2", related))["ReferencedVisualizerInstanceId"]);
            // Version 1 still uses the first instance, so creating version 2 must not delete it at
            // the content service.
            Assert.True(ContentService.Exists(first), "the published version 1 still shows the first instance");
        }

        [Fact]
        public void Job05_TheEditorParametersFollowThePageAndTheUser()
        {
            var tab = Site.AddTab(Site.Unique("Job5"));
            // The page's culture is set directly in the database, so only GetParams decides what
            // is reported.
            Site.Sql("UPDATE Tabs SET CultureCode = 'de-DE' WHERE TabID = @p0", tab);
            var userId = Db.Text("SELECT UserID FROM Users WHERE Username = 'editor'");

            var answer = Web.Editor.Api("Visualizer/GetParams", tab);

            Assert.Equal("de-DE", (string)answer["pageLanguage"]);
            Assert.Equal("de", (string)answer["cultureName"]);
            // The expected hash is SHA-256 over that prefix plus the editor's user id, written as
            // lowercase hex: 32 bytes give 64 characters.
            var hash = new SHA256Managed().ComputeHash(Encoding.UTF8.GetBytes("StructuredContent_Token_0_" + userId));
            Assert.Equal(string.Concat(hash.Select(b => b.ToString("x2"))), (string)answer["tokenKeyHash"]);
            // Both endpoints come from the test assembly's own appSettings. The bundle URL is the
            // visualizer endpoint with "/dist/" appended, while the API URL is returned unchanged.
            Assert.Equal(ConfigurationManager.AppSettings["Services.Endpoints.StructuredContent.Visualizer"] + "/dist/", (string)answer["bundleUrl"]);
            Assert.Equal(ConfigurationManager.AppSettings["Services.Endpoints.StructuredContent.Api"], (string)answer["apiUrl"]);
        }

        [Fact]
        public void Job06_TheDetailPagesOfAContentTypeAreThePagesWithItsVisibleDetailModules()
        {
            // A fresh content type id keeps modules from other tests out of the result.
            var type = Site.NewId();
            string detailPage = Site.Unique("Job6");
            int detailTab = Site.AddTab(detailPage), listTab = Site.AddTab(Site.Unique("Job6")), hiddenTab = Site.AddTab(Site.Unique("Job6"));
            // Only administrators may view this page, so its Detail module must not be reported to
            // the editor.
            Site.Sql("UPDATE Tabs SET ViewRoles = 'Administrators' WHERE TabID = @p0", hiddenTab);
            Web.Save(Web.AddModule(detailTab), detailTab, DetailSettings(Site.NewId(), type));
            Web.Save(Web.AddModule(hiddenTab), hiddenTab, DetailSettings(Site.NewId(), type));
            Web.Save(Web.AddModule(listTab), listTab, new { VisualizerInstanceId = Site.NewId(), VisualizerId = Web.Card, ContentTypeId = type, VisualizerType = "List" });

            var pages = Web.Editor.Api("Visualizer/GetDetailPages?contentTypeId=" + type, listTab);

            // Exactly one entry is expected: the visible Detail page. The hidden page and the List
            // module's page are both left out, and the path is the page name prefixed with "//".
            Assert.Equal(new[] { detailTab + " //" + detailPage + " " + detailPage }, pages.Select(p => p["tabId"] + " " + p["tabPath"] + " " + p["tabName"]));
        }

        [Fact]
        public void Job07_TheReferencedVisualizerIsTheDetailModuleOfThePage()
        {
            var tab = Site.AddTab(Site.Unique("Job7"));
            string type = Site.NewId(), instance = Site.NewId();
            Web.Save(Web.AddModule(tab), tab, BasicSettings(Site.NewId()));
            Web.Save(Web.AddModule(tab), tab, DetailSettings(instance, type));

            // The page holds a Basic module as well as a Detail module, and only the Detail
            // module's instance and type may come back.
            var answer = Web.Editor.Api("Visualizer/GetReferencedVisualizer", tab);

            Assert.Equal(instance, (string)answer["visualizerInstanceId"]);
            Assert.Equal(type, (string)answer["contentTypeId"]);
        }

        [Fact]
        public void Job08_TheEditorGetsATokenTheContentServiceAccepts()
        {
            var tab = Site.AddTab(Site.Unique("Job8"));
            Func<bool, string> token = force => (string)Web.Editor.Api("Authorization/GetAuthorizationToken", tab, body: new { ForceNewToken = force })["Token"];

            // Forcing gives a new token and not forcing keeps the current one, so the first and
            // second calls match and the third differs.
            string first = token(true), kept = token(false), renewed = token(true);

            Assert.Equal(first, kept);
            Assert.NotEqual(first, renewed);
            var instance = "api/VisualizerInstances/" + BasicInstance();
            // A real Basic instance is fetched, so the status reflects only whether the token is
            // accepted.
            Assert.Equal(HttpStatusCode.OK, ContentService.Status(instance, renewed));
            Assert.Equal(HttpStatusCode.Unauthorized, ContentService.Status(instance, "no-token"));
        }

        [Fact]
        public void Job09_UploadedFilesAreListedAsDocumentsOrImagesAndServed()
        {
            var tab = Site.AddTab(Site.Unique("Job9"));
            // Using the unique name as the search keyword keeps files from other runs out of both
            // lists.
            var name = Site.Unique("job9");
            var document = Upload(tab, name + ".txt", Encoding.UTF8.GetBytes("notes of " + name));
            var image = Upload(tab, name + ".png", new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });

            var documents = Web.Editor.Api("FileUpload/GetDocuments?folderId=0&loadRecent=true&keyword=" + name, tab);
            var images = Web.Editor.Api("FileUpload/GetImages?folderId=0&loadRecent=false&keyword=" + name, tab);

            // Documents list only the .txt upload and images only the .png upload, each by the
            // fileId the upload answered with.
            Assert.Equal(new[] { (int)document["fileId"] }, documents.Select(f => (int)f["FileId"]));
            Assert.Equal(new[] { (int)image["fileId"] }, images.Select(f => (int)f["FileId"]));
            Assert.Equal(name + ".png", (string)image["filename"]);
            // The stored path is fetched anonymously, and the served text must equal the uploaded
            // bytes.
            Assert.Equal("notes of " + name, Web.Anonymous.Get((string)document["path"]));
        }

        private static JToken Upload(int tabId, string fileName, byte[] bytes)
        {
            // quoted as browsers send them
            var file = new ByteArrayContent(bytes);
            file.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data") { Name = "\"postfile\"", FileName = "\"" + fileName + "\"" };
            var form = new MultipartFormDataContent { file };
            // The multipart form goes through Send to the upload route instead of Api, and its
            // answer is parsed for fileId, filename and path.
            return JToken.Parse(Web.Ok(Web.Editor.Send(HttpMethod.Post, "API/StructuredContentVisualizer/FileUpload/Upload", form, tabId)));
        }

        [Fact]
        public void Job10_ContentChangesStaleRendersQueueSearchRemovalAndADeletedVisualizerDeletesTheModule()
        {
            var tab = Site.AddTab(Site.Unique("Job10"));
            var module = Web.AddModule(tab);
            // A fresh visualizer id in the settings makes the later Delete notification match this
            // module only.
            var visualizer = Site.NewId();
            var instance = ContentService.NewInstance(new { Type = "List", VisualizerId = Web.Card, PagingEnabled = true, PageSize = 3 });
            Web.Save(module, tab, new { VisualizerInstanceId = instance, VisualizerId = visualizer, ContentTypeId = Web.Article, VisualizerType = "List" });
            // Rendering page 1 stores exactly one valid render result for the module.
            Web.Anonymous.Api("List/Get?page=1", tab, module);
            const string valid = "SELECT COUNT(*) FROM StructuredContent_Visualizers_RenderResults WHERE ModuleId = @p0 AND Valid = @p1";
            Assert.Equal(1, Site.Sql(valid, module, 1));

            // A change to an article of the module's content type marks the stored result invalid
            // rather than removing it, and queues one search deletion keyed by the module id.
            Notify(tab, new { Action = "CreateOrUpdate", ContentItemId = (string)ContentService.Articles()[0]["Id"], ContentTypeId = Web.Article });

            Assert.Equal(new[] { 0, 1 }, new[] { Site.Sql(valid, module, 1), Site.Sql(valid, module, 0) });
            Assert.Equal(1, Site.Sql("SELECT COUNT(*) FROM SearchDeletedItems WHERE JSON_VALUE(Document, '$.ModuleId') = @p0 AND JSON_VALUE(Document, '$.UniqueKey') = @p1",
                module, module.ToString()));

            // Deleting the module's visualizer deletes the module itself, with all its versions
            // and relationships.
            Notify(tab, new { Action = "Delete", VisualizerId = visualizer });

            Assert.Equal(0, Site.Sql("SELECT COUNT(*) FROM Modules WHERE ModuleID = @p0", module));
            Assert.Empty(Db.Versions(module));
            Assert.Empty(Db.Relationships(module, 1));
        }

        [Fact]
        public void Job11_UpgradeStepsFileTheModuleRemoveItFromPortalsNotOptedInAndEndStoredKeys()
        {
            // The new portal is not opted in, so the first upgrade step must take the module out
            // of it.
            var portal = (int)Web.CommandJson("command=createportal&name=" + Site.Unique("Job11"))["PortalId"];
            Site.Sql("UPDATE DesktopModules SET Category = NULL WHERE ModuleName = 'Visualizer'");
            var module = Web.AddModule(Site.AddTab(Site.Unique("Job11")));
            // A render result stored under the old key format; the 02.05.00 step must rewrite it.
            var oldKey = "DNN_Visualizer_RenderResult_" + module + "_1_List_1";
            Site.Sql("INSERT INTO StructuredContent_Visualizers_RenderResults (ModuleId, Version, CacheKey, RenderResult, Valid) VALUES (@p0, 1, @p1, '{}', 1)", module, oldKey);
            // Counts the links between the Visualizer desktop module and one portal, 0 or 1.
            const string inPortal = "SELECT COUNT(*) FROM PortalDesktopModules p JOIN DesktopModules d ON d.DesktopModuleID = p.DesktopModuleID WHERE d.ModuleName = 'Visualizer' AND p.PortalID = @p0";

            var first = Web.Command("command=upgrade&version=01.00.00");
            var second = Web.Command("command=upgrade&version=02.05.00");

            Assert.Contains("Added Structured Content Visualizer to the Recommended Category.", first);
            Assert.Equal("Recommended", Db.Text("SELECT Category FROM DesktopModules WHERE ModuleName = 'Visualizer'"));
            // The module leaves the new portal and stays in portal 0.
            Assert.Equal(new[] { 0, 1 }, new[] { Site.Sql(inPortal, portal), Site.Sql(inPortal, 0) });
            Assert.Contains("Rendering cache keys upgraded", second);
            // The single row is the one inserted above, now with "." appended to its key;
            // Db.Column returns every row, so this also proves no other row exists.
            Assert.Equal(new[] { oldKey + "." }, Db.Column("SELECT CacheKey FROM StructuredContent_Visualizers_RenderResults WHERE ModuleId = @p0", module));
        }

        [Fact]
        public void Job12_IndexingGivesTheListPageAndDetailBatchesThatResume()
        {
            var tab = Site.AddTab(Site.Unique("Job12"));
            var module = Web.AddModule(tab);
            Web.Save(module, tab, ListSettings(ListInstance(4)));
            var articles = ContentService.Articles();
            // The list page shows the newest articles first, ties by Name, as the list API does.
            var newestFirst = articles.OrderByDescending(i => (DateTime)i["UpdateDate"]).ThenBy(i => (string)i["Name"]);
            // Detail documents come in batches ordered oldest first, ties by Id ignoring case.
            var oldestFirst = articles.OrderBy(i => (DateTime)i["UpdateDate"]).ThenBy(i => (string)i["Id"], StringComparer.OrdinalIgnoreCase).ToList();

            var first = Index(module, "2000-01-01");
            // The second run's since date lies in the future, yet it must return the next batch.
            // The batches resume where the previous run stopped instead of filtering by date.
            var next = Index(module, DateTime.UtcNow.AddDays(1).ToString("s") + "Z");

            Assert.Equal(module.ToString(), (string)first[0]["UniqueKey"]);
            Assert.All(newestFirst.Take(4), i => Assert.Contains((string)i["Name"], (string)first[0]["Body"]));
            // After the list-page document, the first run holds exactly the three oldest articles,
            // keyed module id plus "_" plus item id.
            Assert.Equal(oldestFirst.Take(3).Select(i => module + "_" + i["Id"]), first.Skip(1).Select(d => (string)d["UniqueKey"]));
            Assert.Equal(oldestFirst.Skip(3).Take(3).Select(i => module + "_" + i["Id"]), next.Skip(1).Select(d => (string)d["UniqueKey"]));
            // A detail document takes the article's name as its title and its slug as the
            // ContentItemSlug query string.
            Assert.Equal(new[] { (string)oldestFirst[3]["Name"], "ContentItemSlug=" + oldestFirst[3]["Slug"] }, new[] { (string)next[1]["Title"], (string)next[1]["QueryString"] });
        }

        private static List<JToken> Index(int moduleId, string since)
        {
            // Each entry of the index answer wraps its search document under "Document".
            return Web.CommandJson("command=index&moduleId=" + moduleId + "&since=" + since).Select(d => d["Document"]).ToList();
        }

        [Fact]
        public void Job13_VersionsArePublishedRolledBackAndDeleted()
        {
            // On the workflow page, version 1 is published and version 2 stays a draft until it is
            // published explicitly.
            var tab = Site.AddTab(Site.Unique("Job13"), workflow: true);
            var module = Web.AddModule(tab);
            string first = BasicInstance(), second = BasicInstance();
            Web.Save(module, tab, BasicSettings(first));
            Web.Command("command=publish&version=1&moduleId=" + module);
            Web.Save(module, tab, BasicSettings(second));
            // The suffix is appended after "version=N", so each command names both the version and
            // the module.
            var command = "&moduleId=" + module + "&command=";

            Assert.Equal(new[] { "2", "1" }, new[] { Web.Command(command + "latest"), Web.Command(command + "published") });
            Assert.Equal(2, (int)Web.CommandJson("version=2" + command + "publish")["Published"]);
            // Rolling back to version 1 creates version 3 as a copy of it instead of reusing
            // version 1.
            Assert.Equal(3, (int)Web.CommandJson("version=1" + command + "rollback")["NewVersion"]);
            var afterDelete = Web.CommandJson("version=2" + command + "deleteversion");

            // After version 2 is deleted, version 3 is both latest and published.
            Assert.Equal(new[] { 3, 3 }, new[] { (int)afterDelete["Latest"], (int)afterDelete["Published"] });
            Assert.Equal(new[] { "1", "3" }, Db.Versions(module).Select(v => v.Split(' ')[0]));
            Assert.Equal(Related(module, 1), Related(module, 3));
            Assert.Equal(first, (string)JObject.Parse(Db.Text("SELECT Settings FROM StructuredContent_Visualizers_Versions WHERE ModuleId = @p0 AND Version = 3", module))["VisualizerInstanceId"]);
            // Only version 2 used the second instance, so deleting that version deletes the
            // instance at the content service.
            Assert.False(ContentService.Exists(second), "the deleted version's instance goes");
            Assert.True(ContentService.Exists(first));
        }

        [Fact]
        public void Job14_TheExportHoldsTheSettingsInstanceRelationshipsAndNamesOfTheModule()
        {
            var tab = Site.AddTab(Site.Unique("Job14"));
            var module = Web.AddModule(tab);
            var instance = ListInstance(4);
            Web.Save(module, tab, ListSettings(instance));

            var export = JObject.Parse(Web.Command("command=export&moduleId=" + module));

            // The export carries the settings and the instance they point at, with the same id in
            // both.
            Assert.Equal(new[] { instance, instance }, new[] { (string)export["Settings"]["VisualizerInstanceId"], (string)export["VisualizerInstance"]["Id"] });
            Assert.Equal(Related(module, 1), Sorted(export["Relationships"].Select(r => r["Type"] + ":" + r["ItemId"]).ToArray()));
            Assert.Equal((string)ContentService.Get("api/ContentTypes/" + Web.Article + "/BasicInfo")["Name"], (string)export["ContentTypeInfo"]["ContentTypeName"]);
            // Only the card visualizer's name is listed, although the settings also name a details
            // visualizer.
            Assert.Equal(new[] { (string)ContentService.Get("api/Visualizers/" + Web.Card + "/BasicInfo")["Name"] }, export["VisualizersInfo"].Select(v => (string)v["VisualizerName"]));
            // The export token must already name a completed export at the content service.
            Assert.True((bool)ContentService.Get("api/ImportExport/Export/" + export["ExportToken"])["IsCompleted"]);
        }

        [Fact]
        public void Job15_ImportStopsAtTheEditionCheck()
        {
            var tab = Site.AddTab(Site.Unique("Job15"));
            int source = Web.AddModule(tab), target = Web.AddModule(tab);
            Web.Save(source, tab, BasicSettings(BasicInstance()));
            Web.Save(target, tab, BasicSettings(BasicInstance()));
            var export = Web.Command("command=export&moduleId=" + source);
            // Snapshots of the target's versions and relationships, taken before the import, to
            // show that nothing changed.
            string[] versions = Db.Versions(target), relationships = Db.Relationships(target, 1);

            var answer = JObject.Parse(Web.Command("command=import&moduleId=" + target, new StringContent(export)));

            // On the DNN edition the import is refused: Changed is false and the target's data
            // stays as it was.
            Assert.Equal("DNN", (string)answer["Edition"]);
            Assert.False((bool)answer["Changed"]);
            Assert.Equal(versions, Db.Versions(target));
            Assert.Equal(relationships, Db.Relationships(target, 1));
        }

        [Fact]
        public void Job16_ARemovedModuleKeepsItsDataADeletedOneLosesItAndItsInstance()
        {
            var tab = Site.AddTab(Site.Unique("Job16"));
            var module = Web.AddModule(tab);
            // The settings also point DetailsPageId at the module's own page.
            var instance = ContentService.NewInstance(new { Type = "List", VisualizerId = Web.Card, PagingEnabled = true, PageSize = 3, ContentItemQuery = "Category eq 'News'" });
            Web.Save(module, tab, new { VisualizerInstanceId = instance, VisualizerId = Web.Card, ContentTypeId = Web.Article, VisualizerType = "List", DetailsPageId = tab });

            var removed = Web.CommandJson("command=removemodule&soft=true&tabId=" + tab + "&moduleId=" + module);

            // A soft removal takes the module off the page but keeps the module, its published
            // version and its instance.
            Assert.Equal(new[] { false, true }, new[] { (bool)removed["OnTab"], (bool)removed["ModuleExists"] });
            Assert.Equal(new[] { "1 published" }, Db.Versions(module));
            Assert.True(ContentService.Exists(instance));

            var deleted = Web.CommandJson("command=deletemodule&moduleId=" + module);

            Assert.False((bool)deleted["ModuleExists"]);
            Assert.Empty(Db.Versions(module));
            Assert.Empty(Db.Relationships(module, 1));
            // A full deletion also deletes the module's instance at the content service.
            Assert.False(ContentService.Exists(instance), "the deleted module's instance goes at the content service");
        }

        [Fact]
        public void Job17_ANewPortalFollowsTheEnablementOfPortal0()
        {
            const string enabled = "UPDATE PortalSettings SET SettingValue = @p0 WHERE PortalID = 0 AND SettingName = 'StructuredContent_Enabled'";
            var whileEnabled = Web.CommandJson("command=createportal&name=" + Site.Unique("Job17"));
            JToken whileDisabled;
            // Portal 0 is disabled only while the second portal is created; finally restores it
            // even if that call throws, so later tests find portal 0 enabled.
            Site.Sql(enabled, "False");
            try
            {
                whileDisabled = Web.CommandJson("command=createportal&name=" + Site.Unique("Job17"));
            }
            finally
            {
                Site.Sql(enabled, "True");
            }

            Assert.True((bool)whileEnabled["VisualizerInPortal"]);
            Assert.False((bool)whileDisabled["VisualizerInPortal"]);
        }

        [Fact]
        public void Job18_OptingInAddsTheModuleToThePortal()
        {
            var portal = (int)Web.CommandJson("command=createportal&name=" + Site.Unique("Job18"))["PortalId"];
            // Removing the portal's desktop module links gives the opt-in something to add back.
            Site.Sql("DELETE FROM PortalDesktopModules WHERE PortalID = @p0", portal);

            var answer = Web.CommandJson("command=optin&portalId=" + portal);

            Assert.True((bool)answer["Enabled"]);
            // Exactly one link must exist after the opt-in.
            Assert.Equal(1, Site.Sql("SELECT COUNT(*) FROM PortalDesktopModules p JOIN DesktopModules d ON d.DesktopModuleID = p.DesktopModuleID " +
                                     "WHERE d.ModuleName = 'Visualizer' AND p.PortalID = @p0", portal));
        }

        [Fact]
        public void Job19_TheListenerAndOptInRegisteredAtSiteStartAreReached()
        {
            var tab = Site.AddTab(Site.Unique("Job19"));
            var module = Web.AddModule(tab);
            var item = Site.NewId();
            Web.Save(module, tab, BasicSettings(Site.NewId(), item));
            const string logged = "SELECT COUNT(*) FROM EventLog WHERE LogValue = 'Added Structured Content Visualizer Module to portal 0'";
            // The count is taken first and compared relatively, since earlier opt-ins may already
            // have logged the same line.
            var logs = Site.Sql(logged);

            // Deleting the module's own item should remove its relationship through the listener,
            // and opting portal 0 in should log one more entry through the registered opt-in.
            Notify(tab, new { Action = "Delete", ContentItemId = item });
            Web.Command("command=optin&portalId=0");

            Assert.DoesNotContain("ContentItem:" + item, Db.Relationships(module, 1));
            Assert.Equal(logs + 1, Site.Sql(logged));
        }

        [Fact]
        public void Job20_FriendlyUrlsPassTheSlugRedirectRenamedSlugsAndBuildWithoutTheSlugKey()
        {
            var page = Site.Unique("Job20");
            var tab = Site.AddTab(page);
            var module = Web.AddModule(tab);
            Web.Save(module, tab, DetailSettings(ContentService.NewInstance(new { Type = "Detail", VisualizerId = Web.Details })));
            var slug = (string)ContentService.Articles()[0]["Slug"];
            var renamed = Site.Unique("renamed");
            // Registers the renamed slug as a redirect to the current slug.
            UrlProviderController.Instance.AddSlugRedirection(renamed, slug);

            var shown = Web.Anonymous.Get(page + "/" + slug);
            var moved = Web.Anonymous.Send(HttpMethod.Get, page + "/" + renamed);
            var built = Web.CommandJson("command=index&since=2000-01-01&moduleId=" + module)[0];

            // A request with the slug in the path renders the page with the slug passed on as
            // ContentItemSlug.
            Assert.Contains("action=\"Default.aspx?TabId=" + tab + "&amp;ContentItemSlug=" + slug + "\"", shown);
            Assert.Equal(HttpStatusCode.MovedPermanently, moved.StatusCode);
            // The renamed slug answers with a permanent redirect to the current slug's path.
            Assert.Equal(Web.Site + "/" + page + "/" + slug, moved.Headers.Location.ToString());
            // The indexed URL is the page path followed by the slug taken from the document's
            // query string with its key removed.
            Assert.Equal(Web.Site + "/" + page + "/" + ((string)built["Document"]["QueryString"]).Replace("ContentItemSlug=", ""), (string)built["Url"]);
        }
    }
}
