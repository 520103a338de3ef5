/*
 * Middleware that sets a fixed set of response headers on every request before passing it on;
 * assigning through the indexer overwrites any header of the same name.
 */
namespace FENRENOR.Infrastructure.Web.Middleware;

using Microsoft.AspNetCore.Http;
using System.Collections.Generic;
using System.Threading.Tasks;

public class SecurityHeadersMiddleware
{
    private readonly Dictionary<string, string> _headers;
    private readonly RequestDelegate _next;

    public SecurityHeadersMiddleware(RequestDelegate next, Dictionary<string, string> headers)
    {
        _next = next;
        _headers = headers;
    }

    public async Task Invoke(HttpContext context)
    {
        foreach (var (key, value) in _headers)
        {
            context.Response.Headers[key] = value;
        }

        await _next(context);
    }
}
