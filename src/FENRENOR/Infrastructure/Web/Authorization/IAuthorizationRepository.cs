/*
 * Maps role names to permission requirements and checks a requirement against one role or a list
 * of roles.
 */
namespace FENRENOR.Infrastructure.Web.Authorization;

public interface IAuthorizationRepository
{
    void AddRolePermissionRequirements(string roleName, List<PermissionRequirement> list);
    bool CheckPermission(string roleName, PermissionRequirement requirement);
    bool CheckPermission(IEnumerable<string> roleNameList, PermissionRequirement requirement);
}
