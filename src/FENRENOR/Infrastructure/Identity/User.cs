/*
 * An Identity user keyed by int, with optional first and last names.
 */
using Microsoft.AspNetCore.Identity;

namespace FENRENOR.Infrastructure.Identity;

public abstract class User : IdentityUser<int>
{
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
}
