using BrasaVan.Sustainability.Contracts.Domain;

namespace BrasaVan.Sustainability.Calculators
{
    /// <summary>
    /// Annual operational energy (kWh/year, as bought) and its lifetime cost, from either energy engine.
    /// </summary>
    public class OperationalEnergyResult
    {
        public string ClimateZone { get; set; }
        public double ElectricityPrice { get; set; }
        public int BuildingLifetime { get; set; }

        /// <summary>Heating energy bought: delivered heat divided by <see cref="HeatingDivisor"/>, net of internal gains.</summary>
        public double TotalHeatingEnergy { get; set; }
        public double TotalCoolingEnergy { get; set; }
        /// <summary>Fan electricity of mechanical ventilation.</summary>
        public double TotalVentilationEnergy { get; set; }
        /// <summary>Domestic hot water energy bought.</summary>
        public double TotalDhwEnergy { get; set; }
        /// <summary>Internal gains taken off the heating, in bought energy.</summary>
        public double TotalInternalGainsOffset { get; set; }
        public double TotalAnnualEnergy { get; set; }
        public double TotalLifetimeCost { get; set; }
        public int AssumedUValueElementCount { get; set; }

        /// <summary>Delivered heat per unit of energy bought (heat-pump COP; 1 for district water).</summary>
        public double HeatingDivisor { get; set; } = 2.5;

        /// <summary>EUR/kWh of heat where the region supplies a heat tariff; 0 when heating is bought as electricity.</summary>
        public double HeatPrice { get; set; }

        public EnergyDisclosure Disclosure { get; set; }
    }
}
