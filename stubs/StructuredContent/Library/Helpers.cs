// Stand-in of the maker's library: HTTP helpers (query strings, retry codes) and the call to the content service.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Web;
using DotNetNuke.Entities.Users;
using Newtonsoft.Json;
using Polly;
using Welsatix.StructuredContent.Library.Components.Authorization;

namespace Welsatix.StructuredContent.Library.Components.Helpers
{
    public static class HttpClientHelper
    {
        /// <summary>Turns an anonymous object or an IDictionary&lt;string, object&gt; into an URL-encoded query string; null values are left out.</summary>
        public static string GetQueryString(object args)
        {
            var pairs = args as IDictionary<string, object>
                ?? args.GetType().GetProperties().ToDictionary(p => p.Name, p => p.GetValue(args, null));
            return string.Join("&", pairs
                .Where(p => p.Value != null)
                .Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(Format(p.Value))));
        }

        public static string EnsureUriEndsWithSlash(string uri)
        {
            return uri == null || uri.EndsWith("/") ? uri : uri + "/";
        }

        private static string Format(object value)
        {
            switch (value)
            {
                case DateTime date:
                    return date.ToString("o", CultureInfo.InvariantCulture);
                case bool flag:
                    return flag ? "true" : "false";
                default:
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }
    }

    public static class RetryPolicyHelper
    {
        public static readonly IEnumerable<HttpStatusCode> HttpStatusCodesWorthRetrying = new[]
        {
            HttpStatusCode.Unauthorized,
            HttpStatusCode.RequestTimeout,
            (HttpStatusCode)429,
            HttpStatusCode.InternalServerError,
            HttpStatusCode.BadGateway,
            HttpStatusCode.ServiceUnavailable,
            HttpStatusCode.GatewayTimeout
        };
    }

    /// <summary>Calls the content service API with a bearer token of the portal and user, retrying like the module's own remote manager.</summary>
    internal static class ContentApi
    {
        public static T Call<T>(int portalId, int userId, HttpMethod method, string path, object body = null, bool nullOnNotFound = false) where T : class
        {
            return Policy.Handle<HttpException>(ex => RetryPolicyHelper.HttpStatusCodesWorthRetrying.Any(s => (int)s == ex.GetHttpCode()))
                .Retry(3, (exception, retryCount) =>
                {
                    // A rejected token is dropped, so the next attempt asks for a new one.
                    if (((HttpException)exception).GetHttpCode() == (int)HttpStatusCode.Unauthorized)
                    {
                        TokenServiceImpl.ClearCache(portalId, userId);
                    }
                })
                .Execute(() => Send<T>(method, path, body, TokenServiceImpl.Instance.ObtainToken(portalId, userId), nullOnNotFound));
        }

        public static T CallAsCurrentUser<T>(int portalId, HttpMethod method, string path, object body = null) where T : class
        {
            return Call<T>(portalId, UserController.Instance.GetCurrentUserInfo().UserID, method, path, body);
        }

        public static T Send<T>(HttpMethod method, string path, object body, string token, bool nullOnNotFound) where T : class
        {
            var baseAddress = HttpClientHelper.EnsureUriEndsWithSlash(ServiceEndPointsRepository.Instance.GetStructuredContentApiUrl());
            using (var client = new HttpClient { BaseAddress = new Uri(baseAddress) })
            using (var request = new HttpRequestMessage(method, path))
            {
                if (token != null)
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                }
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                if (body != null)
                {
                    request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                }

                var response = client.SendAsync(request).Result;
                var content = response.Content.ReadAsStringAsync().Result;
                if (nullOnNotFound && response.StatusCode == HttpStatusCode.NotFound)
                {
                    return null;
                }
                if (!response.IsSuccessStatusCode)
                {
                    throw new HttpException((int)response.StatusCode, $"{response.ReasonPhrase} - {content}");
                }
                return JsonConvert.DeserializeObject<T>(content);
            }
        }
    }

    /// <summary>The content service's answer that carries a token (sign-in, export, import).</summary>
    internal class TokenAnswer
    {
        public string Token { get; set; }
    }
}
