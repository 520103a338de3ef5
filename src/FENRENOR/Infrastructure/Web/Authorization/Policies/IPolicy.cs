/*
 * Contract for a type that configures an ASP.NET Core authorization policy builder.
 */
using Microsoft.AspNetCore.Authorization;

namespace FENRENOR.Infrastructure.Web.Authorization.Policies;

public interface IPolicy
{
    void Configure(AuthorizationPolicyBuilder policy);
}
