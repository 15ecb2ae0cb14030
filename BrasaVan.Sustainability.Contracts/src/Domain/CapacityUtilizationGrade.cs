/*
 * Nine grades in declared order from 0 to 8, so numeric comparison follows the scale from
 * underused to Critical.
 */
namespace BrasaVan.Sustainability.Contracts.Domain
{
    public enum CapacityUtilizationGrade
    {
        SeverelyUnderutilised,
        VeryUnderutilised,
        Underutilised,
        SlightlyUnderutilised,
        ApproachingOptimal,
        Optimal,
        ApproachingLimit,
        Overstressed,
        Critical
    }
}
