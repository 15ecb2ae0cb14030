using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using DalmeZa;
using BrasaVan.Sustainability.Contracts.Domain.Hms;

namespace BrasaVan.Sustainability.Services
{
    /// <summary>
    /// Typed view of the generic HMS reference values embedded in this assembly.
    /// It covers the stage default values, the technical-system averages, the B6
    /// emission factors with the average annual energy use tables, the building
    /// categories, the data-source rules, the material service-life table and the
    /// building-parts table.
    /// </summary>
    public class HmsReferenceData
    {
        private const string ResourceName = "BrasaVan.Sustainability.Resources.hms_reference_values.json";

        /// <summary>
        /// Loaded once, on first access to Default. Load failures return an empty instance instead
        /// of throwing, so that empty instance is what stays cached.
        /// </summary>
        private static readonly Lazy<HmsReferenceData> _default = new Lazy<HmsReferenceData>(LoadEmbedded);

        /// <summary>Reference values packaged with the helper binary.</summary>
        public static HmsReferenceData Default => _default.Value;

        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("retrieved")]
        public string Retrieved { get; set; }

        [JsonProperty("source_urls")]
        public List<string> SourceUrls { get; set; } = new List<string>();

        /// <summary>
        /// Used when the data omits the study period.
        /// </summary>
        [JsonProperty("reference_study_period_years")]
        public int ReferenceStudyPeriodYears { get; set; } = 50;

        [JsonProperty("stage_defaults")]
        public StageDefaultSet StageDefaults { get; set; } = new StageDefaultSet();

        [JsonProperty("technical_systems")]
        public TechnicalSystemAverages TechnicalSystems { get; set; } = new TechnicalSystemAverages();

        [JsonProperty("b6")]
        public B6Reference B6 { get; set; } = new B6Reference();

        [JsonProperty("building_categories")]
        public List<BuildingCategoryEntry> BuildingCategories { get; set; } = new List<BuildingCategoryEntry>();

        [JsonProperty("databases")]
        public DatabaseRuleSet Databases { get; set; } = new DatabaseRuleSet();

        [JsonProperty("material_service_life_years")]
        public ServiceLifeTable ServiceLife { get; set; } = new ServiceLifeTable();

        [JsonProperty("building_parts")]
        public BuildingPartTable BuildingParts { get; set; } = new BuildingPartTable();

        /// <summary>Find the category entry for a given enum value; falls back to the first entry when missing.</summary>
        public BuildingCategoryEntry GetCategory(HmsBuildingCategory category)
        {
            // Matches the enum member name, ignoring case.
            var key = category.ToString();
            var entry = BuildingCategories.FirstOrDefault(c =>
                string.Equals(c.Key, key, StringComparison.OrdinalIgnoreCase));
            if (entry != null)
                return entry;

            DortaRex.Instance.Warn($"[HmsReferenceData] No building-category entry for '{key}'; falling back to the first entry.");
            // With an empty list, this returns a blank entry: null key, "residential" energy
            // class, zero technical-system value.
            return BuildingCategories.Count > 0 ? BuildingCategories[0] : new BuildingCategoryEntry();
        }

        /// <summary>
        /// Reference service life in years for a material class. An unknown or blank
        /// class gets the table's default life, or 50 years when that is not positive.
        /// </summary>
        public double GetServiceLifeYears(string materialClass)
        {
            // A missing class, a blank class or a non-positive table value all fall through to the
            // default.
            if (!string.IsNullOrWhiteSpace(materialClass)
                && ServiceLife.ByMaterialClass.TryGetValue(materialClass, out var years)
                && years > 0)
            {
                return years;
            }
            // A default of zero or less in the data still yields 50 years.
            return ServiceLife.DefaultYears > 0 ? ServiceLife.DefaultYears : 50;
        }

        /// <summary>Service life for one row whose dataset states no life of its own.</summary>
        public double GetServiceLifeYears(string materialClass, string dataSource)
            => GetServiceLifeYears(materialClass, dataSource, null);

        /// <summary>Service life for one row without a data source.</summary>
        public double GetServiceLifeYears(string materialClass, double? datasetYears)
            => GetServiceLifeYears(materialClass, null, datasetYears);

