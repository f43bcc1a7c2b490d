/*
 * Keeps login tokens in memory as a list of entries that this class never removes. Ending a token
 * sets its LogoutTime, so the list also records past sessions. Lookups by token see live entries
 * only.
 */
using System.Text.Json.Serialization;
using ApiMsg;

namespace GALLANIX.WebServer.Services
{
    public class AuthenticationInfo
    {
        /// <summary>
        /// Left out of JSON, so session listings do not reveal tokens.
        /// </summary>
        [JsonIgnore]
        public string Token { get; set; }
        public string SessionGuid { get; set; }
        public int UserId { get; set; }
        public string UserName { get; set; }
        public SiteMode? SiteMode { get; set; }
        public DateTime LoginTime { get; set; }
        public DateTime? LogoutTime { get; set; }
    }

    public interface IAuthenticationCacheService
    {
        AuthenticationInfo this[string token] { get; }
        List<AuthenticationInfo> Entries { get; }
        void Add(AuthenticationInfo entry);
        int RemoveAuthentication(int userId, string sessionGuid, List<string> excludedSessionGuids);
    }

    public class AuthenticationCacheService : IAuthenticationCacheService
    {
        public List<AuthenticationInfo> Entries { get; } = new List<AuthenticationInfo>();

        /// <summary>
        /// Scans for the first live entry with this token. An unknown, null or ended token gives a
        /// new empty entry with SessionGuid null and UserId 0, never null.
        /// </summary>
        public AuthenticationInfo this[string token] => Entries.Find(e => e.Token == token && e.LogoutTime == null) ?? new AuthenticationInfo();

        public void Add(AuthenticationInfo entry)
        {
            Entries.Add(entry);
        }

        // Ends the user's live entries (of sessionGuid only, when given) but those of the excluded sessions.
        public int RemoveAuthentication(int userId, string sessionGuid, List<string> excludedSessionGuids)
        {
            // Example: if user 1 is live in sessions A and B, RemoveAuthentication(1, null, [A])
            // ends only B and returns 1.
            var ended = Entries.FindAll(e => e.UserId == userId && e.LogoutTime == null
                && (sessionGuid == null || e.SessionGuid == sessionGuid) && !excludedSessionGuids.Contains(e.SessionGuid));
            ended.ForEach(e => e.LogoutTime = DateTime.Now);
            return ended.Count;
        }
    }
}
