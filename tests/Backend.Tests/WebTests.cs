/*
 * Drives the web infrastructure through the in-memory test server. Backend builds one app per
 * test. It registers infrastructure services, header sign-in, this assembly's authorization
 * policies and controllers, and grants Accountant the Approve/Invoices permission. Then it inserts
 * an optional pipeline step ahead of authentication and maps an echo endpoint and a throwing
 * endpoint. The sign-in header value is split by semicolons into user name, first name, last name
 * and comma-separated roles. Tests cover permissions, principal data, claims, incoming request
 * logging, security headers, forwarded headers and lifetime logging.
 */
using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Claims;
using FENRENOR.Infrastructure.Application;
using FENRENOR.Infrastructure.Identity;
using FENRENOR.Infrastructure.Web;
using FENRENOR.Infrastructure.Web.Authorization;
using FENRENOR.Infrastructure.Web.Authorization.Policies;
using FENRENOR.Infrastructure.Web.Controller;
using FENRENOR.Infrastructure.Web.Middleware;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using SignIn;
using WellaTec.Logging;

namespace Backend.Tests;

public abstract class InvoicesPolicy : PolicyBase;

public class ApproveInvoicesPolicy : InvoicesPolicy
{
    /// <summary>
    /// The Accountant role is granted this same Action and Feature pair in Backend, which is what
    /// lets that role pass the policy.
    /// </summary>
    public static readonly PermissionRequirement Requirement = new() { Action = "Approve", Feature = "Invoices" };

    public ApproveInvoicesPolicy() => PermissionRequirement = Requirement;
}

public class InvoicesController : BaseController
{
    /// <summary>
    /// Joins every value the principal provider exposes with "|". The result goes out as a JSON
    /// string, which is why the tests read it with ReadFromJsonAsync&lt;string&gt;.
    /// </summary>
    [HttpGet]
    [AuthorizePolicy(typeof(ApproveInvoicesPolicy))]
    public IActionResult Get([FromServices] IPrincipalProvider principal) => Ok(string.Join("|",
        principal.UserName, principal.FirstName, principal.LastName, principal.FullName,
        string.Join(",", principal.Roles!), string.Join(",", principal.AllUserRoles!)));
}

public class IncomingLog : IIncomingCommunicationLogger, IIncomingCommunicationLogger<string>
{
    public List<string> Entries { get; } = new();

    public Task<long> LogRequest(string host, string method, string path, string queryString, string ip, string requestBody)
    {
        Entries.Add($"{host} {method} {path} {queryString} {ip} {requestBody}");
        // The id is the entry count just after adding the request line, so the first request
        // logged into a fresh log gets id 1.
        return Task.FromResult((long)Entries.Count);
    }

    public Task LogResponse(long id, string username, int statusCode, string responseBody, int durationMs)
    {
        // Duration is written only as whether it is non-negative, so expected lines end in True
        // regardless of timing.
        Entries.Add($"{id} {username} {statusCode} {responseBody} {durationMs >= 0}");
        return Task.CompletedTask;
    }

    /// <summary>
    /// The string form wraps the numeric id as "r" plus the number. Its LogResponse strips that
    /// first character and parses the rest, so both interfaces write identical lines.
    /// </summary>
    Task<string> IIncomingCommunicationLogger<string>.LogRequest(string host, string method, string path, string queryString, string ip, string requestBody) =>
        LogRequest(host, method, path, queryString, ip, requestBody).ContinueWith(id => $"r{id.Result}");

    public Task LogResponse(string id, string username, int statusCode, string responseBody, int durationMs) =>
        LogResponse(long.Parse(id[1..]), username, statusCode, responseBody, durationMs);
}

public class TestUser : User
{
}

/// <summary>
/// The smallest user and role store: it answers only the id and the name of a user.
/// </summary>
public class MinimalStore : DispatchProxy
{
    /// <summary>
    /// Serves as both user store and role store through DispatchProxy.Create. Only the user id and
    /// user name lookups answer, and every other call returns null.
    /// </summary>
    protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
    {
        "GetUserIdAsync" => Task.FromResult(((User)args![0]!).Id.ToString()),
        "GetUserNameAsync" => Task.FromResult(((User)args![0]!).UserName),
        _ => null
    };
}

