/*
 * Shared web plumbing: a console logger and an abstract controller base that keeps the service
 * provider and reads typed query parameters. The base also acts as an action filter around its own
 * actions, turning a HandlerException into a bare status-code response.
 */
using GALLANIX.WebServer.Handlers;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace GALLANIX.WebServer
{
    public enum Severity
    {
        Debug,
        Info,
        Error
    }

    public static class Logger
    {
        public static void Write(Severity severity, string message, string method)
        {
            // The O format writes a round-trip local timestamp with its offset.
            Console.WriteLine($"{DateTime.Now:O} {severity} [{method}] {message}");
        }
    }

    public abstract class CVControllerBase : ControllerBase, IAsyncActionFilter
    {
        protected IServiceProvider Services { get; }

        protected CVControllerBase(IServiceProvider services)
        {
            Services = services;
        }

        protected T GetConvertParameter<T>(string name, T defaultValue, string callerName)
        {
            string value = Request.Query[name];
            // An absent parameter gives the default. A present one must convert: for example, "x"
            // asked for as int makes Convert.ChangeType throw FormatException.
            return value == null ? defaultValue : (T)Convert.ChangeType(value, typeof(T));
        }

        // A HandlerException thrown by an action answers with its status code.
        async Task IAsyncActionFilter.OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            // The action runs first. Any other exception is left to the rest of the pipeline, and
            // marking this one handled stops it from propagating further.
            var executed = await next();
            if (executed.Exception is HandlerException e)
            {
                executed.Result = new StatusCodeResult((int)e.StatusCode);
                executed.ExceptionHandled = true;
            }
        }
    }
}
