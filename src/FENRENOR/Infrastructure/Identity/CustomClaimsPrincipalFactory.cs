/*
 * Extends Identity's principal creation so the principal also carries FirstName and LastName
 * claims from the user record, alongside the claims the base factory already adds.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Options;
using System.Security.Claims;
using System.Threading.Tasks;

namespace FENRENOR.Infrastructure.Identity
{
    public class CustomClaimsPrincipalFactory : UserClaimsPrincipalFactory<User, Role>
    {
        public CustomClaimsPrincipalFactory(UserManager<User> userManager, RoleManager<Role> roleManager, IOptions<IdentityOptions> optionsAccessor) : base(userManager, roleManager, optionsAccessor)
        {

        }

        public override async Task<ClaimsPrincipal> CreateAsync(User user)
        {
            var principal = await base.CreateAsync(user);

            // Names that are null, empty or only whitespace add no claim, and the null-conditional
            // skips the add when the identity is null.
            if (!string.IsNullOrWhiteSpace(user.FirstName))
                ((ClaimsIdentity)principal.Identity)?.AddClaims(new[] { new Claim(CustomClaimsTypes.FirstName, user.FirstName) });
            if (!string.IsNullOrWhiteSpace(user.LastName))
                ((ClaimsIdentity)principal.Identity)?.AddClaims(new[] { new Claim(CustomClaimsTypes.LastName, user.LastName) });

            return principal;
        }
    }
}
