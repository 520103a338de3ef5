/*
 * Exposes the current ClaimsPrincipal and the user's name parts, full name and role lists; every
 * member may be null.
 */
using System.Security.Claims;

namespace FENRENOR.Infrastructure.Identity;

public interface IPrincipalProvider
{
    ClaimsPrincipal? User { get; }
    string? UserName { get; }
    string? FirstName { get; }
    string? LastName { get; }
    List<string>? Roles { get; }
    List<string>? AllUserRoles { get; }
    string? FullName { get; }
}
