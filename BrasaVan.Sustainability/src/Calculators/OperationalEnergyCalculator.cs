using System;
using System.Collections.Generic;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Services;

namespace BrasaVan.Sustainability.Calculators
{
    /// <summary>
    /// Calculates Operational Carbon from heating and cooling energy demand.
    /// Uses physics-based formulas (U×A×ΔT, solar radiation) and climate data.
    /// </summary>
    public class OperationalEnergyCalculator
    {
        private readonly CalculationLogger _logger;
        private readonly ISustainabilityLogger _diagLogger;

        // Design temperatures (°C)
        private const double T_INSIDE_HEATING = 20.0; // Winter inside temperature
        private const double T_INSIDE_COOLING = 24.0; // Summer inside temperature

        // External surface resistance
        private const double R_EXTERNAL_WALL = 0.055; // m²·K/W
        private const double R_EXTERNAL_ROOF = 0.045; // m²·K/W

        // Absorptance for solar radiation
        private const double ABSORPTANCE_VERTICAL = 0.65;
        private const double ABSORPTANCE_HORIZONTAL = 0.80;

        // Any U-value override above this is treated as implausible data and
        // discarded in favour of the class default.
        private const double IMPLAUSIBLE_U_VALUE_W_M2K = 10.0;

        public OperationalEnergyCalculator(CalculationLogger logger, ISustainabilityLogger diagLogger = null)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            // A null diagnostic logger is replaced by a no-op instance, so later calls need no
            // null checks.
            _diagLogger = diagLogger ?? NullSustainabilityLogger.Instance;
        }

