/*
 * Test helpers that write pages, modules, versions and relationships into the site database, plus
 * a fake content service. Site hands out unique names and ids so tests don't collide, runs SQL
 * through Db.Run, and creates tabs and Visualizer modules of portal 0. It stores versions with
 * their relationships through VersionManager and RelationshipRepository. FakeContentService runs
 * an HttpListener on a free loopback port on a background thread and swaps the registry service so
 * the StructuredContent API endpoint points at it. It answers token requests itself, passes every
 * other request to the test's callback, and records their Authorization headers. Disposing it
 * removes the registry swap and stops the listener.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Modules.Definitions;
using DotNetNuke.Framework;
using Welsatix.Microservices.Framework.Registry;
using Welsatix.StructuredContent.Library.Components.VisualizerInstances.Dto;
using Welsatix.StructuredContent.Visualizer.Components;
using Welsatix.StructuredContent.Visualizer.Components.Entities;
using Welsatix.StructuredContent.Visualizer.Components.Repositories;
using Dto = Welsatix.StructuredContent.Visualizer.Components.Repositories.Dto;

namespace Visualizer.Tests.Rules
{
    /// <summary>Rows, pages and modules the rule tests set up in the site database.</summary>
    internal static class Site
    {
        /// <summary>
        /// Fixed ids that tests and helpers refer to by these names.
        /// </summary>
        public const string ArticleType = "11111111-0000-4000-8000-000000000001";
        public const string ListAndDetailsInstance = "44444444-0000-4000-8000-000000000001";
        public const string PlainHtmlVisualizer = "22222222-0000-4000-8000-000000000004";
        public const string WelcomeBanner = "33333333-0000-4000-8000-000000000101";

        public static string NewId() => Guid.NewGuid().ToString();

        /// <summary>
        /// Appends the first eight hex characters of a fresh Guid, so Unique("Detail") gives
        /// "Detail-" followed by eight lowercase hex characters, different on every run.
        /// </summary>
        public static string Unique(string name) => name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);

        public static int Sql(string sql, params object[] args)
        {
            return Db.Run(sql, args, command =>
            {
                var result = command.ExecuteScalar();
                return result == null || result is DBNull ? 0 : Convert.ToInt32(result);
            });
        }

        /// <summary>A page of portal 0; workflow on makes every saved version a draft.</summary>
        public static int AddTab(string name, bool workflow = false)
        {
            // LAST_INSERT_ID() is selected in the same command so its value comes back as Sql's
            // scalar result.
            var tabId = Sql("INSERT INTO Tabs (PortalID, TabName) VALUES (0, @p0); SELECT LAST_INSERT_ID()", name);
            if (workflow)
            {
                // Workflow is switched on for each page through a TabSettings row.
                Sql("INSERT INTO TabSettings (TabID, SettingName, SettingValue) VALUES (@p0, 'WorkflowEnabled', 'true')", tabId);
            }

            return tabId;
        }

        public static string NewBasicInstance()
        {
            // Unlike NewId, this creates a real Basic instance at the content service, so code
            // that deletes instances there has something to delete.
            return ContentService.NewInstance(new { Type = "Basic", VisualizerId = PlainHtmlVisualizer, ContentItemIds = new[] { WelcomeBanner } });
        }

        public static ModuleInfo AddModule(int tabId)
        {
            // If no definition with the friendly name "Visualizer" is found, the module is added
            // with ModuleDefID -1.
            var definition = ModuleDefinitionController.GetModuleDefinitionByFriendlyName("Visualizer");
            var moduleId = ModuleController.Instance.AddModule(new ModuleInfo
            {
                ModuleDefID = definition?.ModuleDefID ?? -1,
                PortalID = 0,
                TabID = tabId,
                ModuleTitle = "Rules"
            });
            // Reads the module back, so callers get the stored ModuleInfo rather than the one
            // built above.
            return ModuleController.Instance.GetModule(moduleId, tabId, true);
        }

        /// <summary>A stored version with its relationships, as a saved module has them.</summary>
        public static void AddVersion(int moduleId, int version, bool published, string instanceId, VisualizerType type, params (string id, ItemTypes kind)[] items)
        {
            // The version's own instance is always related as a VisualizerInstance, ahead of any
            // extra items.
            VersionManager.Instance.AddOrUpdateVersion(moduleId, version, published,
                new Dto.Settings { VisualizerInstanceId = instanceId, VisualizerType = type });
            Relate(moduleId, version, type, (instanceId, ItemTypes.VisualizerInstance));
            Relate(moduleId, version, type, items);
        }

        /// <summary>
        /// Each item id must parse as a Guid, or Guid.Parse throws. The kind and the type are
        /// stored as their enum names.
        /// </summary>
        public static void Relate(int moduleId, int version, VisualizerType type, params (string id, ItemTypes kind)[] items)
        {
            foreach (var item in items)
            {
                RelationshipRepository.Instance.AddItemModuleRelationship(new Relationship
                {
                    ModuleId = moduleId,
                    Version = version,
                    ItemId = Guid.Parse(item.id),
                    Type = item.kind.ToString(),
                    VisualizerInstanceType = type.ToString()
                });
            }
        }
    }

    /// <summary>
    /// A content service that answers what the test tells it, on a free local port. While it lives, the
    /// endpoint registry points the module's remote calls at it; it hands out tokens "fake-1", "fake-2", ...
    /// </summary>
    internal sealed class FakeContentService : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Func<int, Tuple<int, string>> _answer;
        private readonly Thread _thread;

        /// <summary>
        /// Holds the Authorization header of each non-token request in arrival order. Its Count is
        /// the request number, and the list itself also serves as the lock.
        /// </summary>
        public readonly List<string> RenderTokens = new List<string>();
        /// <summary>
        /// Incremented with Interlocked on each token request, so the n-th token issued is
        /// "fake-n".
        /// </summary>
        public int TokensIssued;

        /// <summary>answer(n) gives status and body for the n-th (1-based) request other than a token request.</summary>
        public FakeContentService(Func<int, Tuple<int, string>> answer)
        {
            _answer = answer;
            // Binding a TcpListener to port 0 lets the operating system pick a free port. That
            // port is then released and handed to the HttpListener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://" + IPAddress.Loopback + ":" + port + "/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // The thread runs in the background so that a listener still blocked in GetContext
            // does not keep the test process alive.
            _thread = new Thread(Serve) { IsBackground = true };
            _thread.Start();
            // From here on, endpoint lookups through ServiceLocator go to Registry, which points
            // the StructuredContent API at this listener.
            ServiceLocator<IRegistryService, RegistryService>.SetTestableInstance(new Registry(Url));
        }

        public string Url { get; }

        public int Requests
        {
            // Counts only non-token requests, and reads the count under the same lock that Serve
            // writes under.
            get { lock (RenderTokens) { return RenderTokens.Count; } }
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // GetContext blocks until a request arrives. It throws once Dispose stops the
                    // listener, and that exception ends the loop.
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                Tuple<int, string> answer;
                // Token requests are answered here and never reach the test's callback or the
                // request count, so n counts only render calls.
                if (context.Request.Url.AbsolutePath.EndsWith("/api/Tokens", StringComparison.OrdinalIgnoreCase))
                {
                    answer = Tuple.Create(200, "{\"Token\":\"fake-" + Interlocked.Increment(ref TokensIssued) + "\"}");
                }
                else
                {
                    int n;
                    lock (RenderTokens)
                    {
                        RenderTokens.Add(context.Request.Headers["Authorization"]);
                        // Adding the header and reading the count under one lock keeps n in step
                        // with what Requests reports on the test thread.
                        n = RenderTokens.Count;
                    }

                    answer = _answer(n);
                }

                // A null body is sent as an empty one.
                var bytes = Encoding.UTF8.GetBytes(answer.Item2 ?? "");
                context.Response.StatusCode = answer.Item1;
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            // Setting null removes the test instance from ServiceLocator before the listener
            // stops.
            ServiceLocator<IRegistryService, RegistryService>.SetTestableInstance(null);
            _listener.Stop();
            _listener.Close();
        }

        private class Registry : IRegistryService
        {
            private readonly string _api;

            public Registry(string api)
            {
                _api = api;
            }

            public string GetEndpoint(string key, string defaultValue)
            {
                // Only the StructuredContent API key is redirected; any other key is read from
                // appSettings, falling back to defaultValue.
                return key == "Services.Endpoints.StructuredContent.Api" ? _api : ConfigurationManager.AppSettings[key] ?? defaultValue;
            }
        }
    }
}
