/*
 * The global alias lets every file refer to this namespace as DM2ContentIndexingMsg. Its types are
 * bodies for credential checks and session renewal, plus the errors listed in errList.
 */
global using DM2ContentIndexingMsg = DM2ContentIndexingDataContract;

namespace DM2ContentIndexingDataContract
{
    public enum AutoLoginType
    {
        Unknown
    }

    public class AutoLogin
    {
        public AutoLoginType autoLoginType { get; set; }
    }

    public class CheckCredentialReq
    {
        public string username { get; set; }
        public string password { get; set; }
        public AutoLogin autoLogin { get; set; }
    }

    public class CheckCredentialResp
    {
        public string userName { get; set; }
        public int userId { get; set; }
        public string token { get; set; }
        /// <summary>
        /// AuthenticationCore and SessionManager set only this list on failure, and leave it null
        /// on success.
        /// </summary>
        public List<Error> errList { get; set; }
    }

    public class Error
    {
        public int errorCode { get; set; }
        public string errLogMessage { get; set; }
    }

    public class RenewSessionReq
    {
        public string token { get; set; }
    }
}
