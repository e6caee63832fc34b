/*
 * A test helper that drives the running site over HTTP as a given visitor, with one HttpClient for
 * each visitor. The site address comes from the database, and the three shared visitors are built
 * from it once. A named visitor logs in through Login.ashx when it is built and keeps the response
 * body as a token. Send adds that token and the optional TabId, ModuleId and UserMode headers to
 * every request. Get, Api and Command send through it and pass the response to Ok, which fails the
 * test unless the status is 200; AddModule works as Host and Save works as Editor.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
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

        /// <summary>
        /// Static initializers run in textual order, so these must stay below Site: the constructor
        /// reads Site, and placed earlier it would still be null.
        /// </summary>
        public static readonly Web Host = new Web("host");
        public static readonly Web Editor = new Web("editor");
        public static readonly Web Anonymous = new Web(null);

        private readonly HttpClient _http;
        private readonly string _token;

        private Web(string user)
        {
            // Redirects are not followed, so a test sees a redirect response itself. Cookies from
            // the login response are kept and sent with later requests.
            var handler = new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false };
            // The trailing slash makes relative paths such as "API/..." append to the alias's
            // path. Without it, a path segment in the alias would be replaced.
            _http = new HttpClient(handler) { BaseAddress = new Uri(Site + "/") };
            if (user != null)
            {
                // Send runs here while _token is still null, so the login request carries no token
                // header. Its body is stored as it comes, and the status is not checked. Anonymous
                // passes null, so it never logs in and never sends a token.
                _token = Send(HttpMethod.Get, "Login.ashx?user=" + user).Content.ReadAsStringAsync().Result;
            }
        }

        /// <summary>
        /// Any negative tabId or moduleId, such as the -1 default, leaves that header out, while 0
        /// is sent. The call blocks on the async result.
        /// </summary>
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
            // A null body gives no content and a GET; otherwise the object is serialized to UTF-8
            // JSON and POSTed.
            var content = body == null ? null : new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            var response = Send(body == null ? HttpMethod.Get : HttpMethod.Post, "API/StructuredContentVisualizer/" + path, content, tabId, moduleId, edit);
            return JToken.Parse(Ok(response));
        }

        /// <summary>Host.ashx?{query} (what the installer, scheduler and admin pages do); the answer must be 200.</summary>
        public static string Command(string query, HttpContent body = null)
        {
            // Commands always go as Host, whoever calls them.
            return Ok(Host.Send(body == null ? HttpMethod.Get : HttpMethod.Post, "Host.ashx?" + query, body));
        }

        public static JToken CommandJson(string query)
        {
            return JToken.Parse(Command(query));
        }

        public static int AddModule(int tabId)
        {
            // The response body is taken as the new module's id; a non-numeric body makes
            // int.Parse throw.
            return int.Parse(Command("command=addmodule&title=Job&tabId=" + tabId));
        }

        /// <summary>Saves module settings as the editor does (POST API/Settings/Set).</summary>
        public static void Save(int moduleId, int tabId, object settings)
        {
            // A null settings object would turn this into a GET, since Api picks the method from
            // the body.
            Editor.Api("Settings/Set", tabId, moduleId, settings);
        }

        public static string Ok(HttpResponseMessage response)
        {
            // The body is read before the assertion so it can appear in the failure message, for
            // example "... answered 403: <body>".
            var body = response.Content.ReadAsStringAsync().Result;
            Assert.True(response.StatusCode == HttpStatusCode.OK, response.RequestMessage.RequestUri + " answered " + (int)response.StatusCode + ": " + body);
            return body;
        }
    }
}