        public OperationalEnergyResult Calculate(List<ElementData> elements, ClimateData climate, CalculationContext context)
        {
            if (elements == null) throw new ArgumentNullException(nameof(elements));
            if (climate == null) throw new ArgumentNullException(nameof(climate));
            if (context == null) throw new ArgumentNullException(nameof(context));

            var elecPrice = context.ElectricityPriceEurPerKwh;
            var lifetime = context.BuildingLifetimeYears;
            var discountRate = context.DiscountRate;
            var escalationRate = context.EscalationRate;

            _logger.LogStep("Calculating Operational Energy");
            _logger.LogInfo($"Climate: {climate.DisplayName}");
            _logger.LogInfo($"Electricity Price: €{elecPrice}/kWh");
            _logger.LogInfo($"Building Lifetime: {lifetime} years");
            _logger.LogInfo("");

            var result = new OperationalEnergyResult
            {
                ClimateZone = climate.DisplayName,
                ElectricityPrice = elecPrice,
                BuildingLifetime = lifetime
            };

            var externalCount = 0;
            var assumedUValueCount = 0;
            double totalHeating = 0;
            double totalCooling = 0;

            // Process each external element
            foreach (var ed in elements)
            {
                // Only external walls and roofs contribute to heating/cooling
                if (!IsExternalElement(ed))
                    continue;

                externalCount++;

                // An override of exactly 10 still counts as plausible, and so do zero and negative
                // overrides. Those pass this check and are then skipped at the U-value check below
                // instead of falling back to the class default.
                var hasPlausibleUValueOverride = ed.UValueOverride.HasValue
                    && ed.UValueOverride.Value <= IMPLAUSIBLE_U_VALUE_W_M2K;

                // UValueIsAssumed = true whenever the effective U-value comes
                // from a class default, i.e. whenever there is no *plausible*
                // U-value override, so an implausible override still reads as assumed.
                ed.UValueIsAssumed = !hasPlausibleUValueOverride;
                // This count is taken before the area check, so an element skipped for having no
                // area still adds to AssumedUValueElementCount.
                if (ed.UValueIsAssumed) assumedUValueCount++;

                // U-value falls back to the class default whenever there is no
                // *plausible* override. Implausible override values
                // (U > IMPLAUSIBLE_U_VALUE_W_M2K) are discarded in favour of the
                // class default here.
                if (ed.UValueOverride.HasValue && !hasPlausibleUValueOverride)
                {
                    _logger.LogWarning($"Element {ed.ElementId}: U-value override {ed.UValueOverride.Value:F2} W/(m²·K) " +
                        $"exceeds the {IMPLAUSIBLE_U_VALUE_W_M2K:F0} plausibility ceiling, using the class default instead");
                    _diagLogger.Warn($"OECalc: element {ed.ElementId} U-value override {ed.UValueOverride.Value:F2} " +
                        $"W/(m²·K) exceeds the {IMPLAUSIBLE_U_VALUE_W_M2K:F0} plausibility ceiling: " +
                        "falling back to the class default");
                }
                // The null-forgiving operator holds because a plausible override implies HasValue.
                var uValue = hasPlausibleUValueOverride
                    ? ed.UValueOverride!.Value
                    : GetDefaultUValue(ed.Category);

                // Class defaults are always positive, so only a zero or negative override reaches
                // this skip. The element has already been counted as external, and its
                // UValueIsAssumed flag is already set.
                if (uValue <= 0)
                {
                    _logger.LogWarning($"Element {ed.ElementId}: No U-value, skipping");
                    _diagLogger.Warn($"OECalc: element {ed.ElementId} skipped: no U-value");
                    continue;
                }

                var area = ed.AreaM2 ?? 0;
                if (area <= 0)
                {
                    _logger.LogWarning($"Element {ed.ElementId}: No surface area, skipping");
                    _diagLogger.Warn($"OECalc: element {ed.ElementId} skipped: AreaM2=0");
                    continue;
                }

                // Heating: winter design conditions
                var heatingEnergy = CalculateHeatingEnergy(uValue, area, climate);

                // Cooling: summer design conditions with solar gain
                var coolingEnergy = CalculateCoolingEnergy(ed, uValue, area, climate);

                totalHeating += heatingEnergy;
                totalCooling += coolingEnergy;

                // Store on element for reporting
                ed.HeatingLoad = heatingEnergy;
                ed.CoolingLoad = coolingEnergy;
                ed.OperationalEnergyAnnual = heatingEnergy + coolingEnergy;
                // NPV is linear in the annual cost. Summing these per-element costs therefore
                // matches TotalLifetimeCost, apart from floating-point rounding.
                ed.OperationalEnergyCost = CalculateNPV(ed.OperationalEnergyAnnual * elecPrice, lifetime, discountRate, escalationRate);

                _logger.LogInfo($"Element {ed.ElementId} ({ed.Category}):");
                _logger.LogInfo($"  U-value: {uValue:F3} W/m²·K");
                _logger.LogInfo($"  Area: {area:F1} m²");
                _logger.LogInfo($"  Heating: {heatingEnergy:F0} kWh/year");
                _logger.LogInfo($"  Cooling: {coolingEnergy:F0} kWh/year");
                _logger.LogInfo($"  Lifetime Cost: €{ed.OperationalEnergyCost:N0}");
            }

            result.TotalHeatingEnergy = totalHeating;
            result.TotalCoolingEnergy = totalCooling;
            result.TotalAnnualEnergy = totalHeating + totalCooling;
            result.AssumedUValueElementCount = assumedUValueCount;

            // Lifetime cost with escalation
            var annualCost = result.TotalAnnualEnergy * elecPrice;
            // This is computed from the summed annual energy, not from the per-element costs.
            result.TotalLifetimeCost = CalculateNPV(annualCost, lifetime, discountRate, escalationRate);

            _logger.LogInfo("");
            _logger.LogStep("Operational Energy Summary");
            _logger.LogInfo($"External elements analyzed: {externalCount}");
            _logger.LogInfo($"Annual Heating Energy: {totalHeating:N0} kWh/year");
            _logger.LogInfo($"Annual Cooling Energy: {totalCooling:N0} kWh/year");
            _logger.LogInfo($"Total Annual Energy: {result.TotalAnnualEnergy:N0} kWh/year");
            _logger.LogInfo($"Annual Cost: €{annualCost:N0}/year");
            _logger.LogInfo($"Lifetime Cost (NPV, {lifetime}y): €{result.TotalLifetimeCost:N0}");

            return result;
        }

        internal static bool IsExternalElement(ElementData ed)
        {
            // A null or empty SurfaceType is treated as not external. The "interior" match is
            // case-sensitive.
            return !string.IsNullOrEmpty(ed.SurfaceType) && ed.SurfaceType != "interior";
        }

        private static double CalculateHeatingEnergy(double uValue, double area, ClimateData climate)
        {
            // Q = U × A × (T_inside - T_outside) × hours
            // Simplified: use design temperature difference and heating period

            var deltaT = T_INSIDE_HEATING - climate.WinterDesignTemp;
            var heatLossRate = uValue * area * deltaT; // W

            // Annual heating energy (kWh)
            var heatingSystemEfficiency = 2.5; // Typical COP for heat pump
            // Example: U 0.35 and 10 m² with a −5 °C design temperature give ΔT 25 and 87.5 W.
            // Over 2000 heating hours that is 175 kWh, and dividing by 2.5 gives 70 kWh.
            var annualHeatingEnergy = (heatLossRate * climate.HeatingHours) / 1000.0 / heatingSystemEfficiency;

            return annualHeatingEnergy;
        }

