/*
 * Grants a permission requirement when the user is authenticated and at least one of the user's
 * role claims maps, through the authorization repository, to a matching permission. Every other
 * case calls Fail.
 */
using Microsoft.AspNetCore.Authorization;
using FENRENOR.Infrastructure.Identity;

namespace FENRENOR.Infrastructure.Web.Authorization;

public class PermissionRequirementHandler : AuthorizationHandler<PermissionRequirement>
{
    private readonly IAuthorizationRepository _authorizationRepository;

    public PermissionRequirementHandler
    (
        IAuthorizationRepository authorizationRepository
    )
    {
        this._authorizationRepository = authorizationRepository;
    }

    protected override Task HandleRequirementAsync(
        AuthorizationHandlerContext context,
        PermissionRequirement requirement)
    {
        var user = context.User;

        if (user.Identity is {IsAuthenticated: true})
        {
            var roleClaims = user.FindAll(CustomClaimsTypes.Role).Select(x => x.Value).ToList();

            if (roleClaims.Any() &&
                _authorizationRepository.CheckPermission(roleClaims, requirement))
            {
                context.Succeed(requirement);
                return Task.CompletedTask;
            }
        }

        // Fail marks the whole authorization as failed, so another handler's success cannot
        // override it.
        context.Fail();
        return Task.CompletedTask;
    }
}
