/*
 * Extends the ASP.NET Core cookie policy options with an IsEnabled switch.
 */
namespace FENRENOR.Infrastructure.Web;

public class CookiePolicyOptions : Microsoft.AspNetCore.Builder.CookiePolicyOptions
{
    public bool IsEnabled { get; set; }
}
