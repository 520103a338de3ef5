/*
 * Abstract Identity role keyed by int, overriding the base properties as plain auto-properties.
 */
using Microsoft.AspNetCore.Identity;

namespace FENRENOR.Infrastructure.Identity;

public abstract class Role : IdentityRole<int>
{
    public override int Id { get; set; }
    public override string Name { get; set; }
    public override string NormalizedName { get; set; }
    public override string ConcurrencyStamp { get; set; }
}
