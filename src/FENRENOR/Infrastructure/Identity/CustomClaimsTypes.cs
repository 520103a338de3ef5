/*
 * Claim type names kept as plain strings; the principal factory uses FirstName and LastName when
 * it adds name claims.
 */
namespace FENRENOR.Infrastructure.Identity
{
    public static class CustomClaimsTypes
    {
        public static readonly string FirstName = "FirstName";
        public static readonly string LastName = "LastName";
        public static readonly string UserName = "UserName";
        public static readonly string Role = "Role";
        public static readonly string PhoneNumber = "PhoneNumber";
        public static readonly string Email = "Email";
    }
}
