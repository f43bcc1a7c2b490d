/*
 * Enums and request and response wrappers of the API. The generic messages carry their payload as
 * a serialized string.
 */
using DM2ContentIndexingDataContract;

namespace ApiMsg
{
    public enum AuthTokenType
    {
        /// <summary>
        /// AddToken prefixes each token with this name, so tokens start with V1 or V2.
        /// </summary>
        V1 = 1,
        V2
    }

    public enum SiteMode
    {
        ECMS = 1,
        BCMS,
        CMView
    }

    public enum ErrorCodes
    {
        logon_failed_code = 1,
        no_session,
        json_deserialize_error,
        program_failed
    }

    public class GenericReq
    {
        public string genericReqObject { get; set; }
    }

    public class GenericResp
    {
        public string token { get; set; }
        public string genericRespObject { get; set; }
        public List<Error> errList { get; set; }
    }

    public class LogoffUsersRequest
    {
        public List<int> userIds { get; set; }
    }
}
