/*
 * Exposes HTTP endpoints for logging in and out, checking and renewing sessions, and ending
 * sessions of a user. Most actions hand the request to AuthenticationCore, SessionManager or the
 * injected authentication cache and wrap the result in a 200 OK. Failures are therefore carried in
 * the returned object's error list, not in the status code. The web-console login action works
 * differently: it decodes a wrapped credential response and looks up its token in the cache to
 * find a session. It gathers validation problems into one Error and logs the user in only when no
 * error code is left set.
 */
using System;
using System.Diagnostics;
using System.Net;
using ApiMsg;
using DM2ContentIndexingDataContract;
using GALLANIX.WebServer.Handlers;
using GALLANIX.WebServer.Handlers.Authentication;
using GALLANIX.WebServer.Services;
using Microsoft.AspNetCore.Mvc;
using XmlManagedMsg;


namespace GALLANIX.WebServer.Controllers
{
    public class LoginController : CVControllerBase
    {
        protected HttpRequestRouteController WebserverRouter { get; }
        /// <summary>
        /// Shared authentication cache: indexed by login token to find a session guid, and asked to
        /// remove authentications by user id.
        /// </summary>
        protected IAuthenticationCacheService Cache { get; }

        public LoginController(IServiceProvider services, IAuthenticationCacheService authCache) : base(services)
        {
            WebserverRouter = new HttpRequestRouteController(services);
            Cache = authCache;
        }

        [HttpPost("Login")]
        public IActionResult Login([FromBody] DM2ContentIndexingMsg.CheckCredentialReq req)
        {
            var retval = new DM2ContentIndexingMsg.CheckCredentialResp();
            // Runs before the try block, so the HandlerException it throws for a missing username
            // leaves the action instead of being turned into a generic 500 entry by the catch
            // below.
            ValidateLoginInput(req);

            try
            {
                var stopWatch = new Stopwatch();
                stopWatch.Start();

                // Logs only the literal "autoLoginType" when an auto-login block is present,
                // otherwise the username.
                Logger.Write(Severity.Info, $"Processing login request for {(req.autoLogin != null ? "autoLoginType" : req.username)}", nameof(Login));

                // Replaces the empty response created above; if ValidateUser throws, retval is
                // still that empty response, and the catch fills in its errors.
                retval = new AuthenticationCore().ValidateUser(req);

                stopWatch.Stop();
                Logger.Write(Severity.Info, "Total time taken to execute login: [" + string.Format("{0:0.00}", stopWatch.Elapsed.TotalSeconds) + "] second(s)",
                    nameof(Login));
            }
            catch (Exception e)
            {
                Logger.Write(Severity.Error, e.Message + " : " + e.StackTrace, nameof(Login));
                // If the exception was not caught lower down, put in a generic error message.
                retval.errList = retval?.errList ?? new System.Collections.Generic.List<DM2ContentIndexingMsg.Error>();
                // The generic 500 entry is added only when the list is empty, so any entry already
                // present is kept.
                if (retval.errList.Count == 0)
                {
                    retval.errList.Add(new DM2ContentIndexingMsg.Error { errorCode = 500, errLogMessage = "Internal server error." });
                }
            }

            return Ok(retval);
        }

        private void ValidateLoginInput(DM2ContentIndexingMsg.CheckCredentialReq req)
        {
            // A username is required only when there is no auto-login block or its type is
            // Unknown; for example, Unknown with a blank username gives BadRequest.
            if (req.autoLogin == null || req.autoLogin.autoLoginType == DM2ContentIndexingMsg.AutoLoginType.Unknown)
            {
                if (string.IsNullOrWhiteSpace(req.username))
                {
                    Logger.Write(Severity.Error, "Invalid request. Missing user infomration.", nameof(ValidateLoginInput));
                    throw new HandlerException(HttpStatusCode.BadRequest, nameof(ValidateLoginInput));
                }
            }
        }

        [HttpPost("Logout")]
        public IActionResult Logout()
        {
            var retval = new AuthenticationCore().Logout();
            return Ok(retval);
        }

        [HttpGet("IsSessionValid")]
        public IActionResult IsSessionValid()
        {
            return Ok(WebSessionInfo.IsAuthenticated);
        }

        [HttpDelete("UserSessions")]
        public IActionResult LogoffAllButCurrentSessionsForUser()
        {
            WebSessionInfo.GetLoggedInUserInfo(out _, out int userId, out _);
            // Passes the caller's user id, a null second argument and a one-item list holding the
            // current session guid; the cache's return value is sent back unchanged.
            var retval = Cache.RemoveAuthentication(userId, null, new System.Collections.Generic.List<string>{ WebSessionInfo.SessionGuid });
            return Ok(retval);
        }

