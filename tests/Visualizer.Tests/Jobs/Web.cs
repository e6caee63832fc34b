using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Visualizer.Tests.Jobs
{
    /// <summary>A signed-in visitor of the running example site (cookies kept, redirects not followed).</summary>
    internal sealed class Web
    {
        public const string Article = "11111111-0000-4000-8000-000000000001";
        public const string Card = "22222222-0000-4000-8000-000000000001";
        public const string Details = "22222222-0000-4000-8000-000000000002";
        public const string Related = "22222222-0000-4000-8000-000000000003";

        /// <summary>The site's address is portal 0's primary alias.</summary>
        public static readonly string Site = "http://" + Db.Text("SELECT HTTPAlias FROM PortalAlias WHERE PortalID = 0 AND IsPrimary = 1");

        public static readonly Web Host = new Web("host");
        public static readonly Web Editor = new Web("editor");
        public static readonly Web Anonymous = new Web(null);

        private readonly HttpClient _http;
        private readonly string _token;

        private Web(string user)
        {
            var handler = new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false };
            _http = new HttpClient(handler) { BaseAddress = new Uri(Site + "/") };
            if (user != null)
            {
                _token = Send(HttpMethod.Get, "Login.ashx?user=" + user).Content.ReadAsStringAsync().Result;
            }
        }

        public HttpResponseMessage Send(HttpMethod method, string path, HttpContent content = null, int tabId = -1, int moduleId = -1, bool edit = false)
        {
            var request = new HttpRequestMessage(method, path) { Content = content };
            if (tabId >= 0)
            {
                request.Headers.Add("TabId", tabId.ToString());
            }

            if (moduleId >= 0)
            {
                request.Headers.Add("ModuleId", moduleId.ToString());
            }

            if (edit)
            {
                request.Headers.Add("UserMode", "Edit");
            }

            if (_token != null)
            {
                request.Headers.Add("RequestVerificationToken", _token);
            }

            return _http.SendAsync(request).Result;
        }

        public string Get(string path)
        {
            return Ok(Send(HttpMethod.Get, path));
        }

        /// <summary>API/StructuredContentVisualizer/{path}: POST with a JSON body when given, else GET; the answer must be 200.</summary>
        public JToken Api(string path, int tabId, int moduleId = -1, object body = null, bool edit = false)
        {
            var content = body == null ? null : new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            var response = Send(body == null ? HttpMethod.Get : HttpMethod.Post, "API/StructuredContentVisualizer/" + path, content, tabId, moduleId, edit);
            return JToken.Parse(Ok(response));
        }

        /// <summary>Host.ashx?{query} (what the installer, scheduler and admin pages do); the answer must be 200.</summary>
        public static string Command(string query, HttpContent body = null)
        {
            return Ok(Host.Send(body == null ? HttpMethod.Get : HttpMethod.Post, "Host.ashx?" + query, body));
        }

        public static JToken CommandJson(string query)
        {
            return JToken.Parse(Command(query));
        }

        public static int AddModule(int tabId)
        {
            return int.Parse(Command("command=addmodule&title=Job&tabId=" + tabId));
        }

        /// <summary>Saves module settings as the editor does (POST API/Settings/Set).</summary>
        public static void Save(int moduleId, int tabId, object settings)
        {
            Editor.Api("Settings/Set", tabId, moduleId, settings);
        }

        public static string Ok(HttpResponseMessage response)
        {
            var body = response.Content.ReadAsStringAsync().Result;
            Assert.True(response.StatusCode == HttpStatusCode.OK, response.RequestMessage.RequestUri + " answered " + (int)response.StatusCode + ": " + body);
            return body;
        }
    }

    /// <summary>The content service stand-in, called as the editor's browser calls it.</summary>
    internal static class Service
    {
        private static readonly HttpClient Http = Client();

        private static HttpClient Client()
        {
            var http = new HttpClient { BaseAddress = new Uri(ConfigurationManager.AppSettings["Services.Endpoints.StructuredContent.Api"]) };
            var signIn = new StringContent("{\"PortalId\":0,\"UserId\":1,\"Roles\":[\"Content Editors\"]}", Encoding.UTF8, "application/json");
            var token = (string)JObject.Parse(http.PostAsync("api/Tokens", signIn).Result.Content.ReadAsStringAsync().Result)["Token"];
            http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            return http;
        }

        public static string NewInstance(object instance)
        {
            var content = new StringContent(JsonConvert.SerializeObject(instance), Encoding.UTF8, "application/json");
            return (string)JObject.Parse(Web.Ok(Http.PostAsync("api/VisualizerInstances", content).Result))["Id"];
        }

        public static HttpStatusCode Status(string path, string token = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, path);
            if (token != null)
            {
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            }

            return Http.SendAsync(request).Result.StatusCode;
        }

        public static bool Exists(string instanceId)
        {
            return Status("api/VisualizerInstances/" + instanceId) == HttpStatusCode.OK;
        }

        public static JToken Get(string path)
        {
            return JToken.Parse(Web.Ok(Http.GetAsync(path).Result));
        }

        /// <summary>The articles as the service holds them now.</summary>
        public static List<JToken> Articles()
        {
            return Get("api/ContentItems?contentTypeId=" + Web.Article).ToList();
        }
    }

    /// <summary>Plain reads of the site database.</summary>
    internal static class Db
    {
        public static List<string> Column(string sql, params object[] args)
        {
            using (var connection = new MySqlConnection(ConfigurationManager.ConnectionStrings["SiteSqlServer"].ConnectionString))
            using (var command = new MySqlCommand(sql, connection))
            {
                for (var i = 0; i < args.Length; i++)
                {
                    command.Parameters.AddWithValue("@p" + i, args[i]);
                }

                connection.Open();
                var values = new List<string>();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        values.Add(reader.IsDBNull(0) ? null : Convert.ToString(reader.GetValue(0), System.Globalization.CultureInfo.InvariantCulture));
                    }
                }

                return values;
            }
        }

        public static string Text(string sql, params object[] args)
        {
            return Column(sql, args).FirstOrDefault();
        }

        /// <summary>"Type:ItemId" of every relationship of the module version, sorted.</summary>
        public static string[] Relationships(int moduleId, int version)
        {
            return Column("SELECT CONCAT(Type, ':', ItemId) FROM StructuredContent_Visualizers WHERE ModuleId = @p0 AND Version = @p1 ORDER BY 1", moduleId, version).ToArray();
        }

        public static string[] Versions(int moduleId)
        {
            return Column("SELECT CONCAT(Version, IF(IsPublished, ' published', '')) FROM StructuredContent_Visualizers_Versions WHERE ModuleId = @p0 ORDER BY Version", moduleId).ToArray();
        }
    }
}
