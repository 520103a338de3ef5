/*
 * Exposes the signed-in user of the current HTTP request and that user's name and role claims.
 * Each property reads the request again through the injected accessor, so no value is cached
 * between requests. Roles narrows the role claims to the one named in a custom request header when
 * that header is present.
 */
using Microsoft.AspNetCore.Http;
using System.Security.Claims;

namespace FENRENOR.Infrastructure.Identity;


public class PrincipalProvider : IPrincipalProvider
{
    private readonly IHttpContextAccessor _httpContextAccessor;

    public PrincipalProvider(IHttpContextAccessor httpContextAccessor)
    {
        _httpContextAccessor = httpContextAccessor;
    }

    private string PreferredRole
    {
        get
        {
            // Header names are matched ignoring case; with no HTTP context or no matching header
            // the result is null or empty, which Roles treats alike.
            var preferredRoleHeader = _httpContextAccessor.HttpContext?.Request.Headers.FirstOrDefault(a => String.Equals(a.Key, CustomHeaderTypes.PreferedRole, StringComparison.InvariantCultureIgnoreCase)).Value;
            return preferredRoleHeader?.ToString();
        }
    }
    private List<string> UserRoles
    {
        get
        {
            // Lists every role claim in claim order, duplicates included.
            return this.User?.Claims.Where(x => x.Type == CustomClaimsTypes.Role).Select(x => x.Value).ToList();
        }
    }

    public ClaimsPrincipal? User { get => _httpContextAccessor.HttpContext?.User; }

    public string? UserName
    {
        get
        {
            return this.User?.Claims.FirstOrDefault(c => c.Type == CustomClaimsTypes.UserName)?.Value;
        }
    }
    public string? FirstName
    {
        get
        {
            return this.User?.Claims.FirstOrDefault(c => c.Type == CustomClaimsTypes.FirstName)?.Value;
        }
    }
    public string? LastName
    {
        get
        {
            return this.User?.Claims.FirstOrDefault(c => c.Type == CustomClaimsTypes.LastName)?.Value;
        }
    }

    //we only send the preferred role if it is given in the request header. Otherwise we send all user roles
    public List<string>? Roles
    {
        get
        {
            // Matching is exact and case-sensitive: roles Admin and Viewer with header Viewer give
            // [Viewer], with header Owner an empty list.
            if (String.IsNullOrEmpty(PreferredRole))
                //return all user roles
                return UserRoles;
            else
                //return only the user roles matching the preferred role
                return UserRoles!.Where(r => r == PreferredRole).ToList();
        }
    }

    public List<string>? AllUserRoles
    {
        get
        {
            return UserRoles;
        }
    }
    public string? FullName
    {
        get
        {
            // Null names concatenate as empty strings, so only a first name A gives "A " and no
            // names give a single space.
            return FirstName + " " + LastName;
        }
    }
}