        [HttpPost("RenewLoginToken")]
        public IActionResult RenewSession([FromBody]DM2ContentIndexingMsg.RenewSessionReq request)
        {

            var retval = new SessionManager().RenewSession(request);
            return Ok(retval);
        }

        [HttpPost("LoginToWebClientUsingWebConsole")]
        public IActionResult LoginToWebClientUsingWebConsole([FromBody] string inputMsg)
        {
            var response = new GenericResp();
            try
            {
                // Mode defaults to 0 and authTokenType to V2; inputFormat defaults to "json". A
                // mode outside ECMS, BCMS and CMView is rejected further down.
                int mode = GetConvertParameter("mode", 0, nameof(LoginToWebClientUsingWebConsole));
                int authTokenTypeVal = GetConvertParameter("authTokenType", (int)AuthTokenType.V2, nameof(LoginToWebClientUsingWebConsole));
                string inputFormat = GetConvertParameter("inputFormat", "json", nameof(LoginToWebClientUsingWebConsole));
                AuthTokenType authTokenType = default;
                // One Error gathers the outcome, and the final check treats errorCode 0 as
                // success. Each later failing check overwrites the code and message, so the last
                // failure recorded is the one reported.
                Error err = new Error();
                try
                {
                    // Enum.IsDefined rejects numbers that are not named members, and the throw
                    // sends them to the catch. For example, authTokenType=99 records
                    // logon_failed_code, but processing continues with the default token type.
                    authTokenType = Enum.IsDefined((AuthTokenType)authTokenTypeVal) ? (AuthTokenType)authTokenTypeVal : throw new InvalidCastException();
                }
                catch
                {
                    err.errorCode = (int)ErrorCodes.logon_failed_code;
                    err.errLogMessage = $"Invalid token type. Param value authTokenType = {authTokenTypeVal} not supported";
                }

                
                GenericReq genericReq = new GenericReq();
                // The body is XML holding a GenericReq whose genericReqObject string carries the
                // serialized credential response. If the cast fails, partnerResponse is null and
                // is treated as empty input.
                genericReq = XMLHelper.ReadXml(inputMsg, genericReq) as GenericReq;
                string partnerResponse = genericReq?.genericReqObject;

                CheckCredentialResp partnerResponseObject = new CheckCredentialResp();
                string sessionGuid = string.Empty;
                string username = string.Empty;

                // On empty input the credential object stays the non-null empty instance created
                // above, so the checks below still run on it.
                if (string.IsNullOrEmpty(partnerResponse))
                {
                    err = new Error
                    {
                        errorCode = (int)ErrorCodes.logon_failed_code,
                        errLogMessage = "Input that should contain login response string is empty."
                    };
                }
                else
                {
                    // String equals should be optimal
                    partnerResponseObject = string.Equals(inputFormat, "json", StringComparison.OrdinalIgnoreCase) ? JsonDecoder.ReadJson(partnerResponse, partnerResponseObject) as CheckCredentialResp : XMLDecoder.ReadXml(partnerResponse, partnerResponseObject) as CheckCredentialResp;
                }
                
                if(partnerResponseObject != null)
                {
                    username = partnerResponseObject.userName; // Required for audit logging at the end of this method.
                    bool isInvalidUsername = string.IsNullOrEmpty(username);
                    bool isTokenEmpty = string.IsNullOrEmpty(partnerResponseObject.token);
                    // Both a missing token and a missing username set logon_failed_code; when both
                    // are missing, the token message is the one kept.
                    if(isTokenEmpty || isInvalidUsername)
                    {
                        err.errorCode = (int)ErrorCodes.logon_failed_code;
                    }
                    if(isTokenEmpty)
                    {
                        err.errLogMessage = "Token not present in provided request object.";
                    }
                    else if (isInvalidUsername)
                    {
                        err.errLogMessage = "User name not found in input request.";
                    }

                    // The session guid comes from the cache entry for the token, and an empty guid
                    // overrides any earlier code with no_session.
                    sessionGuid = Cache[partnerResponseObject.token].SessionGuid;
                    if (string.IsNullOrEmpty(sessionGuid))
                    {
                        err.errorCode = (int)ErrorCodes.no_session;
                        err.errLogMessage = "Session not found for specified login token.";
                    }
                }
                else
                {
                    err.errorCode = (int)ErrorCodes.json_deserialize_error;
                    err.errLogMessage = "Failed to deserialize provided input request";

                    // The raw input is logged only at Debug severity. The empty object created
                    // next lets the shared error path set errList and token on it.
                    Logger.Write(Severity.Debug, $"Input request: [{partnerResponse}]", nameof(LoginToWebClientUsingWebConsole));
                    partnerResponseObject = new CheckCredentialResp();
                }
                

                // Only these three site modes are accepted; any other value overwrites the error
                // with logon_failed_code.
                if(mode == (int)SiteMode.ECMS || mode == (int)SiteMode.BCMS || mode == (int)SiteMode.CMView)
                {
                    Logger.Write(Severity.Info, $"Request received for logging into site {mode} for user: [{partnerResponseObject.userName}]", nameof(LoginToWebClientUsingWebConsole));
                }
                else
                {
                    err.errorCode = (int)ErrorCodes.logon_failed_code;
                    err.errLogMessage = $"Invalid site mode. Param value mode = {mode} not supported";
                }
                // No error
                if(err == null || err.errorCode == 0)
                {
                    if (new _Login().LoginUsingWebConsoleToWebClient(partnerResponseObject, (SiteMode)mode, authTokenType, sessionGuid))
                    {
                        // Order matters: the incoming token goes into response.token before the
                        // encoded object's token field is replaced with the session guid.
                        response.token = partnerResponseObject.token;
                        partnerResponseObject.token = sessionGuid;
                    }
                    else
                    {
                        err.errorCode = (int)ErrorCodes.logon_failed_code;
                        err.errLogMessage = "Login using web console session failed.";
                        // The same list is assigned to both objects, so the failure is visible in
                        // the encoded object and in the outer response.
                        partnerResponseObject.errList = response.errList = new System.Collections.Generic.List<Error> { err };
                    }
                }                
                else
                {
                    // On the error path the token is blanked in both objects, and both share one
                    // error list.
                    partnerResponseObject.errList = new System.Collections.Generic.List<Error>();
                    partnerResponseObject.errList.Add(err);
                    partnerResponseObject.token = string.Empty;
                    response.token = string.Empty;
                    response.errList = partnerResponseObject.errList;
                }
                // The encoded credential object is attached whether the login succeeded or failed.
                response.genericRespObject = XMLEncoder.encode(partnerResponseObject);

                // errList is set only on the failure paths above, so a non-empty list means
                // failure, and its first entry is logged.
                if(response.errList != null && response.errList.Count > 0)
                {
                    Logger.Write(Severity.Error, $"Operation failed with error: [{response.errList[0].errLogMessage}]", nameof(LoginToWebClientUsingWebConsole));
                }
                else
                {
                    Logger.Write(Severity.Error, $"Login using web console session succeeded for user {username}. Input site mode = {mode}", nameof(LoginToWebClientUsingWebConsole));
                }
            }
            catch (Exception e)
            {
                Logger.Write(Severity.Error, e.ToString(), nameof(LoginToWebClientUsingWebConsole));
                // Any exception replaces the whole response: the token and the encoded object are
                // dropped, leaving only program_failed with the exception message.
                response = new GenericResp
                {
                    errList = new System.Collections.Generic.List<Error>
                    {
                        new Error
                        {
                            errorCode = (int)ErrorCodes.program_failed, 
                            errLogMessage = e.Message
                        }
                    }
                };
            }
            return Ok(response);
        }

        [HttpDelete("Sessions")]
        public IActionResult LogoffUsers([FromBody]LogoffUsersRequest req)
        {
            // The posted request is passed unchanged to SessionManager, and its result is
            // returned.
            var retVal = new SessionManager().LogoffUsers(req);
            return Ok(retVal);
        }

        [HttpGet("Session")]
        public IActionResult GetAuditedSessionsForUser([FromQuery] int userId)
        {
            // userId comes from the query string; if the parameter is missing, model binding
            // leaves it at 0.
            var retVal = new SessionManager().GetAuditedSessionsForUser(userId);
            return Ok(retVal);
        }

        [HttpGet("User/CanChangePassword")]
        public IActionResult CanChangePassword()
        {
            WebSessionInfo.GetLoggedInUserInfo(out _, out int userId, out _);
            // Uses the caller's own session guid and user id, not any request parameter.
            var retVal = new SessionManager().CanChangePassword(WebSessionInfo.SessionGuid, userId);
            return Ok(retVal);
        }
    }
}