public class WebTests
{
    private static async Task<WebApplication> Backend(IncomingLog? log = null, bool logIncoming = true, Action<WebApplication>? pipeline = null) =>
        await TestWeb.StartAsync(app =>
        {
            // With logIncoming false, the test that uses this flag expects no entries at all.
            app.Configuration["LogIncomingCommunication"] = logIncoming.ToString();
            // A request signed in as ACCOUNTANT also passes, so role names are matched regardless
            // of case.
            app.Services.GetRequiredService<IAuthorizationRepository>()
                .AddRolePermissionRequirements("Accountant", [new PermissionRequirement { Action = "Approve", Feature = "Invoices" }]);
            // The extra middleware runs before authentication, so error handling and request
            // logging wrap every endpoint.
            pipeline?.Invoke(app);
            app.UseAuthentication();
            app.UseAuthorization();
            app.MapControllers();
            app.MapPost("/echo", (HttpRequest request) => new StreamReader(request.Body).ReadToEndAsync());
            app.MapGet("/fail", string () => throw new InvalidOperationException("fail"));
        }, services =>
        {
            services.AddInfrastructureServices().AddInMemoryCache().AddAuthorizationPolicies(typeof(WebTests).Assembly);
            services.AddAuthentication(HeaderSignInHandler.SchemeName)
                .AddScheme<AuthenticationSchemeOptions, HeaderSignInHandler>(HeaderSignInHandler.SchemeName, null);
            services.AddControllers().AddApplicationPart(typeof(WebTests).Assembly);
            // The log is registered under both logger interfaces, so the plain and the string-id
            // middleware variants both find it.
            if (log != null) services.AddSingleton<IIncomingCommunicationLogger>(log).AddSingleton<IIncomingCommunicationLogger<string>>(log);
        }, testServer: true);

    private static HttpRequestMessage Get(string user, string? preferredRole = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/v1/invoices");
        request.Headers.Add(HeaderSignInHandler.HeaderName, user);
        if (preferredRole != null) request.Headers.Add(CustomHeaderTypes.PreferedRole, preferredRole);
        return request;
    }

    /// <summary>
    /// Writes "handled" for any exception. The status stays 500, as the logging test asserts.
    /// </summary>
    private static IApplicationBuilder HandleErrors(IApplicationBuilder app) =>
        app.UseExceptionHandler(errors => errors.Run(context => context.Response.WriteAsync("handled")));

