/*
 * Two unit-basis strings, "m2" per square metre and "m" per metre.
 */
namespace BrasaVan.Sustainability.Contracts.Domain
{
    public static class AssemblyBasis
    {
        public const string PerM2 = "m2";
        public const string PerM = "m";
    }
}
