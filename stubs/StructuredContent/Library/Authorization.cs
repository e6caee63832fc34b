// Stand-in of the maker's library: bearer tokens from the content service, cached per portal and user.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using DotNetNuke.Entities.Users;
using DotNetNuke.Framework;
using Welsatix.Microservices.Framework.Authorization;
using Welsatix.StructuredContent.Library.Components.Helpers;

namespace Welsatix.StructuredContent.Library.Components.Authorization
{
    public class TokenServiceImpl : ServiceLocator<ITokenService, TokenServiceImpl>, ITokenService
    {
        private static readonly ConcurrentDictionary<string, string> Tokens = new ConcurrentDictionary<string, string>();

        protected override Func<ITokenService> GetFactory()
        {
            return () => new TokenServiceImpl();
        }

        public string ObtainToken(int portalId)
        {
            return ObtainToken(portalId, UserController.Instance.GetCurrentUserInfo().UserID);
        }

        public string ObtainToken(int portalId, int userId)
        {
            return ObtainToken(portalId, userId, null);
        }

        /// <summary>Null roles leave the scopes to the token service's defaults for that user.</summary>
        public string ObtainToken(int portalId, int userId, string[] roles)
        {
            return Tokens.GetOrAdd(TokenKeyGenerator.GetTokenKey(portalId, userId), key =>
                ContentApi.Send<TokenAnswer>(HttpMethod.Post, "api/Tokens", new { PortalId = portalId, UserId = userId, Roles = roles }, null, false).Token);
        }

        public static void ClearCache(int portalId, int userId)
        {
            Tokens.TryRemove(TokenKeyGenerator.GetTokenKey(portalId, userId), out _);
        }
    }

    public static class TokenKeyGenerator
    {
        internal static string GetTokenKey(int portalId, int userId)
        {
            return $"StructuredContent_Token_{portalId}_{userId}";
        }

        /// <summary>SHA-256 (lower-case hex) of the token cache key of this portal and user.</summary>
        public static string GetTokenKeyHash(int portalId, int userId)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(GetTokenKey(portalId, userId)));
                return string.Concat(hash.Select(b => b.ToString("x2")));
            }
        }
    }
}
