/*
 * Shapes the two V1 results a caller can receive, an analysis response and an error response, and
 * their Success defaults differ (true and false), so a newly built object already reports its
 * outcome. An AnalyzeResponse nests a project echo, a list of per-element results each holding an
 * ElementMetricsDto, a SummaryDto of totals, a string-keyed map of CategoryBreakdownDto entries
 * and a list of log lines. An ErrorResponse holds ErrorDto entries plus a request id. The classes
 * hold only properties and defaults, and no figure is computed here.
 */
using System.Collections.Generic;

namespace BrasaVan.Sustainability.Contracts.Api.V1
{
    public class AnalyzeResponse
    {
        public bool Success { get; set; } = true;
        public ProjectEchoDto Project { get; set; }
        /// <summary>
        /// Collection properties start as empty instances instead of null, so a caller can add to
        /// them at once; a setter can still replace them with null.
        /// </summary>
        public List<ElementResultDto> Elements { get; set; } = new List<ElementResultDto>();
        public SummaryDto Summary { get; set; }
        public Dictionary<string, CategoryBreakdownDto> CategoryBreakdown { get; set; } = new Dictionary<string, CategoryBreakdownDto>();
        public List<string> CalculationLog { get; set; } = new List<string>();
    }

    public class ProjectEchoDto
    {
        public string Name { get; set; }
        public string ClientName { get; set; }
        public string Region { get; set; }
        public int BuildingLifetimeYears { get; set; }
        public double CarbonPriceEurPerTco2 { get; set; }
        public double ElectricityPrice { get; set; }
        public bool ClimateSubstituted { get; set; }
        public string ClimateRequestedCity { get; set; }
        /// <summary>
        /// Typed with the Domain EnergyDisclosure class, so this response DTO depends on the Domain
        /// namespace and not only on primitives.
        /// </summary>
        public Domain.EnergyDisclosure EnergyDisclosure { get; set; }
        /// <summary>
        /// Both are nullable, so a project with no ratio or live load can be told apart from one
        /// where the value is zero.
        /// </summary>
        public double? OptimalCapacityRatio { get; set; }
        public double? LiveLoadKnPerM2 { get; set; }
    }

    public class SummaryDto
    {
        public double TotalCostEur { get; set; }
        public double TotalCarbonKgCo2eq { get; set; }
        public double TotalMaterialCostEur { get; set; }
        public double TotalCarbonCostEur { get; set; }
        public double TotalEnergyCostEur { get; set; }
        public double TotalEnergyConsumptionKwh { get; set; }
        public double HeatingEnergyKwhYr { get; set; }
        public double CoolingEnergyKwhYr { get; set; }
        public double HeatingCostEur { get; set; }
        public double CoolingCostEur { get; set; }
        public double DhwEnergyKwhYr { get; set; }
        public double DhwCostEur { get; set; }
        public double VentilationEnergyKwhYr { get; set; }
        public int AssumedUValueElementCount { get; set; }
        public double ReinforcementKg { get; set; }
        public double ReinforcementCarbonKgCo2eq { get; set; }
        public string ReinforcementRebarSource { get; set; }
        public double ReinforcementCostEur { get; set; }
        public string ReinforcementCostSource { get; set; }
    }

    public class ElementResultDto
    {
        public string ElementId { get; set; }
        public string ElementName { get; set; }
        public string Category { get; set; }
        public string MaterialClass { get; set; }
        public double VolumeM3 { get; set; }
        public ElementMetricsDto Metrics { get; set; }
    }

    public class ElementMetricsDto
    {
        public double MaterialCostEur { get; set; }
        public double CarbonKgCo2eq { get; set; }
        public double CarbonCostEur { get; set; }
        /// <summary>
        /// The energy metrics are nullable, so an element with no energy figures differs from one
        /// that scored zero; the cost and carbon fields above are plain doubles and always hold a
        /// number.
        /// </summary>
        public double? UValueWM2k { get; set; }
        public double? HeatingLoadKwhYr { get; set; }
        public double? CoolingLoadKwhYr { get; set; }
        public double? AnnualEnergyKwh { get; set; }
        public double? LifetimeEnergyKwh { get; set; }
        public double? EnergyCostEur { get; set; }
    }

    public class CategoryBreakdownDto
    {
        public double MaterialCostEur { get; set; }
        public double CarbonKgCo2eq { get; set; }
        public double CarbonCostEur { get; set; }
        public double EnergyCostEur { get; set; }
        public double OperationalEnergyKwhYr { get; set; }
        public double OperationalEnergyCostEur { get; set; }
        /// <summary>
        /// Starts empty per breakdown entry, so each category carries its own separate string-keyed
        /// map.
        /// </summary>
        public Dictionary<string, double> MaterialCarbonBreakdown { get; set; } = new Dictionary<string, double>();
    }

    public class ErrorResponse
    {
        public bool Success { get; set; } = false;
        public List<ErrorDto> Errors { get; set; } = new List<ErrorDto>();
        /// <summary>
        /// A plain string with no default, so it is null unless set.
        /// </summary>
        public string RequestId { get; set; }
    }

    public class ErrorDto
    {
        public string Code { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Field and ElementId are separate strings, so one error can point at a request field, an
        /// element, both or neither.
        /// </summary>
        public string Field { get; set; }
        public string ElementId { get; set; }
        public string Details { get; set; }
    }
}
