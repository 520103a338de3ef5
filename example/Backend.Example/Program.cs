// A short back-end hosting the library: sign-in through the header stand-in, one permission policy,
// incoming communication logged through ILogService.
using FENRENOR.Infrastructure.Application;
using FENRENOR.Infrastructure.Identity;
using FENRENOR.Infrastructure.Web;
using FENRENOR.Infrastructure.Web.Authorization;
using FENRENOR.Infrastructure.Web.Authorization.Policies;
using FENRENOR.Infrastructure.Web.Controller;
using FENRENOR.Infrastructure.Web.Middleware;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Mvc;
using PegasusLoggingService.Business.Abstract;
using PegasusLoggingService.Business.Data;
using SignIn;
using WellaTec.Logging;

// Builds the example host: services are registered first, then the Manager role is granted the
// Read/Orders requirement on the built provider. Requests then pass, in this order, through
// forwarded-header handling, two fixed security headers, communication logging, authentication and
// authorization before reaching the controllers. OrdersController's single GET requires
// ReadOrdersPolicy and returns the signed-in user's name, full name and roles.
var builder = WebApplication.CreateBuilder(args);

// An open generic registration, so ILogService<IncomingCommunicationLogger> resolves to
// LogService<IncomingCommunicationLogger> without a registration per type.
builder.Services.AddSingleton(typeof(ILogService<>), typeof(LogService<>));
builder.Services.AddInfrastructureServices()
    .AddInMemoryCache()
    .AddAuthorizationPolicies(typeof(ReadOrdersPolicy).Assembly)
    .AddApplicationLifetime()
    .AddForwardedHeaders();
builder.Services.AddScoped<IIncomingCommunicationLogger, IncomingCommunicationLogger>();
builder.Services.AddAuthentication(HeaderSignInHandler.SchemeName)
    .AddScheme<AuthenticationSchemeOptions, HeaderSignInHandler>(HeaderSignInHandler.SchemeName, null);
builder.Services.AddControllers();

var app = builder.Build();

// Needs the built provider, so it comes after Build; the static Requirement passed here is the
// same object that ReadOrdersPolicy sets as its PermissionRequirement.
app.Services.GetRequiredService<IAuthorizationRepository>()
    .AddRolePermissionRequirements("Manager", [ReadOrdersPolicy.Requirement]);

// Runs first so that every later step sees the client address and scheme taken from the forwarded
// headers.
app.UseForwardedHeaders();
app.UseMiddleware<SecurityHeadersMiddleware>(new Dictionary<string, string>
{
    ["X-Content-Type-Options"] = "nosniff",
    ["X-Frame-Options"] = "DENY"
});
app.UseIncomingCommunicationLogging();
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();

app.Run();

public class ReadOrdersPolicy : PolicyBase
{
    public static readonly PermissionRequirement Requirement = new() { Action = "Read", Feature = "Orders" };

    public ReadOrdersPolicy() => PermissionRequirement = Requirement;
}

public class OrdersController : BaseController
{
    [HttpGet]
    [AuthorizePolicy(typeof(ReadOrdersPolicy))]
    public IActionResult Get([FromServices] IPrincipalProvider principal) =>
        Ok(new { principal.UserName, principal.FullName, principal.Roles });
}

/// <summary>
/// Writes each incoming request and its response through ILogService.
/// </summary>
public class IncomingCommunicationLogger(ILogService<IncomingCommunicationLogger> logService) : IIncomingCommunicationLogger
{
    /// <summary>
    /// Static so that ids keep rising across the scoped instances created for each request; the
    /// first request gets 1.
    /// </summary>
    private static long _lastId;

    public Task<long> LogRequest(string host, string method, string path, string queryString, string ip, string requestBody)
    {
        // Atomic because concurrent requests increment the same shared counter.
        var id = Interlocked.Increment(ref _lastId);
        logService.LogInformation($"Request {id}: {method} {host}{path}{queryString} from {ip}", LogParameter.Custom("body", requestBody));
        return Task.FromResult(id);
    }

    public Task LogResponse(long id, string username, int statusCode, string responseBody, int durationMs)
    {
        logService.LogInformation($"Response {id}: {statusCode} to {username} in {durationMs} ms", LogParameter.Custom("body", responseBody));
        return Task.CompletedTask;
    }
}
