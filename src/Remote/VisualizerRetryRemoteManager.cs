/*
 * Wraps the plain visualizer remote manager behind the same interface and runs each call through a
 * Polly retry policy. Only an HttpException whose status code appears in RetryPolicyHelper's
 * worth-retrying list is retried, up to three more times after the first attempt. Before each
 * retry it logs the attempt and warning. If the failure was 401 Unauthorized, it clears the token
 * service cache for the portal and the current user, so a later attempt does not reuse the same
 * cached entry. Other exceptions, and the last failure once retries run out, propagate to the
 * caller.
 */
using System;
using System.Linq;
using System.Net;
using System.Web;
using DotNetNuke.Entities.Users;
using DotNetNuke.Framework;
using DotNetNuke.Instrumentation;
using Welsatix.StructuredContent.Library.Components.Authorization;
using Welsatix.StructuredContent.Library.Components.Helpers;
using Welsatix.StructuredContent.Visualizer.Components.Entities;
using Polly;

namespace Welsatix.StructuredContent.Visualizer.Components.Remote
{
    public class VisualizerRetryRemoteManager : ServiceLocator<IVisualizerRemoteManager, VisualizerRetryRemoteManager>, IVisualizerRemoteManager
    {
        private readonly IVisualizerRemoteManager _visualizerRemoteManager;
        private readonly IUserController _userController;

        public VisualizerRetryRemoteManager()
        {
            _visualizerRemoteManager = ServiceLocator<IVisualizerRemoteManager, VisualizerRemoteManager>.Instance;
            _userController = ServiceLocator<IUserController, UserController>.Instance;
        }

        protected override Func<IVisualizerRemoteManager> GetFactory()
        {
            return () => new VisualizerRetryRemoteManager();
        }

        public RenderResult Render(string visualizerInstanceId, string language, string currentPageUrl, int portalId)
        {
            // Each call builds a new policy so the retry callback captures this call's portalId
            // for the 401 cache clearing.
            return GetRenderPolicy(portalId)
                .Execute(() => _visualizerRemoteManager.Render(visualizerInstanceId, language, currentPageUrl, portalId));
        }

        public RenderResult RenderList(string visualizerInstanceId, string language, int page, string currentPageUrl, string detailsUrl, string[] tags, string filter, bool ignoreHeader, bool ignoreFooter, int portalId)
        {
            return GetRenderPolicy(portalId)
                .Execute(() => _visualizerRemoteManager.RenderList(visualizerInstanceId, language, page, currentPageUrl, detailsUrl, tags, filter, ignoreHeader, ignoreFooter, portalId));
        }
        
        public DetailRenderResult RenderDetail(string visualizerInstanceId, string language, string slug, string currentPageUrl, int portalId)
        {
            return GetRenderPolicy(portalId)
                .Execute(() => _visualizerRemoteManager.RenderDetail(visualizerInstanceId, language, slug, currentPageUrl, portalId));
        }

        public RenderResult RenderRelatedContent(string visualizerInstanceId, string language, string referencedVisualizerInstanceId, string slug, string currentPageUrl, int portalId)
        {
            return GetRenderPolicy(portalId)
                .Execute(() => _visualizerRemoteManager.RenderRelatedContent(visualizerInstanceId, language, referencedVisualizerInstanceId, slug, currentPageUrl, portalId));
        }

        public DetailRenderResultBatch RenderDetailBatch(string visualizerInstanceId, string language, DateTime? modifiedSince, string currentPageUrl, int portalId)
        {
            return GetRenderPolicy(portalId)
                .Execute(() => _visualizerRemoteManager.RenderDetailBatch(visualizerInstanceId, language, modifiedSince, currentPageUrl, portalId));
        }

        private Policy GetRenderPolicy(int portalId)
        {
            // The status filter is evaluated for each thrown HttpException. Retry(3) means at most
            // four calls to the wrapped manager, with the callback running before each of the
            // three retries and not after the final failure.
            return Policy.Handle<HttpException>(ex => RetryPolicyHelper.HttpStatusCodesWorthRetrying.Any(s => (int)s == ex.GetHttpCode()))
                .Retry(3, (exception, retryCount, context) =>
                {
                    if (Logger.IsInfoEnabled)
                        Logger.Info($"Retry Visualizer Render number {retryCount}");

                    Logger.Warn(exception.Message, exception);
                    HandleUnauthorizedHttpException(portalId, exception);
                });
        }

        public void DeleteVisualizerInstance(string visualizerInstanceId, int portalId)
        {
            // This is the same filter and retry count as the render policy, and only the info log
            // text differs.
            var policy = Policy.Handle<HttpException>(ex => RetryPolicyHelper.HttpStatusCodesWorthRetrying.Any(s => (int)s == ex.GetHttpCode()))
                .Retry(3, (exception, retryCount, context) =>
                {
                    if (Logger.IsInfoEnabled)
                        Logger.Info($"Retry Delete Visualizer Instance number {retryCount}");

                    Logger.Warn(exception.Message, exception);
                    HandleUnauthorizedHttpException(portalId, exception);
                });

            policy.Execute(() => _visualizerRemoteManager.DeleteVisualizerInstance(visualizerInstanceId, portalId));
        }

        private void HandleUnauthorizedHttpException(int portalId, Exception exception)
        {
            var httpEx = exception as HttpException;
            // Only an HttpException with status 401 clears the cache, keyed by the portal and the
            // user currently returned by the user controller. Other retried status codes only get
            // logged.
            if (httpEx != null && httpEx.GetHttpCode() == (int)HttpStatusCode.Unauthorized)
            {
                var userId = _userController.GetCurrentUserInfo().UserID;
                TokenServiceImpl.ClearCache(portalId, userId);
            }
        }

        /// <summary>
        /// This static logger is shared by both retry callbacks and is initialised with the type.
        /// </summary>
        private static readonly ILog Logger = LoggerSource.Instance.GetLogger(typeof(VisualizerRetryRemoteManager));
    }
}
