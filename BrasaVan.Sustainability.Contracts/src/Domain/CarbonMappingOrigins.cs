/*
 * Lowercase string tags for carbon mapping origins; matching them depends on exact string
 * equality.
 */
namespace BrasaVan.Sustainability.Contracts.Domain
{
    public static class CarbonMappingOrigins
    {
        public const string Ai = "ai";
        public const string Browse = "browse";
        public const string Manual = "manual";
        public const string Auto = "auto";
        public const string Unknown = "unknown";
    }
}
