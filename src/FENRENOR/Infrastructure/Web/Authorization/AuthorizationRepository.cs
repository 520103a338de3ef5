/*
 * Keeps each role's permission list in the memory cache under the lower-cased role name. It
 * answers whether a role, or any of several roles, grants a given action on a feature.
 */
using FENRENOR.Infrastructure.Caching;

namespace FENRENOR.Infrastructure.Web.Authorization;

public class AuthorizationRepository : IAuthorizationRepository
{
    private readonly IMemoryCacheExtended _memoryCache;

    public AuthorizationRepository
    (
        IMemoryCacheExtended memoryCache
    )
    {
        _memoryCache = memoryCache;
    }

    public void AddRolePermissionRequirements(string roleName, List<PermissionRequirement> list)
    {
        // Lower-casing the key on both store and lookup makes role names case-insensitive.
        this._memoryCache.Set(roleName.ToLower(), list);
    }

    public bool CheckPermission(string roleName, PermissionRequirement requirement)
    {
        // A role with no cached list grants nothing.
        if (!_memoryCache.TryGetValue(roleName.ToLower(), out List<PermissionRequirement>? list))
        {
            return false;
        }

        return list.Any(item => requirement.Action == item.Action && requirement.Feature == item.Feature);
    }

    public bool CheckPermission(IEnumerable<string> roleNameList, PermissionRequirement requirement)
    {
        // The check stops at the first role that grants the requirement.
        return roleNameList.Any(roleName => CheckPermission(roleName, requirement));
    }
}
