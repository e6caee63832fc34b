/*
 * Returns a token for the current portal user as JSON, through a POST that requires an
 * anti-forgery token. GetAuthorizationToken can first clear the token cache for this portal and
 * user. ObtainToken then picks between a plain token request and one that passes the single role
 * "Content Editors", depending on the user's roles.
 */
using Welsatix.Microservices.Framework.Authorization;
using Welsatix.StructuredContent.Library.Components.Authorization;
using Welsatix.StructuredContent.Library.Services.Dto;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Framework;
using DotNetNuke.Web.Api;
using DotNetNuke.Web.Api.Internal;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Net.Http.Formatting;

namespace Welsatix.StructuredContent.Visualizer.Services
{
    [DnnPageEditor]
    [DnnExceptionFilter]
    public class AuthorizationController : DnnApiController
    {
        private readonly ITokenService _tokenService;

        public AuthorizationController()
        {
            _tokenService = ServiceLocator<ITokenService, TokenServiceImpl>.Instance;
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public HttpResponseMessage GetAuthorizationToken(TokenRequest request)
        {
            var portalId = PortalSettings.Current.PortalId;
            var userId = UserInfo.UserID;

            // ClearCache runs before ObtainToken, so when ForceNewToken is set the cache for this
            // portal and user is emptied before the token is read.
            if (request.ForceNewToken)
            {
                TokenServiceImpl.ClearCache(portalId, userId);
            }

            var result = new
            {
                Token = ObtainToken(portalId, userId)
            };

            return Request.CreateResponse(HttpStatusCode.OK, result);
        }

        private string ObtainToken(int portalId, int userId)
        {
            // Users in any of the three named roles get a request without a role list. Every other
            // user, including one with none of these roles, gets a request that passes only
            // "Content Editors".
            if (UserInfo.IsInRole("Content Managers") || UserInfo.IsInRole("Content Editors") || UserInfo.IsInRole("Administrators"))
            {
                return _tokenService.ObtainToken(portalId, userId);
            }
            else
            {
                return _tokenService.ObtainToken(portalId, userId, new string[] { "Content Editors" });
            }
        }
    }
}