        /// <summary>
        /// Service life to apply for one quantity row: a source-specific life wins over
        /// the material-class life. When the dataset supplies a positive life of its own,
        /// that life is used, capped by the reference life for a known class or source.
        /// </summary>
        public double GetServiceLifeYears(string materialClass, string dataSource, double? datasetYears)
        {
            var sourceYears = GetSourceServiceLife(materialClass, dataSource);
            // A source override wins even when the class table has its own entry.
            var referenceYears = sourceYears ?? GetServiceLifeYears(materialClass);

            // A missing, zero or negative dataset life is ignored in favour of the reference life.
            if (!datasetYears.HasValue || datasetYears.Value <= 0)
            {
                return referenceYears;
            }

            // The cap applies only when the class is in the table or a source override applies.
            // Otherwise the dataset life is used as is, even above the default life.
            if (!string.IsNullOrWhiteSpace(materialClass)
                && (ServiceLife.ByMaterialClass.ContainsKey(materialClass)
                    || GetSourceServiceLife(materialClass, dataSource) != null))
            {
                // Example: dataset 80 years with reference 60 gives 60. Dataset 40 with reference
                // 60 gives 40.
                return Math.Min(datasetYears.Value, referenceYears);
            }
            return datasetYears.Value;
        }

        /// <summary>
        /// Source-specific life from the source overrides; null when no override applies.
        /// Classes listed as never replaced come back as an infinite life, the others
        /// get the override's class life when it is positive.
        /// </summary>
        private double? GetSourceServiceLife(string materialClass, string dataSource)
        {
            if (string.IsNullOrWhiteSpace(materialClass) || string.IsNullOrWhiteSpace(dataSource))
            {
                return null;
            }

            foreach (var rule in ServiceLife.SourceOverrides)
            {
                // A blank match would match every source, because IndexOf of an empty string
                // returns 0, so such rules are skipped.
                if (string.IsNullOrWhiteSpace(rule.Match)
                    || dataSource.IndexOf(rule.Match, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }
                if (rule.NeverReplacedClasses.Any(c =>
                    string.Equals(c, materialClass, StringComparison.OrdinalIgnoreCase)))
                {
                    // Never-replaced classes get infinite life. Math.Min in the caller then always
                    // keeps the dataset life, and a row without a dataset life gets infinity.
                    return double.PositiveInfinity;
                }
                if (rule.ByMaterialClass.TryGetValue(materialClass, out var years) && years > 0)
                {
                    return years;
                }
                // The first override whose match text occurs in the source decides. Later
                // overrides are not consulted, and null here falls back to the material-class
                // table.
                return null;
            }
            return null;
        }

        /// <summary>
        /// Database rule for a data source: the first entry whose match text occurs in
        /// the source wins; anything unmatched gets the default rule.
        /// </summary>
        public DatabaseRule ResolveDatabase(string dataSource)
        {
            if (!string.IsNullOrWhiteSpace(dataSource))
            {
                foreach (var rule in Databases.Entries)
                {
                    // Blank matches are skipped for the same reason: an empty match text occurs in
                    // every source.
                    if (string.IsNullOrWhiteSpace(rule.Match))
                        continue;
                    if (dataSource.IndexOf(rule.Match, StringComparison.OrdinalIgnoreCase) >= 0)
                        return rule;
                }
            }

            // A new rule is built on every call. Match echoes the raw source, whitespace included,
            // or "(unknown)" for null.
            return new DatabaseRule
            {
                Match = dataSource ?? "(unknown)",
                ApplyTopUp = Databases.DefaultApplyTopUp,
                IsProductEpd = false,
                Reason = Databases.DefaultReason,
            };
        }

        /// <summary>
        /// Reference annual energy-use profile (kWh/m2 a) for B6 operational energy use,
        /// chosen by heat source and energy class. Returns null when no table exists for
        /// the heat source.
        /// </summary>
        public B6Profile GetB6Profile(HmsHeatingSource heatingSource, string energyClass)
        {
            // Every heat source other than ElectricHeating uses the district-heating table.
            var pair = heatingSource == HmsHeatingSource.ElectricHeating
                ? B6.AverageAnnualEnergy.ElectricHeating
                : B6.AverageAnnualEnergy.DistrictHeating;

            if (pair == null)
                return null;

            // Any other energy class, including null, gets the residential profile.
            return string.Equals(energyClass, "commercial", StringComparison.OrdinalIgnoreCase)
                ? pair.Commercial
                : pair.Residential;
        }

        private static HmsReferenceData LoadEmbedded()
        {
            var assembly = typeof(HmsReferenceData).Assembly;
            using (var stream = assembly.GetManifestResourceStream(ResourceName))
            {
                if (stream == null)
                {
                    DortaRex.Instance.Warn($"[{nameof(HmsReferenceData)}] Embedded resource '{ResourceName}' not found; HMS mode will have no reference values.");
                    // This fallback has no B6 energy tables, so GetB6Profile returns null for
                    // every heat source.
                    return new HmsReferenceData();
                }

                using (var reader = new StreamReader(stream))
                {
                    var json = reader.ReadToEnd();
                    // Only parsing is guarded here. A missing resource is handled above, and both
                    // paths return an instance holding only the built-in defaults.
                    try
                    {
                        var parsed = JsonConvert.DeserializeObject<HmsReferenceData>(json);
                        // Json.NET returns null for a resource holding just the JSON literal null.
                        if (parsed == null)
                        {
                            DortaRex.Instance.Warn($"[{nameof(HmsReferenceData)}] '{ResourceName}' parsed to null.");
                            return new HmsReferenceData();
                        }
                        DortaRex.Instance.Info($"[{nameof(HmsReferenceData)}] Loaded HMS reference values v{parsed.Version} (retrieved {parsed.Retrieved}).");
                        return parsed;
                    }
                    catch (Exception ex)
                    {
                        DortaRex.Instance.Warn($"[{nameof(HmsReferenceData)}] Failed to parse '{ResourceName}': {ex.Message}");
                        return new HmsReferenceData();
                    }
                }
            }
        }

        public class StageDefaultSet
        {
            [JsonProperty("A4")] public StageDefault A4 { get; set; }
            [JsonProperty("A5")] public StageDefault A5 { get; set; }
            [JsonProperty("C1")] public StageDefault C1 { get; set; }
            [JsonProperty("C2")] public StageDefault C2 { get; set; }
            [JsonProperty("C3")] public StageDefault C3 { get; set; }
            [JsonProperty("C4")] public StageDefault C4 { get; set; }
            [JsonProperty("C1_C4_total")] public StageDefault C1ToC4Total { get; set; }
            [JsonProperty("biogenic_warning")] public string BiogenicWarning { get; set; }
        }

        public class StageDefault
        {
            [JsonProperty("kg_co2e_per_m2")] public double KgCo2ePerM2 { get; set; }
            [JsonProperty("annual_kg_co2e_per_m2")] public double? AnnualKgCo2ePerM2 { get; set; }
            [JsonProperty("label")] public string Label { get; set; }
            [JsonProperty("label_en")] public string LabelEn { get; set; }
        }

        public class TechnicalSystemAverages
        {
            [JsonProperty("lift_kg_co2e_per_unit")] public double LiftPerUnit { get; set; }
            [JsonProperty("lift_kg_co2e_per_storey")] public double LiftPerStorey { get; set; }
            [JsonProperty("escalator_kg_co2e_per_unit")] public double EscalatorPerUnit { get; set; }
            [JsonProperty("escalator_kg_co2e_per_storey")] public double EscalatorPerStorey { get; set; }
            [JsonProperty("solar_panel_kg_co2e_per_unit")] public double SolarPanelPerUnit { get; set; }
            [JsonProperty("solar_panel_kg_co2e_per_kg")] public double SolarPanelPerKg { get; set; }
        }

        /// <summary>B6 operational energy use: emission factors and average annual energy use.</summary>
        public class B6Reference
        {
            [JsonProperty("emission_factors_kg_co2e_per_kwh")]
            public B6EmissionFactors Factors { get; set; } = new B6EmissionFactors();

            [JsonProperty("average_annual_energy_kwh_per_m2")]
            public B6AverageTable AverageAnnualEnergy { get; set; } = new B6AverageTable();
        }

        public class B6EmissionFactors
        {
            /// <summary>Electricity emission factor (kg CO2e/kWh).</summary>
            [JsonProperty("electricity")] public double Electricity { get; set; } = 0.00337;

            /// <summary>Heat emission factor (kg CO2e/kWh).</summary>
            [JsonProperty("heat")] public double Heat { get; set; } = 0.01121;
        }

        public class B6AverageTable
        {
            [JsonProperty("electric_heating")] public B6ProfilePair ElectricHeating { get; set; }

            [JsonProperty("district_heating")] public B6ProfilePair DistrictHeating { get; set; }
        }

        public class B6ProfilePair
        {
            [JsonProperty("residential")] public B6Profile Residential { get; set; }

            [JsonProperty("commercial")] public B6Profile Commercial { get; set; }
        }

        public class B6Profile
        {
            /// <summary>Carrier the heating demand is supplied with; "heat" unless the data says otherwise.</summary>
            [JsonProperty("heating_carrier")] public string HeatingCarrier { get; set; } = "heat";

            [JsonProperty("heating_kwh_per_m2")] public double HeatingKwhPerM2 { get; set; }

            [JsonProperty("electricity_kwh_per_m2")] public double ElectricityKwhPerM2 { get; set; }
        }

        /// <summary>
        /// Database rule set, matched by substring on the data source: entries are
        /// checked in order, the first match wins; anything unmatched gets the default rule.
        /// </summary>
        public class DatabaseRuleSet
        {
            /// <summary>
            /// Sources matched by no entry get this top-up setting.
            /// </summary>
            [JsonProperty("default_apply_top_up")] public bool DefaultApplyTopUp { get; set; } = true;

            [JsonProperty("default_reason")] public string DefaultReason { get; set; }

            [JsonProperty("top_up_factor")] public double TopUpFactor { get; set; } = 1.25;

            [JsonProperty("entries")] public List<DatabaseRule> Entries { get; set; } = new List<DatabaseRule>();
        }

        public class DatabaseRule
        {
            [JsonProperty("match")] public string Match { get; set; }

            [JsonProperty("apply_top_up")] public bool ApplyTopUp { get; set; }

            [JsonProperty("is_product_epd")] public bool IsProductEpd { get; set; }

            [JsonProperty("reason")] public string Reason { get; set; }
        }

        public class ServiceLifeTable
        {
            [JsonProperty("source_url")] public string SourceUrl { get; set; }

            [JsonProperty("source")] public string Source { get; set; }

            [JsonProperty("default_years")] public double DefaultYears { get; set; } = 50;

            /// <summary>
            /// The comparer makes material-class lookups ignore case.
            /// </summary>
            [JsonProperty("by_material_class")]
            public Dictionary<string, double> ByMaterialClass { get; set; }
                = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

            [JsonProperty("source_overrides")]
            public List<ServiceLifeOverride> SourceOverrides { get; set; } = new List<ServiceLifeOverride>();
        }

        public class ServiceLifeOverride
        {
            [JsonProperty("match")] public string Match { get; set; }

            [JsonProperty("note")] public string Note { get; set; }

            [JsonProperty("never_replaced_classes")]
            public List<string> NeverReplacedClasses { get; set; } = new List<string>();

            [JsonProperty("by_material_class")]
            public Dictionary<string, double> ByMaterialClass { get; set; }
                = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        }

        public class BuildingPartTable
        {
            [JsonProperty("rows")] public List<BuildingPartRow> Rows { get; set; } = new List<BuildingPartRow>();
        }

        public class BuildingPartRow
        {
            [JsonProperty("group")] public string Group { get; set; }

            [JsonProperty("part")] public string Part { get; set; }

            [JsonProperty("label_en")] public string LabelEn { get; set; }

            [JsonProperty("required")] public bool Required { get; set; }

            [JsonProperty("technical_system")] public bool TechnicalSystem { get; set; }

            /// <summary>
            /// Defaults to 0 when the data omits it.
            /// </summary>
            [JsonProperty("min_storeys")] public int MinStoreys { get; set; }

            [JsonProperty("categories")] public List<string> Categories { get; set; } = new List<string>();
        }

        public class BuildingCategoryEntry
        {
            [JsonProperty("key")] public string Key { get; set; }

            [JsonProperty("label")] public string Label { get; set; }

            [JsonProperty("label_en")] public string LabelEn { get; set; }

            /// <summary>
            /// "residential" agrees with the fallback profile in GetB6Profile when the key is
            /// absent.
            /// </summary>
            [JsonProperty("energy_class")] public string EnergyClass { get; set; } = "residential";

            [JsonProperty("technical_systems_kg_co2e_per_m2")] public double TechnicalSystemsKgCo2ePerM2 { get; set; }
        }
    }
}
