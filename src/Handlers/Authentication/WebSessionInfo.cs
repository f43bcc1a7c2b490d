/*
 * Gives static access to the current request's services, to the authentication cache and to the
 * entry named by the request's Authtoken header.
 */
using GALLANIX.WebServer.Services;

namespace GALLANIX.WebServer.Handlers.Authentication
{
    public static class WebSessionInfo
    {
        /// <summary>
        /// A new HttpContextAccessor still sees the current request, because it reads shared
        /// async-local state. Outside a request, HttpContext is null and this throws.
        /// </summary>
        public static IServiceProvider Services => new HttpContextAccessor().HttpContext.RequestServices;
        public static IAuthenticationCacheService Cache => Services.GetRequiredService<IAuthenticationCacheService>();
        /// <summary>
        /// A missing or unknown header yields the cache's empty entry, so IsAuthenticated is false
        /// and userId is 0.
        /// </summary>
        static AuthenticationInfo Current => Cache[new HttpContextAccessor().HttpContext.Request.Headers["Authtoken"]];

        public static bool IsAuthenticated => SessionGuid != null;
        public static string SessionGuid => Current.SessionGuid;

        public static void GetLoggedInUserInfo(out string userName, out int userId, out string token)
        {
            var current = Current;
            userName = current.UserName;
            userId = current.UserId;
            token = current.Token;
        }
    }
}
