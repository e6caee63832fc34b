/*
 * Calls the remote structured-content rendering API for visualizer instances and turns its HTTP
 * responses into render results or exceptions. Each render method builds a relative path plus
 * query string from its arguments. It then sends a GET with a bearer token for the portal and a
 * JSON Accept header, against the base address from GetApiUri. Render, RenderList,
 * RenderDetailBatch and RenderRelatedContent share CallRenderApi. RenderDetail repeats that setup
 * with redirects turned off, so that a 301 becomes SlugRedirectException and a typed 404 becomes
 * SlugNotFoundException. Every call blocks on the async HttpClient through .Result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using Welsatix.Microservices.Framework.Authorization;
using Welsatix.StructuredContent.Library.Components;
using Welsatix.StructuredContent.Library.Components.Authorization;
using Welsatix.StructuredContent.Library.Components.Helpers;
using Welsatix.StructuredContent.Visualizer.Components.Entities;
using Welsatix.StructuredContent.Visualizer.Components.Exceptions;
using DotNetNuke.Common.Utilities;
using DotNetNuke.Framework;
using DotNetNuke.Instrumentation;

namespace Welsatix.StructuredContent.Visualizer.Components.Remote
{
    /// <summary>
    /// Shape of the JSON body that RenderDetail reads from a 404 response, so it can tell a missing
    /// slug from other not-found cases.
    /// </summary>
    public class NotFoundResult
    {
        // ReSharper disable once EnumUnderlyingTypeIsInt
        public enum NotFoundResultType: int
        {
            /// <summary>
            /// The only member, and the value RenderDetail compares Type against before throwing
            /// SlugNotFoundException.
            /// </summary>
            SlugNotFound
        }

        /// <summary>
        /// Nullable, so a 404 body without this field leaves it null and RenderDetail falls through
        /// to the generic HttpException.
        /// </summary>
        public NotFoundResultType? Type { get; set; }
    }

    public class VisualizerRemoteManager : ServiceLocator<IVisualizerRemoteManager, VisualizerRemoteManager>, IVisualizerRemoteManager
    {
        /// <summary>
        /// One logger is shared by all instances; each method checks IsInfoEnabled first, so the
        /// format arguments are not built when info logging is off.
        /// </summary>
        private static readonly ILog Logger = LoggerSource.Instance.GetLogger(typeof (VisualizerRemoteManager));
        private readonly IServiceEndPointsRepository _serviceEndPointsRepository;
        private readonly ITokenService _tokenService;

        /// <summary>
        /// Both dependencies come from their service locator singletons once, at construction, and
        /// are reused for every call on this instance.
        /// </summary>
        public VisualizerRemoteManager()
        {
            _serviceEndPointsRepository = ServiceLocator<IServiceEndPointsRepository, ServiceEndPointsRepository>.Instance;
            _tokenService = ServiceLocator<ITokenService, TokenServiceImpl>.Instance;
        }

        /// <summary>
        /// ServiceLocator calls this factory to build the default Instance of this manager.
        /// </summary>
        protected override Func<IVisualizerRemoteManager> GetFactory()
        {
            return () => new VisualizerRemoteManager();
        }

        public RenderResult Render(string visualizerInstanceId, string language, string currentPageUrl, int portalId)
        {
            if (Logger.IsInfoEnabled)
            {
                Logger.InfoFormat("Request rendering for visualizer instance {0}, language {1} in portal {2}", visualizerInstanceId, language, portalId);
            }

            var args = new
            {
                visualizerInstanceId,
                language,
                currentPageUrl,
            };
            // The path has no leading slash, so it resolves under the base address, which
            // GetApiUri makes end with a slash.
            var uri = "api/VisualizerEngine/Render?" + HttpClientHelper.GetQueryString(args);

            return CallRenderApi<RenderResult>(portalId, uri);
        }

        public RenderResult RenderList(string visualizerInstanceId, string language, int page,
            string currentPageUrl, string detailsUrl, string[] tags, string filter, bool ignoreHeader, bool ignoreFooter, int portalId)
        {
            // Null tags become an empty list, so the query carries an empty value instead of
            // failing; for example ["news","sport"] becomes "news,sport".
            var flattenedTags = string.Join(",", tags ?? new string[0]);

            if (Logger.IsInfoEnabled)
            {
                Logger.InfoFormat("Request rendering for visualizer instance {0}, language {1} list (page {2}, currentPageUrl {3}, detailsUrl={4}, tags={5}, filter={6}, ignoreHeader={7}, ignoreFooter={8}) in portal {9}",
                    visualizerInstanceId, language, page, currentPageUrl, detailsUrl, flattenedTags, filter, ignoreHeader, ignoreFooter, portalId);
            }

            // A dictionary is used here instead of an anonymous object because the "$filter" key
            // is not a valid C# identifier; page is turned into a string up front, while the two
            // flags are passed as bools.
            var args = new Dictionary<string, object>
            {
                { "visualizerInstanceId", visualizerInstanceId },
                { "language", language },
                { "page", page.ToString() },
                { "currentPageUrl", currentPageUrl },
                { "detailsUrl", detailsUrl },
                { "tags", flattenedTags },
                { "$filter", filter },
                { "ignoreHeader", ignoreHeader },
                { "ignoreFooter", ignoreFooter }
            };
            var uri = "api/VisualizerEngine/RenderList?" + HttpClientHelper.GetQueryString(args);

            return CallRenderApi<RenderResult>(portalId, uri);
        }

        public DetailRenderResult RenderDetail(string visualizerInstanceId, string language, string slug, string currentPageUrl, int portalId)
        {
            if (Logger.IsInfoEnabled)
            {
                Logger.InfoFormat("Request rendering for visualizer instance {0} language {1} details for {2} in portal {3}", visualizerInstanceId, language, slug, portalId);
            }

            var args = new
            {
                visualizerInstanceId,
                language,
                slug,
                currentPageUrl,
            };
            var uri = "api/VisualizerEngine/RenderDetail?" + HttpClientHelper.GetQueryString(args);

            // RenderDetail does not use CallRenderApi, because it needs a handler with redirects
            // disabled and its own handling of 301 and 404.
            var baseAddress = GetApiUri();
            var token = _tokenService.ObtainToken(portalId);

            // With AllowAutoRedirect off, a 301 from the API reaches the code below instead of
            // being followed by the handler.
            using (var client = new HttpClient(new HttpClientHandler
            {
                AllowAutoRedirect = false
            }))
            {
                client.BaseAddress = new Uri(baseAddress);
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                client.DefaultRequestHeaders.Accept.Clear();
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                var response = client.GetAsync(uri).Result;

                // Detect 301: Moved Permanently for slug redirection
                if (response.StatusCode == HttpStatusCode.MovedPermanently)
                {
                    // The new slug is taken from the slug query parameter of the Location header;
                    // for example a Location ending in "?slug=new-name" gives "new-name", and a
                    // Location without that parameter gives null.
                    var redirectUri = new Uri(response.Headers.Location.ToString());
                    var redirectSlug = HttpUtility.ParseQueryString(redirectUri.Query)["slug"];

                    throw new SlugRedirectException(slug, redirectSlug);
                }

                // Only a 404 whose body says SlugNotFound becomes SlugNotFoundException; any other
                // 404 drops to the generic failure below.
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    var notFoundResult = Json.Deserialize<NotFoundResult>(response.Content.ReadAsStringAsync().Result);
                    if (notFoundResult?.Type == NotFoundResult.NotFoundResultType.SlugNotFound)
                    {
                        throw new SlugNotFoundException(slug);
                    }
                }

                // The exception message joins the reason phrase and the response body, for example
                // "Internal Server Error - <body>", and keeps the numeric status code.
                if (!response.IsSuccessStatusCode)
                {
                    var content = response.Content.ReadAsStringAsync().Result;

                    throw new HttpException((int)response.StatusCode, $"{response.ReasonPhrase} - {content}");
                }

                return Json.Deserialize<DetailRenderResult>(response.Content.ReadAsStringAsync().Result);
            }
        }

        public DetailRenderResultBatch RenderDetailBatch(string visualizerInstanceId, string language, DateTime? modifiedSince, string currentPageUrl, int portalId)
        {
            if (Logger.IsInfoEnabled)
            {
                Logger.InfoFormat("Request rendering for visualizer instance {0} language {1} detail batch, modified since {2} in portal {3}", visualizerInstanceId, language, modifiedSince, portalId);
            }

            // modifiedSince is nullable and goes into the query together with the other three
            // values.
            var args = new
            {
                visualizerInstanceId,
                language,
                modifiedSince,
                currentPageUrl,
            };
            var url = "api/VisualizerEngine/RenderDetailBatch?" + HttpClientHelper.GetQueryString(args);

            return CallRenderApi<DetailRenderResultBatch>(portalId, url);
        }

        public RenderResult RenderRelatedContent(string visualizerInstanceId, string language, string referencedVisualizerInstanceId, string slug, string currentPageUrl, int portalId)
        {
            if (Logger.IsInfoEnabled)
            {
                Logger.InfoFormat("Request rendering for visualizer instance {0} language {1} in portal {2}", visualizerInstanceId, language, portalId);
            }

            var args = new
            {
                visualizerInstanceId,
                language,
                referencedVisualizerInstanceId,
                slug,
                currentPageUrl
            };
            var uri = "api/VisualizerEngine/RenderRelatedContent?" + HttpClientHelper.GetQueryString(args);

            return CallRenderApi<RenderResult>(portalId, uri);
        }
        
        /// <summary>
        /// Shared GET helper for the render endpoints: it throws HttpException on any non-success
        /// status and otherwise deserializes the JSON body into T. This client keeps the default
        /// handler, so redirects are followed.
        /// </summary>
        private T CallRenderApi<T>(int portalId, string url)
        {
            var baseAddress = GetApiUri();
            var token = _tokenService.ObtainToken(portalId);

            using (var client = new HttpClient())
            {
                client.BaseAddress = new Uri(baseAddress);
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                client.DefaultRequestHeaders.Accept.Clear();
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                var response = client.GetAsync(url).Result;
                if (!response.IsSuccessStatusCode)
                {
                    var content = response.Content.ReadAsStringAsync().Result;

                    throw new HttpException((int)response.StatusCode, $"{response.ReasonPhrase} - {content}");
                }

                return Json.Deserialize<T>(response.Content.ReadAsStringAsync().Result);
            }
        }

        /// <summary>
        /// A 404 from the DELETE counts as already removed: it is logged and the method returns, so
        /// deleting the same instance twice does not throw, while any other failure raises
        /// HttpException.
        /// </summary>
        public void DeleteVisualizerInstance(string visualizerInstanceId, int portalId)
        {
            if (Logger.IsInfoEnabled)
            {
                Logger.InfoFormat("Request delete visualizer instance {0} in portal {1}", visualizerInstanceId, portalId);
            }

            var baseAddress = GetApiUri();
            var token = _tokenService.ObtainToken(portalId);

            using (var client = new HttpClient())
            {
                client.BaseAddress = new Uri(baseAddress);
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                client.DefaultRequestHeaders.Accept.Clear();
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                // The instance id is added straight onto the path as a segment, with no query
                // string.
                var response = client.DeleteAsync("api/VisualizerInstances/" + visualizerInstanceId).Result;
                if (!response.IsSuccessStatusCode)
                {
                    if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        if (Logger.IsInfoEnabled)
                        {
                            Logger.InfoFormat("Could not delete usage of visualizer instance {0} because it does not exist", visualizerInstanceId);
                        }
                        return;
                    }

                    var content = response.Content.ReadAsStringAsync().Result;

                    throw new HttpException((int)response.StatusCode, $"{response.ReasonPhrase} - {content}");
                }
            }
        }

        /// <summary>
        /// The trailing slash matters for relative resolution: with a base of ".../content", the
        /// path "api/x" would replace "content", while with ".../content/" it is appended after it.
        /// </summary>
        private string GetApiUri()
        {
            var endpoint = _serviceEndPointsRepository.GetStructuredContentApiUrl();

            return HttpClientHelper.EnsureUriEndsWithSlash(endpoint);
        }
    }
}
