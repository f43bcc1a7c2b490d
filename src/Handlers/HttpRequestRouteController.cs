/*
 * Holds the service provider handed to its constructor and exposes it read-only.
 */
namespace GALLANIX.WebServer.Handlers
{
    public class HttpRequestRouteController
    {
        public IServiceProvider Services { get; }

        public HttpRequestRouteController(IServiceProvider services)
        {
            Services = services;
        }
    }
}
