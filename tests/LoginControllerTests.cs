/*
 * Integration tests that start the app in memory and drive its endpoints over HTTP, sending an
 * Authtoken header. They cover login, logout, token renewal, ending sessions, the session audit,
 * password-change checks and the web-console to web-client login. They rely on configured users
 * admin with id 1 and operator with id 2, each with the password of its name plus -password.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using ApiMsg;
using DM2ContentIndexingDataContract;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace WebServer.Tests
{
    public class LoginControllerTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own app and an empty
        /// cache.
        /// </summary>
        readonly HttpClient client = new WebApplicationFactory<Program>().CreateClient();

        async Task<CheckCredentialResp> Login(string username, string password)
        {
            var response = await client.PostAsJsonAsync("/Login", new CheckCredentialReq { username = username, password = password });
            // Reads the body as a response whatever the status code.
            return await response.Content.ReadFromJsonAsync<CheckCredentialResp>();
        }

        async Task<string> Token(string username) => (await Login(username, username + "-password")).token;

        async Task<string> Call(string method, string url, string token, object body = null)
        {
            var request = new HttpRequestMessage(new HttpMethod(method), url) { Content = body == null ? null : JsonContent.Create(body) };
            request.Headers.Add("Authtoken", token);
            // Returns the raw body, so results are compared as text such as "true" or "1".
            return await (await client.SendAsync(request)).Content.ReadAsStringAsync();
        }

        Task<string> IsValid(string token) => Call("GET", "/IsSessionValid", token);

        [Fact]
        public async Task LoginGivesATokenThatIsSessionValidAccepts()
        {
            var resp = await Login("admin", "admin-password");
            Assert.Equal(("admin", 1), (resp.userName, resp.userId));
            Assert.StartsWith("V2", resp.token);
            // An unknown token with a valid prefix is still rejected.
            Assert.Equal(("true", "false"), (await IsValid(resp.token), await IsValid("V2unknown")));
        }

        [Fact]
        public async Task LoginRefusesAWrongPasswordAnUnknownUserAndAnEmptyUsername()
        {
            // A wrong password for a known user and an unknown user with no password fail alike:
            // no token and exactly one logon error.
            foreach (var resp in new[] { await Login("admin", "operator-password"), await Login("nobody", null) })
            {
                Assert.Null(resp.token);
                Assert.Equal((int)ErrorCodes.logon_failed_code, Assert.Single(resp.errList).errorCode);
            }
            // A blank user name is expected to be refused with 400, not answered with a logon
            // error.
            var response = await client.PostAsJsonAsync("/Login", new CheckCredentialReq { username = " " });
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        }

        [Fact]
        public async Task LogoutEndsTheSession()
        {
            string token = await Token("admin");
            Assert.Equal("true", await Call("POST", "/Logout", token));
            // The second logout finds no live entry for the token and answers false.
            Assert.Equal(("false", "false"), (await IsValid(token), await Call("POST", "/Logout", token)));
        }

        [Fact]
        public async Task UserSessionsEndsTheCallersOtherSessionsOnly()
        {
            // Each login opens its own session, so admin holds two.
            string current = await Token("admin"), other = await Token("admin"), operatorToken = await Token("operator");
            // Only the other admin session ends, hence 1. The calling session and the operator's
            // session stay live.
            Assert.Equal("1", await Call("DELETE", "/UserSessions", current));
            Assert.Equal(("true", "false", "true"), (await IsValid(current), await IsValid(other), await IsValid(operatorToken)));
        }

        [Fact]
        public async Task RenewLoginTokenReplacesALiveTokenOnly()
        {
            string token = await Token("operator");
            var renew = new RenewSessionReq { token = token };
            // Renewal takes the token from the body, so no header token is sent.
            var renewed = JsonSerializer.Deserialize<CheckCredentialResp>(await Call("POST", "/RenewLoginToken", null, renew));
            Assert.Equal(("operator", 2), (renewed.userName, renewed.userId));
            Assert.Equal(("false", "true"), (await IsValid(token), await IsValid(renewed.token)));

            // The first renewal ended the old token, so reusing it finds no session.
            var again = JsonSerializer.Deserialize<CheckCredentialResp>(await Call("POST", "/RenewLoginToken", null, renew));
            Assert.Equal((int)ErrorCodes.no_session, Assert.Single(again.errList).errorCode);
        }

        [Fact]
        public async Task SessionsEndsEveryTokenOfTheUsers()
        {
            string admin = await Token("admin"), operatorToken = await Token("operator");
            // Ends every token of user 2 and reports that one ended.
            Assert.Equal("1", await Call("DELETE", "/Sessions", null, new LogoffUsersRequest { userIds = new List<int> { 2 } }));
            Assert.Equal(("true", "false"), (await IsValid(admin), await IsValid(operatorToken)));
        }

        [Fact]
        public async Task SessionListsTheUsersSessionsOldestFirstWithoutTokens()
        {
            string first = await Token("admin");
            await Call("POST", "/Logout", first);
            await Token("admin");
            await Token("operator");
            string audit = await Call("GET", "/Session?userId=1", null);
            // The ended admin login comes first with a logoutTime, and the live one second with
            // null. The operator's entry is not listed.
            var sessions = JsonDocument.Parse(audit).RootElement.EnumerateArray().Select(s => s.GetProperty("logoutTime").ValueKind);
            Assert.Equal(new[] { JsonValueKind.String, JsonValueKind.Null }, sessions);
            // The ended token must not appear anywhere in the listing.
            Assert.DoesNotContain(first, audit);
        }

        [Fact]
        public async Task CanChangePasswordOnlyWithALiveSession()
        {
            string token = await Token("admin");
            // A live admin session may change its password. After logout, the same token may not.
            Assert.Equal("true", await Call("GET", "/User/CanChangePassword", token));
            await Call("POST", "/Logout", token);
            Assert.Equal("false", await Call("GET", "/User/CanChangePassword", token));
        }

        async Task<GenericResp> LoginToWebClient(string query, string genericReqObject)
        {
            // The XML document travels as a JSON string, and its genericReqObject holds the
            // console login serialized as JSON.
            string body = $"<GenericReq><genericReqObject>{genericReqObject}</genericReqObject></GenericReq>";
            return JsonSerializer.Deserialize<GenericResp>(await Call("POST", "/LoginToWebClientUsingWebConsole" + query, null, body));
        }

        [Fact]
        public async Task LoginToWebClientUsingWebConsoleGivesATokenInTheSameSession()
        {
            var login = await Login("admin", "admin-password");
            // mode=2 and authTokenType=1 ask for a V1 token.
            string token = (await LoginToWebClient("?mode=2&authTokenType=1", JsonSerializer.Serialize(login))).token;
            Assert.StartsWith("V1", token);
            Assert.Equal("true", await IsValid(token));
            await Call("POST", "/Logout", login.token);
            // Logging out the console token ends the web-client token too, since both share one
            // session.
            Assert.Equal("false", await IsValid(token));
        }

        [Fact]
        public async Task LoginToWebClientUsingWebConsoleRefusesAMissingModeAnotherUserAndInputThatDoesNotParse()
        {
            var login = await Login("admin", "admin-password");
            var noMode = await LoginToWebClient("", JsonSerializer.Serialize(login));
            // Without a mode, the answer has an empty token and a site-mode message.
            Assert.Equal("", noMode.token);
            Assert.Contains("Invalid site mode", noMode.genericRespObject);

            login.userName = "operator";
            var otherUser = await LoginToWebClient("?mode=1", JsonSerializer.Serialize(login));
            // The console token belongs to admin, so naming operator fails as a logon error.
            Assert.Equal((int)ErrorCodes.logon_failed_code, Assert.Single(otherUser.errList).errorCode);

            var unparsed = await LoginToWebClient("?mode=1", "not json");
            // Inner JSON that does not parse yields the json_deserialize_error code inside the XML
            // payload.
            Assert.Contains($"<errorCode>{(int)ErrorCodes.json_deserialize_error}</errorCode>", unparsed.genericRespObject);
            // A mode that is not a number gives exactly one error, whose message must not include
            // " at ", as stack trace lines would.
            Assert.DoesNotContain(" at ", Assert.Single((await LoginToWebClient("?mode=x", "")).errList).errLogMessage);
        }
    }
}
