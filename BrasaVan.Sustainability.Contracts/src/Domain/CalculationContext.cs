using BrasaVan.Sustainability.Contracts.Domain.Hms;

namespace BrasaVan.Sustainability.Contracts.Domain
{
    /// <summary>
    /// These are the settings of one calculation. A caller that sets nothing gets region "IS", a
    /// 50-year lifetime, a 3 % discount rate and 2 % escalation.
    /// </summary>
    public class CalculationContext
    {
        public string Region { get; set; } = "IS";
        public string ClimateCity { get; set; }
        /// <summary>
        /// The carbon price in EUR per tonne CO₂e used to cost the project's emissions.
        /// </summary>
        public double CarbonTaxEurPerTco2 { get; set; } = CarbonPriceReference.DefaultEurPerTco2;
        /// <summary>
        /// Whether operational energy is included next to embodied carbon.
        /// </summary>
        public bool IncludeOperationalEnergy { get; set; } = true;
        public bool UseAutoMode { get; set; } = true;
        public ReinforcementAllowance Reinforcement { get; set; } = new ReinforcementAllowance();
        /// <summary>
        /// This price is in EUR per kWh.
        /// </summary>
        public double ElectricityPriceEurPerKwh { get; set; } = 0.15;
        public int BuildingLifetimeYears { get; set; } = 50;
        /// <summary>
        /// The rates are fractions per year: 0.03 means 3 %.
        /// </summary>
        public double DiscountRate { get; set; } = 0.03;
        public double EscalationRate { get; set; } = 0.02;

        // Energy engine inputs.
        public EnergyEngineVersion EnergyEngineVersion { get; set; } = EnergyEngineVersion.V2;
        public VentilationStrategy VentilationStrategy { get; set; } = VentilationStrategy.Natural;
        public OccupancyType OccupancyType { get; set; } = OccupancyType.Residential;
        public StructuralEfficiencyConfig StructuralEfficiencyConfig { get; set; } = new StructuralEfficiencyConfig();
        public HmsComplianceConfig HmsCompliance { get; set; } = new HmsComplianceConfig();
        // The heating system; null where none is chosen.
        public HeatingSystem? HeatingSystem { get; set; }
        // The heat price in EUR per kWh; null where none is set.
        public double? HeatPriceEurPerKwh { get; set; }
        public string ProjectName { get; set; }
        // The gross floor area drawn in the model, where one exists.
        public double? GrossFloorAreaM2 { get; set; }
        /// <summary>
        /// Whether the proxy stages are included; off by default.
        /// </summary>
        public bool IncludeHmsProxyStages { get; set; }
        /// <summary>The language the model is authored in.</summary>
        public string ModelLanguage { get; set; }
    }
}
