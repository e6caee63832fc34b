/*
 * Test helpers that reach the content service over HTTP and read the site's MySQL database
 * directly. ContentService signs in once, when the type is first used, and reuses one HttpClient
 * carrying that bearer token for every call. Ok turns any non-200 answer into a failed assertion
 * that includes the response body. Db opens a new connection for each query and returns the first
 * column of each row as invariant-culture strings, which the tests compare as sorted arrays.
 */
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

namespace Visualizer.Tests
{
    /// <summary>The content service stand-in, called as the editor's browser calls it.</summary>
    internal static class ContentService
    {
        /// <summary>
        /// The sign-in runs once per test run and blocks on the results, so an unreachable endpoint
        /// fails the first test that touches ContentService.
        /// </summary>
        private static readonly HttpClient Http = Client();

        private static HttpClient Client()
        {
            var http = new HttpClient { BaseAddress = new Uri(ConfigurationManager.AppSettings["Services.Endpoints.StructuredContent.Api"]) };
            var signIn = new StringContent("{\"PortalId\":0,\"UserId\":1,\"Roles\":[\"Content Editors\"]}", Encoding.UTF8, "application/json");
            // The token is read from the "Token" field of the sign-in answer and sent as the
            // default Bearer header on later requests.
            var token = (string)JObject.Parse(http.PostAsync("api/Tokens", signIn).Result.Content.ReadAsStringAsync().Result)["Token"];
            http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            return http;
        }

        public static string NewInstance(object instance)
        {
            var content = new StringContent(JsonConvert.SerializeObject(instance), Encoding.UTF8, "application/json");
            // The service's answer must be 200, and its "Id" field is returned as the new
            // instance's id.
            return (string)JObject.Parse(Ok(Http.PostAsync("api/VisualizerInstances", content).Result))["Id"];
        }

        /// <summary>
        /// Status does not assert success, so tests can use it to expect refusals; a token passed
        /// here replaces the default bearer token for this request only.
        /// </summary>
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
            // Any status other than 200, such as 404 or 401, counts as not existing.
            return Status("api/VisualizerInstances/" + instanceId) == HttpStatusCode.OK;
        }

        public static JToken Get(string path)
        {
            return JToken.Parse(Ok(Http.GetAsync(path).Result));
        }

        public static void Delete(string instanceId)
        {
            Http.DeleteAsync("api/VisualizerInstances/" + instanceId).Wait();
        }

        /// <summary>The articles as the service holds them now.</summary>
        public static List<JToken> Articles()
        {
            // ToList enumerates the children of the parsed answer, which are the elements when the
            // service returns an array.
            return Get("api/ContentItems?contentTypeId=" + Jobs.Web.Article).ToList();
        }
    
        private static string Ok(HttpResponseMessage response)
        {
            // The body is read before the assertion so that the failure message can show what the
            // service answered.
            var body = response.Content.ReadAsStringAsync().Result;
            Assert.True(response.StatusCode == HttpStatusCode.OK, response.RequestMessage.RequestUri + " answered " + (int)response.StatusCode + ": " + body);
            return body;
        }
    }

    /// <summary>Plain reads of the site database.</summary>
    internal static class Db
    {
        /// <summary>Runs the SQL with the values as @p0, @p1, … on the site database and reads the answer.</summary>
        public static T Run<T>(string sql, object[] args, Func<MySqlCommand, T> read)
        {
            // Each call opens and disposes its own connection, so read must finish all its work on
            // the command before it returns.
            using (var connection = new MySqlConnection(ConfigurationManager.ConnectionStrings["SiteSqlServer"].ConnectionString))
            using (var command = new MySqlCommand(sql, connection))
            {
                for (var i = 0; i < args.Length; i++)
                {
                    // Values are bound by position, so the first argument fills @p0 and the second
                    // fills @p1.
                    command.Parameters.AddWithValue("@p" + i, args[i]);
                }

                connection.Open();
                return read(command);
            }
        }

        public static List<string> Column(string sql, params object[] args)
        {
            return Run(sql, args, command =>
            {
                var values = new List<string>();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Only the first column is read, and invariant culture keeps numbers and
                        // dates formatted the same way on any machine.
                        values.Add(reader.IsDBNull(0) ? null : Convert.ToString(reader.GetValue(0), System.Globalization.CultureInfo.InvariantCulture));
                    }
                }

                return values;
            });
        }

        public static string Text(string sql, params object[] args)
        {
            // Null is returned both when there are no rows and when the first value is NULL.
            return Column(sql, args).FirstOrDefault();
        }

        /// <summary>"Type:ItemId" of every relationship of the module version, sorted.</summary>
        public static string[] Relationships(int moduleId, int version)
        {
            // ORDER BY 1 sorts on the concatenated text, so two versions with equal relationships
            // give equal arrays.
            return Column("SELECT CONCAT(Type, ':', ItemId) FROM StructuredContent_Visualizers WHERE ModuleId = @p0 AND Version = @p1 ORDER BY 1", moduleId, version).ToArray();
        }

        public static string[] Versions(int moduleId)
        {
            // A published version 2 reads as "2 published", and an unpublished version 3 reads as
            // just "3".
            return Column("SELECT CONCAT(Version, IF(IsPublished, ' published', '')) FROM StructuredContent_Visualizers_Versions WHERE ModuleId = @p0 ORDER BY Version", moduleId).ToArray();
        }
    }
}
