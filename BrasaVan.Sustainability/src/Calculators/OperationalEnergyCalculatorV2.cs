/*
 * Estimates a building's yearly operational energy by end use and its lifetime cost. Calculate
 * first resolves the heating system, the prices and the kelvin-hours below the heating base. It
 * then sums U·A and window solar gains over the external elements, adds the ventilation loss,
 * subtracts capped gains, and divides the heat demands by the system divisor. Fans and cooling are
 * added, costs are discounted to a net present value through OperationalEnergyCalculator, and each
 * envelope element's UA share of heating and cooling is written back onto it. The element objects
 * are changed in place, and Disclose records the inputs and end uses behind the figures.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Services;

namespace BrasaVan.Sustainability.Calculators
{
    /// <summary>
    /// The V2 operational energy engine: degree-day transmission and ventilation losses, internal and
    /// orientation solar gains offsetting heating, domestic hot water, fan energy and cooling, with the
    /// heating system (heat pump, district water or direct electric) deciding how delivered heat is bought.
    /// </summary>
    public class OperationalEnergyCalculatorV2
    {
        private readonly CalculationLogger _logger;
        /// <summary>
        /// Falls back to a null logger, so warnings never need a null check.
        /// </summary>
        private readonly ISustainabilityLogger _diagLogger;

        /// <summary>
        /// Indoor cooling setpoint, compared with the summer design temperature.
        /// </summary>
        private const double T_INSIDE_COOLING = 24.0;
        private const double COOLING_COP = 3.0;
        /// <summary>
        /// A single storey height times the whole floor area gives the ventilated volume.
        /// </summary>
        private const double STOREY_HEIGHT_M = 2.7;
        /// <summary>Air heat capacity, Wh/(m3·K).</summary>
        private const double AIR_WH_PER_M3K = 0.34;
        /// <summary>Share of gains usable against the heat loss.</summary>
        private const double GAIN_UTILISATION = 0.8;
        /// <summary>
        /// Share of the solar energy falling on a window that counts as gain.
        /// </summary>
        private const double GLAZING_G_VALUE = 0.5;
        /// <summary>
        /// An override above this is treated as not plausible and replaced by the category default;
        /// for example, 12 W/m²K is replaced.
        /// </summary>
        private const double IMPLAUSIBLE_U_VALUE_W_M2K = 10.0;

        public OperationalEnergyCalculatorV2(CalculationLogger logger, ISustainabilityLogger diagLogger = null)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _diagLogger = diagLogger ?? NullSustainabilityLogger.Instance;
        }

        // Air changes per hour and heat recovery share per ventilation strategy; fan kWh per m2 and year.
        private static (double Ach, double Recovery, double FanKwhM2) Ventilation(VentilationStrategy s) => s switch
        {
            VentilationStrategy.MechanicalExtract => (0.5, 0.0, 2.0),
            VentilationStrategy.Mvhr => (0.5, 0.8, 4.0),
            VentilationStrategy.PassiveHouseMvhr => (0.4, 0.9, 3.0),
            _ => (0.5, 0.0, 0.0),
        };

        // Internal gains W/m2 and domestic hot water kWh/(m2·a) delivered, per occupancy.
        private static (double GainsWm2, double DhwKwhM2) Occupancy(OccupancyType o) => o switch
        {
            OccupancyType.Office => (7.0, 5.0),
            OccupancyType.Retail => (8.0, 5.0),
            _ => (3.0, 25.0),
        };

        /// <summary>
        /// Null arguments throw. Null entries inside the element list are skipped.
        /// </summary>
        public OperationalEnergyResult Calculate(List<ElementData> elements, ClimateData climate, CalculationContext context)
        {
            if (elements == null) throw new ArgumentNullException(nameof(elements));
            if (climate == null) throw new ArgumentNullException(nameof(climate));
            if (context == null) throw new ArgumentNullException(nameof(context));

            // A missing heating system falls back to the region's default.
            var system = context.HeatingSystem ?? HeatingSystemDefaults.ForRegion(context.Region);
            double divisor = HeatingSystemDefaults.Divisor(system);
            // Only district heat has a heat tariff; a heat pump and direct-electric heating buy electricity.
            double heatPrice = system != HeatingSystem.DistrictHeating ? 0
                : context.HeatPriceEurPerKwh ?? HeatingSystemDefaults.PriceEurPerKwh(context.Region) ?? 0;
            double elecPrice = context.ElectricityPriceEurPerKwh;
            // A null or non-positive floor area becomes 0. That zeroes the volume, ventilation
            // loss, internal gains, hot water and fan energy, so only the envelope terms remain.
            double floorArea = context.GrossFloorAreaM2 is > 0 ? context.GrossFloorAreaM2.Value : 0;
            // Kelvin-hours below the heating base: from the degree days, else from the design temperature.
            double kh = climate.AnnualHDD > 0 ? climate.AnnualHDD * 24.0
                : Math.Max(0, (climate.HddBaseC > 0 ? climate.HddBaseC : 18.0) - climate.WinterDesignTemp) * climate.HeatingHours;

            _logger.LogStep("Calculating Operational Energy (V2)");
            // Degree days are logged as kh / 24. Derived from the design temperature, a base of 18
            // °C, a design temperature of −2 °C and 5 000 heating hours give 100 000 Kh, logged as
            // 4,167.
            _logger.LogInfo($"Climate: {climate.DisplayName}, {kh / 24.0:N0} degree days");
            _logger.LogInfo($"Heating system: {system} (divisor {divisor:0.##})");

            var result = new OperationalEnergyResult
            {
                ClimateZone = climate.DisplayName,
                ElectricityPrice = elecPrice,
                BuildingLifetime = context.BuildingLifetimeYears,
                HeatingDivisor = divisor,
                HeatPrice = heatPrice,
            };

            // Envelope transmission and solar gains through the envelope, element by element.
            double ua = 0, envelopeArea = 0, assumedArea = 0, solarKwh = 0;
            // Counts every external element, including those skipped later for zero U or area.
            int envelope = 0;
            var perElement = new List<(ElementData Element, double UA)>();
            foreach (var ed in elements.Where(e => e != null && OperationalEnergyCalculator.IsExternalElement(e)))
            {
                envelope++;
                // With no override the U-value is assumed. Assumed elements are counted in the
                // result even when they are skipped afterwards.
                bool plausible = ed.UValueOverride.HasValue && ed.UValueOverride.Value <= IMPLAUSIBLE_U_VALUE_W_M2K;
                ed.UValueIsAssumed = !plausible;
                if (ed.UValueIsAssumed) result.AssumedUValueElementCount++;
                double u = plausible ? ed.UValueOverride.Value : OperationalEnergyCalculator.GetDefaultUValue(ed.Category);
                double area = ed.AreaM2 ?? 0;
                // Zero or negative U or area leaves the element out of UA, the area totals and the
                // per-element shares.
                if (u <= 0 || area <= 0)
                {
                    _diagLogger.Warn($"OECalc V2: element {ed.ElementId} skipped: U={u:0.###}, A={area:0.#}");
                    continue;
                }
                ua += u * area;
                envelopeArea += area;
                if (ed.UValueIsAssumed) assumedArea += area;
                perElement.Add((ed, u * area));
                // Only surfaces of type "window", in any case, add solar gain: orientation solar ×
                // area × g-value.
                if (string.Equals(ed.SurfaceType, "window", StringComparison.OrdinalIgnoreCase))
                    solarKwh += SolarFor(ed.Orientation, climate) * area * GLAZING_G_VALUE;
            }

            var vent = Ventilation(context.VentilationStrategy);
            var occ = Occupancy(context.OccupancyType);
            double volume = floorArea * STOREY_HEIGHT_M;
            // For example, UA 500 W/K over 80 000 Kh gives 40 000 kWh.
            double transmissionKwh = ua * kh / 1000.0;
            // For example, with MVHR on 1 000 m²: 0.34 × 0.5 × 2 700 m³ × (1 − 0.8) × 80 000 /
            // 1000 gives 7 344 kWh.
            double ventilationLossKwh = AIR_WH_PER_M3K * vent.Ach * volume * (1 - vent.Recovery) * kh / 1000.0;
            double grossLoss = transmissionKwh + ventilationLossKwh;
            // Internal gains count only over the heating hours.
            double internalKwh = occ.GainsWm2 * floorArea * climate.HeatingHours / 1000.0;
            // Usable gains are capped at the gross loss, so the heating demand never goes
            // negative.
            double usableGains = Math.Min(grossLoss, GAIN_UTILISATION * (internalKwh + solarKwh));

            // Heat demand and the gains offset are both divided by the divisor. With a divisor of
            // 3, 40 000 kWh of net demand becomes 13 333.
            result.TotalHeatingEnergy = (grossLoss - usableGains) / divisor;
            result.TotalInternalGainsOffset = usableGains / divisor;
            // Hot water uses the heating divisor as well.
            result.TotalDhwEnergy = occ.DhwKwhM2 * floorArea / divisor;
            // Fan energy is per m² and is not divided.
            result.TotalVentilationEnergy = vent.FanKwhM2 * floorArea;
            // Envelope gain above 24 °C plus internal gains. When the summer design temperature is
            // low, this can be negative; the result is then clamped to 0.
            double coolingW = ua * (climate.SummerDesignTemp - T_INSIDE_COOLING) + occ.GainsWm2 * floorArea;
            result.TotalCoolingEnergy = Math.Max(0, coolingW * climate.CoolingHours / 1000.0 / COOLING_COP);
            result.TotalAnnualEnergy = result.TotalHeatingEnergy + result.TotalCoolingEnergy
                + result.TotalVentilationEnergy + result.TotalDhwEnergy;

            // Uses the district heat price when it is positive; otherwise heating is priced at the
            // electricity price, including for a district system with no price found.
            double heatingTariff = heatPrice > 0 ? heatPrice : elecPrice;
            double annualCost = result.TotalHeatingEnergy * heatingTariff
                + (result.TotalCoolingEnergy + result.TotalVentilationEnergy + result.TotalDhwEnergy) * elecPrice;
            result.TotalLifetimeCost = OperationalEnergyCalculator.CalculateNPV(annualCost,
                context.BuildingLifetimeYears, context.DiscountRate, context.EscalationRate);

            // Envelope elements carry their share of heating and cooling by UA.
            foreach (var (ed, elementUa) in perElement)
            {
                // Each element's share is its UA over the total. An element with UA 50 out of 500
                // carries 10% of heating and cooling. Hot water and fans are not attributed to
                // elements.
                double share = ua > 0 ? elementUa / ua : 0;
                ed.HeatingLoad = result.TotalHeatingEnergy * share;
                ed.CoolingLoad = result.TotalCoolingEnergy * share;
                ed.OperationalEnergyAnnual = ed.HeatingLoad + ed.CoolingLoad;
                ed.OperationalEnergyCost = OperationalEnergyCalculator.CalculateNPV(
                    ed.HeatingLoad * heatingTariff + ed.CoolingLoad * elecPrice,
                    context.BuildingLifetimeYears, context.DiscountRate, context.EscalationRate);
            }

            // Takes the element count, the areas and the tariffs gathered above; the result must
            // already be complete here.
            result.Disclosure = Disclose(result, climate, context, system, envelope, envelopeArea, assumedArea, elecPrice, heatingTariff);

            _logger.LogInfo($"Heating: {result.TotalHeatingEnergy:N0} kWh/year (gains offset {result.TotalInternalGainsOffset:N0})");
            _logger.LogInfo($"Cooling: {result.TotalCoolingEnergy:N0} kWh/year, ventilation fans: {result.TotalVentilationEnergy:N0}, DHW: {result.TotalDhwEnergy:N0}");
            _logger.LogInfo($"Total: {result.TotalAnnualEnergy:N0} kWh/year, lifetime cost (NPV, {context.BuildingLifetimeYears}y): €{result.TotalLifetimeCost:N0}");
            return result;
        }

        /// <summary>
        /// A null orientation counts as south, and so does any unlisted value, such as "SE". NE
        /// counts with east and NW with west.
        /// </summary>
        private static double SolarFor(string orientation, ClimateData c) => (orientation ?? "S").ToUpperInvariant() switch
        {
            "N" => c.SolarNorth,
            "E" or "NE" => c.SolarEast,
            "W" or "NW" => c.SolarWest,
            "HORIZONTAL" => c.SolarHorizontal,
            _ => c.SolarSouth,
        };

        /// <summary>
        /// Copies the climate, context and result figures into an EnergyDisclosure and adds one end
        /// use per energy carrier.
        /// </summary>
        private static EnergyDisclosure Disclose(OperationalEnergyResult r, ClimateData climate, CalculationContext context,
            HeatingSystem system, int envelope, double envelopeArea, double assumedArea, double elecPrice, double heatingTariff)
        {
            var d = new EnergyDisclosure
            {
                ClimateCity = climate.City,
                ClimateLabel = climate.DisplayName,
                ClimateSource = climate.Source,
                ClimateIsOfflineEstimate = climate.IsOfflineEstimate,
                ClimateIsSubstituted = climate.IsSubstituted,
                ClimateRequestedCity = climate.RequestedCity,
                RegionMismatchWarning = RegionClimate.Warning(context.Region, context.ClimateCity),
                AnnualHdd = climate.AnnualHDD,
                HddBaseC = climate.HddBaseC,
                WinterDesignTempC = climate.WinterDesignTemp,
                SummerDesignTempC = climate.SummerDesignTemp,
                CoolingHours = climate.CoolingHours,
                HeatingCop = r.HeatingDivisor,
                CoolingCop = COOLING_COP,
                OccupancyType = context.OccupancyType.ToString(),
                VentilationStrategy = context.VentilationStrategy.ToString(),
                FloorAreaM2 = context.GrossFloorAreaM2 ?? 0,
                DiscountRate = context.DiscountRate,
                EscalationRate = context.EscalationRate,
                StudyPeriodYears = context.BuildingLifetimeYears,
                EnvelopeElementCount = envelope,
                AssumedUValueElementCount = r.AssumedUValueElementCount,
                AssumedUValueAreaSharePercent = envelopeArea > 0 ? assumedArea / envelopeArea * 100.0 : 0,
                HeatingFormula = "(Σ U·A + 0.34·n·V·(1 − recovery)) × HDD × 24 / 1000 − usable gains, ÷ " + r.HeatingDivisor.ToString("0.##", CultureInfo.InvariantCulture),
                CoolingFormula = "(Σ U·A × (T_summer − 24 °C) + internal gains) × cooling hours / 1000 ÷ " + COOLING_COP.ToString("0.#", CultureInfo.InvariantCulture),
            };
            // The source text depends on the heating system; district heating takes
            // HeatingSystemDefaults.IcelandSource.
            d.Assumptions.Add(new EnergyAssumption { Name = "Heating system", Value = system.ToString(), Source = system == HeatingSystem.HeatPump ? "Heat pump COP " + HeatingSystemDefaults.HeatPumpCop.ToString(CultureInfo.InvariantCulture)
                : system == HeatingSystem.DirectElectric ? "Direct-electric heating: one kWh of electricity per kWh of heat" : HeatingSystemDefaults.IcelandSource });
            // Each end use's share is its kWh over the annual total; a zero total gives 0% rather
            // than dividing.
            void Use(string name, double kwh, string carrier, double price)
                => d.EndUses.Add(new EnergyEndUse
                {
                    Name = name, KwhPerYear = kwh, Carrier = carrier, PriceEurPerKwh = price,
                    SharePercent = r.TotalAnnualEnergy > 0 ? kwh / r.TotalAnnualEnergy * 100.0 : 0,
                });
            // Only space heating can be bought as district heat; the other end uses are always
            // electricity.
            string heatCarrier = system == HeatingSystem.DistrictHeating ? "District heat" : "Electricity";
            Use("Space heating", r.TotalHeatingEnergy, heatCarrier, heatingTariff);
            Use("Cooling", r.TotalCoolingEnergy, "Electricity", elecPrice);
            Use("Ventilation fans", r.TotalVentilationEnergy, "Electricity", elecPrice);
            Use("Domestic hot water", r.TotalDhwEnergy, "Electricity", elecPrice);
            return d;
        }
    }
}
