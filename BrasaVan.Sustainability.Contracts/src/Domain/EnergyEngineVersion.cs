/*
 * Explicit values 1 and 2, so the default value 0 matches neither member.
 */
namespace BrasaVan.Sustainability.Contracts.Domain
{
    public enum EnergyEngineVersion
    {
        V1 = 1,
        V2 = 2
    }
}