    [Fact]
    public async Task PermissionPolicy_AllowsOnlyRolesHoldingThePermission()
    {
        await using var app = await Backend();
        var client = app.GetTestClient();

        // Clerk lacks the permission and the third user has no roles, so both get 403. A request
        // without a sign-in header gets 401.
        Assert.Equal(HttpStatusCode.OK, (await client.SendAsync(Get("ada;;;ACCOUNTANT"))).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.SendAsync(Get("bob;;;Clerk"))).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.SendAsync(Get("cem"))).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/v1/invoices")).StatusCode);
    }

    [Fact]
    public async Task PrincipalProvider_ReadsTheUserAndThePreferredRole()
    {
        await using var app = await Backend();
        var client = app.GetTestClient();

        var all = await (await client.SendAsync(Get("ada;Ada;Lovelace;Accountant,Auditor"))).Content.ReadFromJsonAsync<string>();
        var preferred = await (await client.SendAsync(Get("ada;Ada;Lovelace;Accountant,Auditor", "Auditor"))).Content.ReadFromJsonAsync<string>();
        var lacking = await (await client.SendAsync(Get("ada;Ada;;Accountant", "Auditor"))).Content.ReadFromJsonAsync<string>();

        // With no preferred role, Roles holds all of them. A held preferred role narrows Roles to
        // it, while AllUserRoles keeps both. A preferred role the user lacks leaves Roles empty. A
        // blank last name makes the full name the first name plus a trailing space.
        Assert.Equal("ada|Ada|Lovelace|Ada Lovelace|Accountant,Auditor|Accountant,Auditor", all);
        Assert.Equal("ada|Ada|Lovelace|Ada Lovelace|Auditor|Accountant,Auditor", preferred);
        Assert.Equal("ada|Ada||Ada ||Accountant", lacking);
    }

    [Fact]
    public async Task ClaimsPrincipalFactory_AddsTheNamesThatAreSet()
    {
        // Only the stores are supplied; the other manager dependencies are null.
        var users = new UserManager<User>(DispatchProxy.Create<IUserStore<User>, MinimalStore>(), null!, null!, null!, null!, null!, null!, null!, null!);
        var roles = new RoleManager<Role>(DispatchProxy.Create<IRoleStore<Role>, MinimalStore>(), null!, null!, null!, null!);
        var factory = new CustomClaimsPrincipalFactory(users, roles, Options.Create(new IdentityOptions()));

        // A whitespace-only last name counts as unset, so no LastName claim is added. The identity
        // name comes from the store's GetUserNameAsync.
        var principal = await factory.CreateAsync(new TestUser { Id = 7, UserName = "ada", FirstName = "Ada", LastName = " " });

        Assert.Equal("Ada", principal.FindFirstValue(CustomClaimsTypes.FirstName));
        Assert.Null(principal.FindFirst(CustomClaimsTypes.LastName));
        Assert.Equal("ada", principal.Identity!.Name);
    }

    [Fact]
    public async Task IncomingLogging_LogsRequestsAndResponses()
    {
        var log = new IncomingLog();
        // The handler wraps the logging middleware, so an exception passes through logging before
        // it is turned into "handled".
        await using var app = await Backend(log, pipeline: a => HandleErrors(a).UseIncomingCommunicationLogging());
        var client = app.GetTestClient();

        var echo = await client.PostAsync("/echo?id=4", new StringContent("hello"));
        // One byte over the 30,000-byte limit: the log records a placeholder, while the endpoint
        // still gets the full body.
        var big = await client.PostAsync("/echo", new StringContent(new string('x', 30_001)));
        await client.PostAsync("/echo", new FormUrlEncodedContent([new("a", "b")]));
        var failed = await client.GetAsync("/fail");

        Assert.Equal((HttpStatusCode.InternalServerError, "handled"), (failed.StatusCode, await failed.Content.ReadAsStringAsync()));
        Assert.Equal("hello", await echo.Content.ReadAsStringAsync());
        Assert.Equal(30_001, (await big.Content.ReadAsStringAsync()).Length);
        // The empty field between query and body is the IP. Id 1 in the next line is the count
        // that the first LogRequest returned.
        Assert.Equal("localhost POST /echo ?id=4  hello", log.Entries[0]);
        Assert.Equal("1  200 hello True", log.Entries[1]);
        Assert.Equal("localhost POST /echo   Ignored (larger than 30000 bytes)", log.Entries[2]);
        Assert.Equal("localhost POST /echo   Ignored FormContentType", log.Entries[4]);
        Assert.Equal(8, log.Entries.Count);
    }

    [Fact]
    public async Task IncomingLogging_PassesThroughWhenOffWithoutLoggerOrFiltered()
    {
        var log = new IncomingLog();
        // off and filtered share one log, so the final entry list also shows that the disabled app
        // wrote nothing.
        await using var off = await Backend(log, logIncoming: false, pipeline: a => a.UseIncomingCommunicationLogging());
        await using var noLogger = await Backend(pipeline: a => a.UseIncomingCommunicationLogging<string>());
        // Only requests that carry a log query parameter are logged.
        await using var filtered = await Backend(log, pipeline: a => HandleErrors(a).UseIncomingCommunicationLogging<string>(c => c.Request.Query.ContainsKey("log")));

        Assert.Equal("a", await (await off.GetTestClient().PostAsync("/echo", new StringContent("a"))).Content.ReadAsStringAsync());
        Assert.Equal("b", await (await noLogger.GetTestClient().PostAsync("/echo", new StringContent("b"))).Content.ReadAsStringAsync());
        Assert.Equal("c", await (await filtered.GetTestClient().PostAsync("/echo", new StringContent("c"))).Content.ReadAsStringAsync());
        await filtered.GetTestClient().SendAsync(Get("ada;;;Accountant").WithUri("/api/v1/invoices?log=1"));

        // The string-id logger returned "r1", which shows up parsed back as 1. The body is the
        // JSON-quoted principal string, whose full name is a single space.
        Assert.Equal(new[] { "localhost GET /api/v1/invoices ?log=1  ", "1 ada 200 \"ada||| |Accountant|Accountant\" True" }, log.Entries);
        // The filtered middleware still lets the exception reach the outer handler.
        Assert.Equal("handled", await (await filtered.GetTestClient().GetAsync("/fail?log=1")).Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task SecurityHeaders_AreSetOnEveryResponse()
    {
        var headers = new Dictionary<string, string> { ["X-Frame-Options"] = "DENY", ["X-Content-Type-Options"] = "nosniff" };
        await using var app = await Backend(pipeline: a => a.UseMiddleware<SecurityHeadersMiddleware>(headers));
        var client = app.GetTestClient();

        // The invoices call has no sign-in header and ends in 401, so the headers are expected on
        // rejected responses too.
        foreach (var response in new[] { await client.GetAsync("/api/v1/invoices"), await client.PostAsync("/echo", new StringContent("")) })
        {
            Assert.Equal("DENY", response.Headers.GetValues("X-Frame-Options").Single());
            Assert.Equal("nosniff", response.Headers.GetValues("X-Content-Type-Options").Single());
        }
    }

    [Fact]
    public async Task ForwardedHeaders_AreTakenFromAnyProxy()
    {
        // The variable exists only around AddForwardedHeaders, so that call sees it and the rest
        // of the process does not.
        Environment.SetEnvironmentVariable("ASPNETCORE_FORWARDEDHEADERS_ENABLED", "true");
        var services = new ServiceCollection().AddForwardedHeaders();
        Environment.SetEnvironmentVariable("ASPNETCORE_FORWARDEDHEADERS_ENABLED", null);
        await using var app = await TestWeb.StartAsync(a =>
        {
            a.UseForwardedHeaders();
            a.Run(c => c.Response.WriteAsync($"{c.Connection.RemoteIpAddress} {c.Request.Scheme}"));
        }, s => { foreach (var d in services) s.Add(d); }, testServer: true);

        // The remote address and scheme are expected to come from the forwarded headers, although
        // the test configures no known proxies.
        var context = await app.GetTestServer().SendAsync(c =>
        {
            c.Connection.RemoteIpAddress = IPAddress.Parse("10.9.8.7");
            c.Request.Headers["X-Forwarded-For"] = "203.0.113.5";
            c.Request.Headers["X-Forwarded-Proto"] = "https";
        });

        Assert.Equal("203.0.113.5 https", await new StreamReader(context.Response.Body).ReadToEndAsync());
    }

    [Fact]
    public async Task ApplicationLifetime_LogsStartAndStop()
    {
        var log = new RecordingLoggerProvider();
        // AddApplicationLifetime is registered next to the recording provider, so its lifecycle
        // messages land in Entries.
        var app = await TestWeb.StartAsync(_ => { }, s => log.AddTo(s).AddApplicationLifetime(), testServer: true);

        await app.StopAsync();

        Assert.Equal(TimeSpan.FromSeconds(45), app.Services.GetRequiredService<IOptions<HostOptions>>().Value.ShutdownTimeout);
        // Only messages starting with Application are compared, trimmed and in logging order.
        Assert.Equal(new[] { "Application started", "Application is stopping", "Application stopped" },
            log.Entries.Where(e => e.Message.StartsWith("Application")).Select(e => e.Message.Trim()));
    }
}

internal static class RequestExtensions
{
    /// <summary>
    /// Swaps only the URI, keeping the sign-in and role headers already on the request.
    /// </summary>
    public static HttpRequestMessage WithUri(this HttpRequestMessage request, string uri)
    {
        request.RequestUri = new Uri(uri, UriKind.Relative);
        return request;
    }
}
