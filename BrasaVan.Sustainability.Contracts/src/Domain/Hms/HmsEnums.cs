/*
 * Enumerations used under the Hms namespace, covering basis, building category, coverage, heating
 * source, scope class, stage and stage basis. Each enum starts at 0 with its first member, so a
 * field left unset reads as that member, for example Present for coverage or Unknown for scope
 * class.
 */
namespace BrasaVan.Sustainability.Contracts.Domain.Hms
{
    public enum HmsB6Basis
    {
        HmsAverages,
        ComputedEnergy
    }

    public enum HmsBuildingCategory
    {
        ResidentialHousing,
        MultiFamilyHousing,
        RowHouseOrDuplex,
        SmallCommercial,
        OfficeOrSchool,
        RetailCentreOrHotel,
        PublicBuilding
    }

    public enum HmsCoverageStatus
    {
        Present,
        Defaulted,
        Missing,
        NotRequired,
        /// <summary>The building's total row, not a part of its own.</summary>
        GrandTotal
    }

    public enum HmsHeatingSource
    {
        DistrictHeating,
        ElectricHeating
    }

    public enum HmsScopeClass
    {
        Unknown,
        Class1,
        Class2,
        Class3
    }

    /// <summary>
    /// Stages are declared in sequence, so sorting by value orders them from A1A3 to D.
    /// </summary>
    public enum HmsStage
    {
        A1A3,
        A4,
        A5,
        B4,
        B6,
        C1,
        C2,
        C3,
        C4,
        D
    }

    public enum HmsStageBasis
    {
        Measured,
        HmsDefault,
        Derived,
        NotAvailable
    }
}
