/*
 * Numbered from 1, so the default value 0 matches no member.
 */
namespace BrasaVan.Sustainability.Contracts.Domain
{
    public enum VentilationStrategy
    {
        Natural = 1,
        MechanicalExtract = 2,
        Mvhr = 3,
        PassiveHouseMvhr = 4
    }
}
