/*
 * Names a policy by the policy class's full type name, the same key under which policies are
 * registered.
 */
using System;
using Microsoft.AspNetCore.Authorization;

namespace FENRENOR.Infrastructure.Web.Authorization.Policies;

public class AuthorizePolicyAttribute : AuthorizeAttribute
{
    public AuthorizePolicyAttribute(Type policy)
        : base(policy.FullName ?? string.Empty)
    {
    }
}
