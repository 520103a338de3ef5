// Stand-in for the host's sign-in service: it signs the caller in from the X-User request header and
// checks nothing else. Never use it outside tests and the example.
using System.Security.Claims;
using System.Text.Encodings.Web;
using FENRENOR.Infrastructure.Identity;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace SignIn;

/// <summary>
/// X-User: "userName;firstName;lastName;role1,role2" (the parts after the user name may be left out).
/// A request without the header stays anonymous.
/// </summary>
public class HeaderSignInHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    public const string SchemeName = "Header";
    public const string HeaderName = "X-User";

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var value = Request.Headers[HeaderName].ToString();
        if (string.IsNullOrWhiteSpace(value))
        {
            return Task.FromResult(AuthenticateResult.NoResult());
        }

        var parts = value.Split(';').Select(p => p.Trim()).ToArray();
        var claims = new List<Claim> { new(CustomClaimsTypes.UserName, parts[0]) };
        if (parts.Length > 1 && parts[1].Length > 0) claims.Add(new(CustomClaimsTypes.FirstName, parts[1]));
        if (parts.Length > 2 && parts[2].Length > 0) claims.Add(new(CustomClaimsTypes.LastName, parts[2]));
        if (parts.Length > 3)
        {
            claims.AddRange(parts[3].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(role => new Claim(CustomClaimsTypes.Role, role)));
        }

        var principal = new ClaimsPrincipal(new ClaimsIdentity(claims, SchemeName));
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(principal, SchemeName)));
    }
}
