/*
 * An exception carrying the HTTP status that the base controller's filter answers with. Its
 * message reads, for example, "Login failed: BadRequest".
 */
using System.Net;

namespace GALLANIX.WebServer.Handlers
{
    public class HandlerException : Exception
    {
        public HttpStatusCode StatusCode { get; }

        public HandlerException(HttpStatusCode statusCode, string method) : base($"{method} failed: {statusCode}")
        {
            StatusCode = statusCode;
        }
    }
}
