/*
 * Starts at 0, so an unset value reads as HeatPump.
 */
namespace BrasaVan.Sustainability.Contracts.Domain
{
    public enum HeatingSystem
    {
        HeatPump,
        DistrictHeating,
        DirectElectric
    }
}
