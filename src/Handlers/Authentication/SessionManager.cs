/*
 * Renews, ends, lists and checks login sessions, reading and changing the entries of the shared
 * authentication cache.
 */
using ApiMsg;
using DM2ContentIndexingDataContract;
using GALLANIX.WebServer.Services;

namespace GALLANIX.WebServer.Handlers.Authentication
{
    public class SessionManager
    {
        public CheckCredentialResp RenewSession(RenewSessionReq request)
        {
            var old = WebSessionInfo.Cache[request.token];
            // The cache gives an empty entry for an unknown or ended token, so a null SessionGuid
            // means there is nothing to renew.
            if (old.SessionGuid == null)
            {
                return new CheckCredentialResp
                {
                    errList = new List<Error> { new Error { errorCode = (int)ErrorCodes.no_session, errLogMessage = "Session not found for specified login token." } }
                };
            }
            // Ending the old entry makes the old token unusable. The new token keeps the session,
            // user and site mode.
            old.LogoutTime = DateTime.Now;
            var info = AuthenticationCore.AddToken(AuthTokenType.V2, old.SessionGuid, old.UserId, old.UserName, old.SiteMode);
            return new CheckCredentialResp { userName = info.UserName, userId = info.UserId, token = info.Token };
        }

        public int LogoffUsers(LogoffUsersRequest req)
        {
            // Adds up the ended counts per user. A repeated id adds 0 the second time, because its
            // entries have already ended.
            return req.userIds.Sum(userId => WebSessionInfo.Cache.RemoveAuthentication(userId, null, new List<string>()));
        }

        public List<AuthenticationInfo> GetAuditedSessionsForUser(int userId)
        {
            // Includes ended entries, in the order they were added, so the result serves as an
            // audit of the user's logins.
            return WebSessionInfo.Cache.Entries.FindAll(e => e.UserId == userId);
        }

        public bool CanChangePassword(string sessionGuid, int userId)
        {
            // True only while this user has a live entry in that session.
            return WebSessionInfo.Cache.Entries.Exists(e => e.SessionGuid == sessionGuid && e.UserId == userId && e.LogoutTime == null);
        }
    }
}
