namespace FENRENOR.Infrastructure.Web.Middleware;

using global::FENRENOR.Infrastructure.Identity;
using global::WellaTec.Logging;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Puts the incoming communication logging middleware into a pipeline. The logger is taken from the
/// request's services; without one, requests pass straight through.
/// </summary>
public static class IncomingCommunicationLoggingMiddlewareExtensions
{
    public static IApplicationBuilder UseIncomingCommunicationLogging(this IApplicationBuilder app)
    {
        return app.Use(next =>
        {
            var middleware = new IncomingCommunicationLoggingMiddleware(next, app.ApplicationServices.GetRequiredService<IConfiguration>());
            return context => middleware.Invoke(context,
                context.RequestServices.GetService<IIncomingCommunicationLogger>(),
                context.RequestServices.GetRequiredService<IPrincipalProvider>());
        });
    }

    /// <summary>
    /// With a filter, only the requests it accepts are logged.
    /// </summary>
    public static IApplicationBuilder UseIncomingCommunicationLogging<T>(this IApplicationBuilder app, Func<HttpContext, bool>? filter = null)
    {
        return app.Use(next =>
        {
            var middleware = new IncomingCommunicationLoggingMiddleware<T>(next, app.ApplicationServices.GetRequiredService<IConfiguration>(), filter);
            return context => middleware.Invoke(context,
                context.RequestServices.GetService<IIncomingCommunicationLogger<T>>(),
                context.RequestServices.GetRequiredService<IPrincipalProvider>());
        });
    }
}
