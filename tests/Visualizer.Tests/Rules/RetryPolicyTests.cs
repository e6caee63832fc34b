/*
 * Checks how many times VisualizerRetryRemoteManager.Render calls the content service for a
 * failing status, and that a 401 makes it fetch a new token before the retry. FakeContentService
 * counts the non-token requests and records the Authorization header of each one, and the
 * assertions read those values.
 */
using System;
using System.Web;
using Welsatix.StructuredContent.Library.Components.Authorization;
using Welsatix.StructuredContent.Visualizer.Components.Remote;
using Xunit;

namespace Visualizer.Tests.Rules
{
    /// <summary>The retry policy around the render calls (VisualizerRetryRemoteManager).</summary>
    public class RetryPolicyTests : IDisposable
    {
        // A portal of its own, so the fake tokens stay out of the other tests' token cache.
        private const int PortalId = 77;

        /// <summary>
        /// xUnit creates a new instance for each test and disposes it afterwards, so this portal's
        /// token cache is emptied after every test.
        /// </summary>
        public void Dispose()
        {
            TokenServiceImpl.ClearCache(PortalId, -1);
        }

        /// <summary>
        /// For 500 and 503 the test expects four requests in all, meaning one call and three
        /// retries. For 404 it expects the error to be thrown after the first request.
        /// </summary>
        [Theory]
        [InlineData(500, 4)]
        [InlineData(503, 4)]
        [InlineData(404, 1)]
        public void AFailingStatusIsTriedAsOftenAsThePolicySaysThenThrown(int status, int attempts)
        {
            using (var service = new FakeContentService(n => Tuple.Create(status, "")))
            {
                var error = Assert.Throws<HttpException>(() =>
                    VisualizerRetryRemoteManager.Instance.Render(Site.NewId(), "en-US", "http://site.test/Rules", PortalId));

                Assert.Equal(status, error.GetHttpCode());
                Assert.Equal(attempts, service.Requests);
            }
        }

        [Fact]
        public void ARejectedTokenIsReplacedBeforeTheRetry()
        {
            // The first render request is rejected with 401, and every later one succeeds.
            using (var service = new FakeContentService(n => n == 1 ? Tuple.Create(401, "") : Tuple.Create(200, "{\"Html\":\"rendered\"}")))
            {
                var result = VisualizerRetryRemoteManager.Instance.Render(Site.NewId(), "en-US", "http://site.test/Rules", PortalId);

                Assert.Equal("rendered", result.Html);
                Assert.Equal(2, service.Requests);
                // The retry must carry the most recently issued token, and that token must differ
                // from the one that was rejected.
                Assert.Equal("Bearer fake-" + service.TokensIssued, service.RenderTokens[1]);
                Assert.NotEqual(service.RenderTokens[0], service.RenderTokens[1]);
            }
        }
    }
}
