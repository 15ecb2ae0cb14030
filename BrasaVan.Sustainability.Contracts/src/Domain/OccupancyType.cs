/*
 * Numbered from 1, so the default value 0 matches no member.
 */
namespace BrasaVan.Sustainability.Contracts.Domain
{
    public enum OccupancyType
    {
        Residential = 1,
        Office = 2,
        Retail = 3
    }
}
