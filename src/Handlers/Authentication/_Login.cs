/*
 * Swaps a live web-console login for a token of the requested type and site mode, for the same
 * user and in the given session.
 */
using ApiMsg;
using DM2ContentIndexingDataContract;

namespace GALLANIX.WebServer.Handlers.Authentication
{
    public class _Login
    {
        public bool LoginUsingWebConsoleToWebClient(CheckCredentialResp partnerResponse, SiteMode mode, AuthTokenType authTokenType, string sessionGuid)
        {
            var console = WebSessionInfo.Cache[partnerResponse.token];
            // Refuses an ended or unknown console token, or a user name that differs other than in
            // letter case. In that case partnerResponse is left unchanged.
            if (console.SessionGuid == null || !string.Equals(console.UserName, partnerResponse.userName, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            partnerResponse.token = AuthenticationCore.AddToken(authTokenType, sessionGuid, console.UserId, console.UserName, mode).Token;
            return true;
        }
    }
}
