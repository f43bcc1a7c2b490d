/*
 * Checks a user name and password against the configuration and issues random login tokens into
 * the shared authentication cache. It also ends the caller's session on logout. New tokens come
 * from AddToken, which SessionManager and _Login also call.
 */
using System.Security.Cryptography;
using ApiMsg;
using DM2ContentIndexingDataContract;
using GALLANIX.WebServer.Services;

namespace GALLANIX.WebServer.Handlers.Authentication
{
    public class AuthenticationCore
    {
        public CheckCredentialResp ValidateUser(CheckCredentialReq req)
        {
            // Reads the section Users:<name>. An unknown user gives an empty section whose
            // password is null, so it fails just like a wrong password.
            var user = WebSessionInfo.Services.GetRequiredService<IConfiguration>().GetSection("Users:" + req.username);
            string password = user["password"];
            if (password == null || password != req.password)
            {
                return new CheckCredentialResp
                {
                    errList = new List<Error> { new Error { errorCode = (int)ErrorCodes.logon_failed_code, errLogMessage = "Invalid username or password." } }
                };
            }
            // Each login starts a new session GUID, so two logins of one user are separate
            // sessions. userId comes from the same section and is 0 if it is absent.
            var info = AddToken(AuthTokenType.V2, Guid.NewGuid().ToString(), user.GetValue<int>("userId"), req.username, null);
            return new CheckCredentialResp { userName = info.UserName, userId = info.UserId, token = info.Token };
        }

        public bool Logout()
        {
            WebSessionInfo.GetLoggedInUserInfo(out _, out int userId, out _);
            string sessionGuid = WebSessionInfo.SessionGuid;
            // Ends only the caller's entries in this session and answers true if at least one
            // ended, so a second logout answers false.
            return sessionGuid != null && WebSessionInfo.Cache.RemoveAuthentication(userId, sessionGuid, new List<string>()) > 0;
        }

        internal static AuthenticationInfo AddToken(AuthTokenType type, string sessionGuid, int userId, string userName, SiteMode? siteMode)
        {
            // The token is the type's name plus 64 uppercase hex digits from 32 random bytes, for
            // example V2 followed by 64 digits.
            var info = new AuthenticationInfo
            {
                Token = type + Convert.ToHexString(RandomNumberGenerator.GetBytes(32)),
                SessionGuid = sessionGuid,
                UserId = userId,
                UserName = userName,
                SiteMode = siteMode,
                LoginTime = DateTime.Now
            };
            WebSessionInfo.Cache.Add(info);
            return info;
        }
    }
}
