using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BrasaVan.Sustainability.Contracts.Domain;
using Newtonsoft.Json;

namespace BrasaVan.Sustainability.Services
{
    /// <summary>
    /// How a project's delivered heat is valued, per region.
    ///
    /// Two different things. <b>In Iceland</b> space heating is geothermal and priced per cubic metre of
    /// district water under a city's tariff card, so the table in <c>district_heat_prices.json</c> carries a
    /// real price — about 90% geothermal, per Orkustofnun, 2020. <b>Everywhere else</b> we assume an electric
    /// heat pump, because that is the other way to turn purchased electricity into delivered heat; the
    /// delivered heat is divided by <see cref="HeatPumpCop"/> to get the electricity bought.
    /// </summary>
    public static class HeatingSystemDefaults
    {
        /// <summary>
        /// Electric heat pump coefficient of performance assumed for purchased electricity.
        ///
        /// Deliberately a single number rather than a climate band.
        /// </summary>
        public const double HeatPumpCop = 2.5;

        /// <summary>1 m³ of liquid water: mass × specific heat, in kJ/K.</summary>
        private const double WaterKjPerM3K = 4186.0;

        /// <summary>Citation for the geothermal share, printed next to the factor in every report.</summary>
        public const string IcelandSource =
            "Orkustofnun: about 90% of the energy used for domestic heating in Iceland is geothermal (2020), "
            + "https://orkustofnun.is/en/natural_resources/district_heating";

        /// <summary>Embedded heat-price table, relative to this assembly.</summary>
        private const string Resource = "BrasaVan.Sustainability.Resources.district_heat_prices.json";

        /// <summary>
        /// The heating system a region is modelled with — geothermal district water in Iceland, heat pump
        /// everywhere else.
        /// </summary>
        public static HeatingSystem ForRegion(string regionCode)
        {
            // Only the code "IS" selects district water, after trimming and in any case; null and
            // every other code select a heat pump. Unlike the electricity lookup, "EL"-style
            // aliases are not mapped here.
            return string.Equals((regionCode ?? "").Trim(), "IS", StringComparison.OrdinalIgnoreCase)
                ? HeatingSystem.DistrictHeating
                : HeatingSystem.HeatPump;
        }

        /// <summary>
        /// Divisor from delivered heat for a heating system: the <see cref="HeatPumpCop"/> for a heat pump,
        /// <c>1</c> for district water, whose heat comes from the ground without electricity.
        /// </summary>
        public static double Divisor(HeatingSystem system)
        {
            // Every value other than HeatPump gets 1. For example, 100 kWh of delivered heat at
            // COP 2.5 means 40 kWh of electricity bought.
            return system == HeatingSystem.HeatPump ? HeatPumpCop : 1.0;
        }

        // ------------------------------------------------------------------ price table --

        private sealed class HeatPriceEntry
        {
            /// <summary>
            /// The property names must match the JSON keys. Region must be non-null, because Find
            /// calls Equals on it.
            /// </summary>
            public string Region { get; set; }
            public double KrPerM3 { get; set; }
            public string Tariff { get; set; }
            public string TariffUrl { get; set; }
            public double SupplyTempC { get; set; }
            public string SupplyTempSource { get; set; }
            public double ReturnTempC { get; set; }
            public string ReturnTempSource { get; set; }
            public double IskPerEur { get; set; }
            public string ExchangeRateSource { get; set; }
            public string RetrievedOn { get; set; }
        }

        /// <summary>
        /// Unlike the electricity table, an empty table is accepted, and every lookup then returns
        /// null. A missing resource throws on first use, and Lazy&lt;T&gt; rethrows that on every
        /// later use.
        /// </summary>
        private static readonly Lazy<List<HeatPriceEntry>> Table = new Lazy<List<HeatPriceEntry>>(() =>
        {
            using (var stream = typeof(HeatingSystemDefaults).Assembly.GetManifestResourceStream(Resource))
            {
                if (stream == null)
                    throw new InvalidOperationException(
                        "The district heat price table '" + Resource + "' is missing from the build.");

                using (var reader = new StreamReader(stream))
                    return JsonConvert.DeserializeObject<List<HeatPriceEntry>>(reader.ReadToEnd())
                           ?? new List<HeatPriceEntry>();
            }
        });

        private static HeatPriceEntry Find(string regionCode)
        {
            // Codes are trimmed and compared without regard to case, with no alias mapping. The
            // first matching row wins.
            return Table.Value.FirstOrDefault(e =>
                e.Region.Equals((regionCode ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>kWh of heat in one m³ of district water: m × c_p × (supply − return), in kWh.</summary>
        public static double? KwhPerM3(string regionCode)
        {
            var heat = Find(regionCode);
            // Dividing by 3600 converts kJ to kWh. For example, supply 80 °C and return 40 °C give
            // 4186 × 40 / 3600 ≈ 46.5 kWh/m3. A return temperature at or above the supply
            // temperature gives zero or less, which PriceEurPerKwh rejects.
            return heat == null ? (double?)null : WaterKjPerM3K * (heat.SupplyTempC - heat.ReturnTempC) / 3600.0;
        }

        /// <summary>
        /// EUR per kWh of the tariff, converted at the table's exchange rate. Returns <c>null</c> when the
        /// region has no entry, so a caller can reach its explicit default rather than divide by nothing.
        /// </summary>
        public static double? PriceEurPerKwh(string regionCode)
        {
            var heat = Find(regionCode);
            var kwh = KwhPerM3(regionCode);
            // A non-positive heat content or exchange rate would divide by zero or give a negative
            // price, so null is returned instead.
            if (heat == null || kwh == null || kwh <= 0 || heat.IskPerEur <= 0) return null;

            // kr/m3 ÷ kWh/m3 gives kr/kWh, and ÷ ISK per EUR gives EUR/kWh. For example, 150 /
            // 46.5 / 150 ≈ 0.0215 EUR/kWh.
            return heat.KrPerM3 / kwh.Value / heat.IskPerEur;
        }

        /// <summary>
        /// Every row the source manifest lists for this region — (name, value, note) — so the report can
        /// show its working without a caller knowing what is in the table. Empty when the region has none.
        /// </summary>
        public static IReadOnlyList<(string Name, string Value, string Note)> PriceSources(string regionCode)
        {
            var heat = Find(regionCode);
            // Returns an empty array, never null.
            if (heat == null) return Array.Empty<(string, string, string)>();

            // The invariant culture keeps a decimal point in the printed values whatever the
            // user's locale.
            var invariant = CultureInfo.InvariantCulture;
            // KwhPerM3(...).Value cannot be null here, because Find already returned an entry. The
            // fixed note text states 4.186 MJ and must stay in step with WaterKjPerM3K.
            return new[]
            {
                ("District heat tariff",
                 heat.KrPerM3.ToString("0.00", invariant) + " kr/m3",
                 heat.Tariff + ", " + heat.TariffUrl + ", retrieved " + heat.RetrievedOn),
                ("District water supply temperature",
                 heat.SupplyTempC.ToString("0", invariant) + " °C", heat.SupplyTempSource),
                ("District water return temperature",
                 heat.ReturnTempC.ToString("0", invariant) + " °C", heat.ReturnTempSource),
                ("Heat per m3 of district water",
                 KwhPerM3(regionCode).Value.ToString("0.0", invariant) + " kWh/m3",
                 "1 m3 x 4.186 MJ/(m3·K) x (supply - return temperature)"),
                ("Exchange rate",
                 heat.IskPerEur.ToString("0.00", invariant) + " ISK per EUR", heat.ExchangeRateSource),
            };
        }
    }
}
