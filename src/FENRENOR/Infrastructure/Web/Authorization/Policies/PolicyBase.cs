/*
 * Base for policy classes: a subclass sets PermissionRequirement, and Configure then requires an
 * authenticated user plus that requirement.
 */
using Microsoft.AspNetCore.Authorization;

namespace FENRENOR.Infrastructure.Web.Authorization.Policies;

public abstract class PolicyBase : IPolicy
{
    public PermissionRequirement? PermissionRequirement { get; protected set; }

    public void Configure(AuthorizationPolicyBuilder policy)
    {
        policy.RequireAuthenticatedUser();
        policy.AddRequirements(PermissionRequirement);
    }
}
