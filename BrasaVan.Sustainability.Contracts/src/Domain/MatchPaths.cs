/*
 * Labels for how a match was reached; each value equals its constant's name, so logs and stored
 * values read the same.
 */
namespace BrasaVan.Sustainability.Contracts.Domain
{
    public static class MatchPaths
    {
        public const string Ranked = "Ranked";
        public const string AiChosen = "AiChosen";
        public const string Cache = "Cache";
        public const string UserValue = "UserValue";
        public const string Fallback = "Fallback";
        public const string Unresolved = "Unresolved";
    }
}
