/*
 * An authorization requirement naming an action and a feature; both must match exactly, case
 * included.
 */
using Microsoft.AspNetCore.Authorization;

namespace FENRENOR.Infrastructure.Web.Authorization;

public class PermissionRequirement : IAuthorizationRequirement
{
    public string Action { get; set; }
    public string Feature { get; set; }
}