        private static double CalculateCoolingEnergy(ElementData ed, double uValue, double area, ClimateData climate)
        {
            // This is negative when the summer design temperature is below 24 °C. In that case
            // only solar gain can make the load positive, and the check below returns 0 when it
            // does not.
            var deltaT = climate.SummerDesignTemp - T_INSIDE_COOLING;

            // Solar gain depends on surface orientation
            double solarGain = 0;

            // Solar gain applies only to "exterior_wall" and "roof", and the comparison is
            // case-sensitive. Any other non-interior surface type gets the transmission term
            // alone.
            if (ed.SurfaceType == "exterior_wall")
            {
                // Get orientation angle and find closest cardinal direction
                var orientationDeg = OrientationToDegrees(ed.Orientation ?? "S");
                var solarRadiation = GetSolarRadiationForOrientation(orientationDeg, climate);

                // Solar heat gain ≈ solar radiation × absorptance × R_external × U × area
                solarGain = solarRadiation * ABSORPTANCE_VERTICAL * R_EXTERNAL_WALL * uValue * area;
            }
            else if (ed.SurfaceType == "roof")
            {
                // Roofs exposed to full horizontal solar radiation in summer
                solarGain = climate.SolarHorizontal * ABSORPTANCE_HORIZONTAL * R_EXTERNAL_ROOF * uValue * area;
            }

            // Cooling load = transmission heat gain from outdoors + solar gain
            var heatLossRate = uValue * area * deltaT; // W (outdoor heat entering)
            var totalHeatLoad = heatLossRate + solarGain; // W

            if (totalHeatLoad <= 0)
                return 0;

            // Annual cooling energy
            // EER (Energy Efficiency Ratio) for cooling system
            var coolingEER = 3.0;
            var annualCoolingEnergy = (totalHeatLoad * climate.CoolingHours) / 1000.0 / coolingEER;

            return Math.Max(0, annualCoolingEnergy);
        }

        private static double OrientationToDegrees(string orientation)
        {
            return orientation?.ToUpperInvariant() switch
            {
                "N" => 0,
                "NE" => 45,
                "E" => 90,
                "SE" => 135,
                "S" => 180,
                "SW" => 225,
                "W" => 270,
                "NW" => 315,
                "HORIZONTAL" => 0, // Roof
                _ => 180 // Default to south
            };
        }

        /// <summary>
        /// Boundaries are inclusive at the lower end, so 45 maps to east, 135 to south, 225 to west
        /// and 315 to north. Every diagonal therefore takes its clockwise neighbour: NE gives east,
        /// SE gives south, SW gives west and NW gives north.
        /// </summary>
        private static double GetSolarRadiationForOrientation(double orientationDeg, ClimateData climate)
        {
            // Use the closest cardinal direction's solar radiation
            if (orientationDeg >= 315 || orientationDeg < 45) return climate.SolarNorth;      // N (315-45)
            if (orientationDeg >= 45 && orientationDeg < 135) return climate.SolarEast;       // E (45-135)
            if (orientationDeg >= 135 && orientationDeg < 225) return climate.SolarSouth;    // S (135-225)
            return climate.SolarWest;                                                        // W (225-315)
        }

        internal static double GetDefaultUValue(string? category)
        {
            // Default U-values for common construction types
            var defaults = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
            {
                ["Walls"] = 0.35, // Typical cavity wall, 2010s
                ["Roofs"] = 0.25, // Typical insulated flat roof
                ["Floors"] = 0.30, // Ground floor exposed
                ["Structural Foundations"] = 0.40, // Ground floor with exposed perimeter
            };

            // Lookup ignores case. A null or unknown category gets 0.35, the same value as Walls.
            return defaults.TryGetValue(category ?? "", out var u) ? u : 0.35; // Default for walls
        }

        /// <summary>
        /// Present-value summation of a constant annual cost over the building lifetime:
        ///   PV = Σ_{t=1}^{T} C_annual × (1 + escalation)^(t-1) / (1 + discount)^t
        /// </summary>
        internal static double CalculateNPV(double annualCost, int lifetimeYears, double discountRate, double escalationRate)
        {
            double npv = 0;
            // A lifetime of zero or less skips the loop and returns 0. Example: 100 €/year over 2
            // years at 5% discount and 2% escalation gives 100/1.05 + 102/1.1025 = 95.24 + 92.52 =
            // 187.76 €.
            for (int year = 1; year <= lifetimeYears; year++)
            {
                var escalatedCost = annualCost * Math.Pow(1 + escalationRate, year - 1);
                var discountedCost = escalatedCost / Math.Pow(1 + discountRate, year);
                npv += discountedCost;
            }
            return npv;
        }
    }
}
