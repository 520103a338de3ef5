/*
 * Names one custom header, spelled exactly as it appears here.
 */
namespace FENRENOR.Infrastructure.Identity
{
    public static class CustomHeaderTypes
    {
        public static readonly string PreferedRole = "PreferedRole";
    }
}
