/*
 * Holds CORS settings: whether any origin is allowed, or which origins are.
 */
namespace FENRENOR.Infrastructure.Web;

public class CorsOptions
{
    public bool AllowAnyOrigin { get; set; }
    public string[] AllowedOrigins { get; set; }
}
