using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace BrasaVan.StructuralAnalysis.Core.Models
{
    /// <summary>
    /// Mirrors the JSON structure of AppSettings.json.
    /// All properties have safe defaults so the model is never null
    /// even when the config file is missing or partially filled.
    /// </summary>
    public class AppSettings
    {
        /// <summary>
        /// Newtonsoft fills existing objects in place by default. A section in the file overrides
        /// only the keys it names, and the rest keep these defaults. A section missing from the
        /// file keeps its whole default object.
        /// </summary>
        [JsonProperty("skyciv")]
        public SkyCivConfig SkyCiv { get; set; } = new SkyCivConfig();

        [JsonProperty("load_factors")]
        public LoadFactors LoadFactors { get; set; } = new LoadFactors();

        [JsonProperty("material_coefficients")]
        public MaterialCoefficients MaterialCoefficients { get; set; } = new MaterialCoefficients();

        [JsonProperty("regional_settings")]
        public RegionalSettings RegionalSettings { get; set; } = new RegionalSettings();

        [JsonProperty("concrete_assumptions")]
        public ConcreteAssumptions ConcreteAssumptions { get; set; } = new ConcreteAssumptions();

        [JsonProperty("calculation")]
        public CalculationSettings Calculation { get; set; } = new CalculationSettings();

        [JsonProperty("checks")]
        public CheckSettings Checks { get; set; } = new CheckSettings();

        /// <summary>
        /// Starts empty, and Newtonsoft adds the file's entries to the existing list. The file's
        /// list is therefore the whole list.
        /// </summary>
        [JsonProperty("load_combinations")]
        public List<LoadComboDef> LoadCombinations { get; set; } = new List<LoadComboDef>();

        [JsonProperty("ui")]
        public UiSettings Ui { get; set; } = new UiSettings();

        [JsonProperty("structural_layout")]
        public StructuralLayoutSettings StructuralLayout { get; set; } = new StructuralLayoutSettings();
    }

    /// <summary>
    /// The two dictionaries here merge the same way: the initializer's case-insensitive dictionary
    /// is reused, and each file key overwrites only that entry. An overwritten slab system is a
    /// newly built rule. Fields it omits take the class initializers (span/30, 120 mm, [120, 150],
    /// 25 mm steps), not the built-in values for that key.
    /// </summary>
    public class StructuralLayoutSettings
    {
        /// <summary>
        /// The defaults bracket a 3–7 m grid; the 7 m upper bound equals the max_bay_span_m
        /// default.
        /// </summary>
        [JsonProperty("min_column_spacing_m")]
        public double MinColumnSpacing_m { get; set; } = 3.0;

        [JsonProperty("max_column_spacing_m")]
        public double MaxColumnSpacing_m { get; set; } = 7.0;

        /// <summary>
        /// The slab system used when the operator doesn't name one — "suppose a multiple of choices
        /// and make the calculations logically as the default" (Au-1). One of the keys of
        /// <see cref="SlabSystems"/>, free text, never an enum.
        /// </summary>
        [JsonProperty("default_slab_system")]
        public string DefaultSlabSystem { get; set; } = SlabSystemRule.SolidSlab;

        /// <summary>
        /// Every supported slab system, keyed by the slab_system string an Intent call uses. Defaults
        /// only: a <c>slab_systems</c> entry in Settings.json replaces that key wholesale, exactly like
        /// every other section of this file, so the operator can add systems without a rebuild.
        /// </summary>
        [JsonProperty("slab_systems")]
        public Dictionary<string, SlabSystemRule> SlabSystems { get; set; } = SlabSystemRule.Defaults();

        /// <summary>
        /// Where a FULL_SLAB group gets its thickness when its members disagree: one slab per level at
        /// its own thickness ("change_at_beams"), or one whole degree thicker per level ("per_level").
        /// Not a rule-table entry but read beside it, so it lives with the rules.
        /// </summary>
        [JsonProperty("slab_thickness_per_level")]
        public string SlabThicknessPerLevel { get; set; } = "change_at_beams";

        /// <summary>
        /// Rooms the tray says it found but didn't model. A bathroom or toilet is sunk ~100 mm, so a
        /// slab that ignores it is optimistic exactly where the analysis would otherwise run (3001).
        /// </summary>
        [JsonProperty("recessed_areas")]
        public RecessedAreaSettings RecessedAreas { get; set; } = new RecessedAreaSettings();
    }

    /// <summary>
    /// What a named slab system costs, ruled not coded (Au-1: "no logic constants coded in the SKP or
    /// Module"). Thickness is <c>MAX(span / SpanDivisor, MinThicknessMm)</c> where
    /// <c>span = SpanBasis(panel)</c>, rounded up to the next practical size.
    ///
    /// <para>The ratios are rules of thumb read as a cost scale, not values from a standard.</para>
    ///
    /// <para>A key the bridge does not recognize is left out of the payload, which means the bridge's
    /// own built-in rule applies — never that the request fails.</para>
    /// </summary>
    public class SlabSystemRule
    {
        /// <summary>
        /// Written in lower case because Resolve lowercases a named key before lookup and returns
        /// it. The dictionaries compare case-insensitively anyway.
        /// </summary>
        public const string SolidSlab      = "solid_slab";
        public const string FlatSlab       = "flat_slab";
        public const string HollowBlock    = "hollow_block";
        public const string WaffleSlab     = "waffle_slab";
        public const string HollowcorePlank = "hollowcore_plank";

        /// <summary>
        /// Returns a new dictionary on every call, so the settings default and each Resolve get
        /// separate instances, and an edit to one never shows in another. Worked examples from the
        /// equations: a 5.2 m short side gives 5200 / 30 = 173 mm. That is above 120 mm and past
        /// the catalog's 150, so it rounds to the next 25 mm step, 175 mm. A 7.2 m flat-slab column
        /// span gives 225 mm. A 6 m hollowcore span gives 171 mm, which rounds up to 200 mm; its
        /// zero minimum and empty catalog leave the ratio alone in charge.
        /// </summary>
        public static Dictionary<string, SlabSystemRule> Defaults() => new Dictionary<string, SlabSystemRule>(StringComparer.OrdinalIgnoreCase)
        {
            [SolidSlab] = new SlabSystemRule
            {
                Name              = "Solid slab (on beams)",
                ThicknessEquation = "MAX(span / 30, 120 mm) — with a cantilever MAX(cantilever / 10, span / 30, 120 mm) — rounded up to 120, 150, 175, 200, 225 … mm; span = the largest panel's short side, cantilever = from its support to the free edge. Rule of thumb, not from a standard (EN 1992-1-1 Table 7.4N gives span/effective depth, not span/thickness)",
                SpanBasis         = "panel_short",
                SpanDivisor       = 30.0,
                MinThicknessMm    = 120.0,
                PracticalThicknessesMm = new List<double> { 120.0, 150.0 },
                ThenEveryMm       = 25.0,
            },
            [FlatSlab] = new SlabSystemRule
            {
                Name              = "Flat slab (on columns, no beams)",
                ThicknessEquation = "MAX(span / 32, 200 mm), rounded up to 200, 225, 250 … mm — span = the longest column-to-column span. Rule of thumb, not from a standard",
                SpanBasis         = "column_grid",
                SpanDivisor       = 32.0,
                MinThicknessMm    = 200.0,
                PracticalThicknessesMm = new List<double> { 200.0 },
                ThenEveryMm       = 25.0,
            },
            [HollowBlock] = new SlabSystemRule
            {
                Name              = "Hollow block (one-way ribbed) slab",
                ThicknessEquation = "MAX(span / 20, 250 mm) total depth (block + topping), rounded up to 250, 300, 350 … mm — span = the largest panel's short side. Rule of thumb, not from a standard",
                SpanBasis         = "panel_short",
                SpanDivisor       = 20.0,
                MinThicknessMm    = 250.0,
                PracticalThicknessesMm = new List<double> { 250.0 },
                ThenEveryMm       = 50.0,
            },
            [WaffleSlab] = new SlabSystemRule
            {
                Name              = "Waffle (two-way ribbed) slab",
                ThicknessEquation = "MAX(span / 25, 300 mm) total depth, rounded up to 300, 350, 400 … mm — span = the largest panel's long side. Rule of thumb, not from a standard",
                SpanBasis         = "panel_long",
                SpanDivisor       = 25.0,
                MinThicknessMm    = 300.0,
                PracticalThicknessesMm = new List<double> { 300.0 },
                ThenEveryMm       = 50.0,
            },
            [HollowcorePlank] = new SlabSystemRule
            {
                Name              = "Precast hollowcore plank (one-way, on bearing walls)",
                ThicknessEquation = "span / 35, rounded up to the next 50 mm — span = the largest panel's short side, the plank spanning one way between bearing walls. The ratio is the system catalog's own rule of thumb, not from a standard or a manufacturer's table; real plank depths and bearing lengths come from the manufacturer",
                SpanBasis         = "panel_short",
                SpanDivisor       = 35.0,
                MinThicknessMm    = 0.0,
                PracticalThicknessesMm = new List<double>(),
                ThenEveryMm       = 50.0,
            },
        };

        /// <summary>
        /// The rule for <paramref name="key"/>: the settings' entry first, then the built-in one.
        /// An unknown key falls back to the solid slab (the settings' entry if present).
        /// </summary>
        public static (string Key, SlabSystemRule Rule) Resolve(string key, StructuralLayoutSettings settings)
        {
            // Built afresh each call, so the fallbacks below never see edits made to another copy.
            var built      = Defaults();
            // A blank key means the settings' default system, or solid_slab without settings. A
            // named key is trimmed and lowercased, so " Flat_Slab " resolves as "flat_slab". The
            // default-system string is used as written.
            var normalized = string.IsNullOrWhiteSpace(key)
                ? (settings?.DefaultSlabSystem ?? SolidSlab)
                : key.Trim().ToLowerInvariant();
            // The file entry wins. A key mapped to null in the file is passed over, so the
            // built-in rule applies.
            if (settings?.SlabSystems != null
                && settings.SlabSystems.TryGetValue(normalized, out var fromFile)
                && fromFile != null)
            {
                return (normalized, fromFile);
            }
            // A built-in key still resolves when the file's dictionary lacks it.
            if (built.TryGetValue(normalized, out var builtIn))
            {
                return (normalized, builtIn);
            }
            // For an unknown key, the returned key is solid_slab, not the one asked for, so
            // comparing keys shows that a fallback happened. The settings' solid-slab entry is
            // preferred when non-null; the built-in one always exists.
            return (SolidSlab, settings?.SlabSystems != null && settings.SlabSystems.TryGetValue(SolidSlab, out var d) && d != null ? d : built[SolidSlab]);
        }

        /// <summary>Human name, written into the status line so the client says what it got (5006 P1).</summary>
        [JsonProperty("name")]
        public string Name { get; set; } = "";

        /// <summary>Budget grade: the one-line equation, without any span that depends on the model.</summary>
        [JsonProperty("thickness_equation")]
        public string ThicknessEquation { get; set; } = "";

        /// <summary>Which panel dimension the span is taken from.</summary>
        [JsonProperty("span_basis")]
        public string SpanBasis { get; set; } = "panel_short";

        /// <summary>
        /// Thickness is span divided by this, so a larger divisor gives a thinner slab. A 6 m span
        /// gives 200 mm at 30 and 171 mm at 35.
        /// </summary>
        [JsonProperty("span_divisor")]
        public double SpanDivisor { get; set; } = 30.0;

        /// <summary>Cover + bar radius + half dimension-tolerance, then deflection if it dominates.</summary>
        [JsonProperty("min_thickness_mm")]
        public double MinThicknessMm { get; set; } = 120.0;

        /// <summary>
        /// The named thickness catalog — practical sizes this product actually ships and can form from,
        /// each larger than the last. Empty or absent falls back to <see cref="ThenEveryMm"/> steps.
        /// </summary>
        [JsonProperty("practical_thicknesses_mm", ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<double> PracticalThicknessesMm { get; set; } = new List<double> { 120.0, 150.0 };

        /// <summary>Once past the named sizes, every further standard size is one of these apart.</summary>
        [JsonProperty("then_every_mm")]
        public double ThenEveryMm { get; set; } = 25.0;

        /// <summary>
        /// Optional refinement of the support interface: a cantilevered panel is boosted so
        /// the thickness also covers its free end carried back to the support, <c>cantilever /
        /// divisor</c>, where the cantilever runs from the support to the free edge.
        ///
        /// <para>An interior panel has no such span, so the boost never applies there; and a bridge
        /// that does not know this key applies the rule it has without the refinement. The bridge only
        /// ever boosts, so this can make a slab thicker but never thinner, whatever it is set to.</para>
        /// </summary>
        [JsonProperty("cantilever_divisor")]
        public double CantileverDivisor { get; set; } = 10.0;
    }

    /// <summary>
    /// Rooms whose floor sits below the slab level, recognized by keywords in the room name.
    /// </summary>
    public class RecessedAreaSettings
    {
        /// <summary>
        /// Returns a new dictionary per call, keyed case-insensitively by kind name. Drops are in
        /// metres: 0.1 is 100 mm for wet rooms and 0.05 is 50 mm for kitchens. Keywords cover
        /// English and Arabic room names.
        /// </summary>
        public static Dictionary<string, RecessKind> DefaultKinds() => new Dictionary<string, RecessKind>(StringComparer.OrdinalIgnoreCase)
        {
            ["bathroom"] = new RecessKind
            {
                DropM    = 0.1,
                Keywords = new List<string> { "bath", "toilet", "wc", "w.c", "shower", "lavatory", "restroom", "washroom", "powder", "حمام", "دورة مياه", "تواليت", "مرحاض" },
            },
            ["kitchen"] = new RecessKind
            {
                DropM    = 0.05,
                Keywords = new List<string> { "kitchen", "kitchenette", "مطبخ" },
            },
        };

        [JsonProperty("enabled")]
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// Merged like slab_systems. A file "kinds" entry replaces that kind and leaves the others
        /// at their defaults. A replaced kind that omits drop_m gets 0.1, and one that omits
        /// keywords gets an empty list.
        /// </summary>
        [JsonProperty("kinds")]
        public Dictionary<string, RecessKind> Kinds { get; set; } = DefaultKinds();

        /// <summary>
        /// With floor_drop_max_m this forms a 20–200 mm band. Both default drops, 50 and 100 mm,
        /// lie inside it.
        /// </summary>
        [JsonProperty("floor_drop_min_m")]
        public double FloorDropMinM { get; set; } = 0.02;

        [JsonProperty("floor_drop_max_m")]
        public double FloorDropMaxM { get; set; } = 0.2;
    }

    public class RecessKind
    {
        [JsonProperty("drop_m")]
        public double DropM { get; set; } = 0.1;

        /// <summary>
        /// Replace makes the file's list the whole list. Otherwise Newtonsoft appends to a list the
        /// initializer already filled. practical_thicknesses_mm also uses Replace; without it, a
        /// file catalog of [200] would read as [120, 150, 200].
        /// </summary>
        [JsonProperty("keywords", ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<string> Keywords { get; set; } = new List<string>();
    }

    public class SkyCivConfig
    {
        /// <summary>
        /// 660 s is 11 minutes, 60 s above the 600 s solver_timeout_seconds default.
        /// </summary>
        [JsonProperty("timeout_seconds")]
        public int TimeoutSeconds { get; set; } = 660;

        [JsonProperty("server_transform")]
        public bool ServerTransform { get; set; } = false;

        [JsonProperty("retry_policy")]
        public RetryPolicy RetryPolicy { get; set; } = new RetryPolicy();

        /// <summary>
        /// Distributed live load applied on every slab by the default load-symbol assignment,
        /// in kN/m^2. This is a design assumption the operator can accept or replace before revising
        /// the assignment table — never a value hardcoded into the builder.
        /// </summary>
        [JsonProperty("default_live_load_kNm2")]
        public double DefaultLiveLoad_kNm2 { get; set; } = 2.0;

        /// <summary>
        /// Longest floor span a bay's grid intersections may be apart (FR-5). The SkyCiv
        /// service runs analysis asynchronously: the synchronous route tries, hangs past our
        /// read timeout, and then 400s with a misleading "model logical error" even though
        /// the project is valid and the model holds every result. 7 m is the most any bay
        /// needed to resolve to — so 8 and longer always lost the race, and 7.5 won it only
        /// when the service was fast that day. Override per project if your service
        /// demonstrably analyzes larger bays synchronously.
        /// </summary>
        [JsonProperty("max_bay_span_m")]
        public double MaxBaySpan_m { get; set; } = 7.0;
    }

    public class RetryPolicy
    {
        [JsonProperty("max_attempts")]
        public int MaxAttempts { get; set; } = 3;

        [JsonProperty("backoff_multiplier")]
        public double BackoffMultiplier { get; set; } = 2.0;

        [JsonProperty("initial_delay_ms")]
        public int InitialDelayMs { get; set; } = 1000;
    }

    public class LoadFactors
    {
        [JsonProperty("dead_load")]
        public double DeadLoad { get; set; } = 1.35;

        [JsonProperty("live_load")]
        public double LiveLoad { get; set; } = 1.50;

        [JsonProperty("wind_load")]
        public double WindLoad { get; set; } = 1.50;
    }

    public class MaterialCoefficients
    {
        // ─── Shared ─────────────────────────────────────────────────────
        [JsonProperty("floor_restrains_steel_beams")]
        public bool FloorRestrainsSteelBeams { get; set; } = false;

        [JsonProperty("check_punching")]
        public bool CheckPunching { get; set; } = false;

        [JsonProperty("timber_service_class")]
        public int? TimberServiceClass { get; set; } = null;

        [JsonProperty("national_annex")]
        public string NationalAnnex { get; set; } = "DEFAULT";

        // ─── Steel ──────────────────────────────────────────────────────
        [JsonProperty("gamma_m0")]
        public double GammaM0 { get; set; } = 1.00;

        [JsonProperty("gamma_m1")]
        public double GammaM1 { get; set; } = 1.00;

        // ─── Concrete ───────────────────────────────────────────────────
        [JsonProperty("concrete_gamma_c")]
        public double ConcreteGammaC { get; set; } = 1.50;

        /// <summary>
        /// Under the Eurocode expression fcd = αcc·fck/γc, the 30 MPa fallback strength gives 0.85
        /// × 30 / 1.5 = 17 MPa.
        /// </summary>
        [JsonProperty("concrete_alpha_cc")]
        public double ConcreteAlphaCc { get; set; } = 0.85;

        // ─── Fallback properties ────────────────────────────────────────
        [JsonProperty("fallback_steel_yield_mpa")]
        public double FallbackSteelYield_MPa { get; set; } = 355.0;

        [JsonProperty("fallback_concrete_strength_mpa")]
        public double FallbackConcreteStrength_MPa { get; set; } = 30.0;
    }

    public class RegionalSettings
    {
        [JsonProperty("region")]
        public string Region { get; set; } = "Germany";

        [JsonProperty("unit_system")]
        public string UnitSystem { get; set; } = "metric";

        [JsonProperty("design_code")]
        public string DesignCode { get; set; } = "Eurocode";
    }

    public class ConcreteAssumptions
    {
        [JsonProperty("minimum_reinforcement_ratio")]
        public double MinReinforcementRatio { get; set; } = 0.02;

        [JsonProperty("cover_mm")]
        public double CoverMm { get; set; } = 50.0;

        [JsonProperty("rebar_yield_mpa")]
        public double ConcreteRebarYield_MPa { get; set; } = 500.0;

        [JsonProperty("gamma_s")]
        public double ConcreteGammaS { get; set; } = 1.15;

        [JsonProperty("rho_min_frame")]
        public double ConcreteRhoMinFrame { get; set; } = 0.002;

        [JsonProperty("rho_min_plate")]
        public double ConcreteRhoMinPlate { get; set; } = 0.0013;

        [JsonProperty("slab_bottom_layer_share")]
        public double SlabBottomLayerShare { get; set; } = 0.5;

        [JsonProperty("wall_vertical_share")]
        public double WallVerticalShare { get; set; } = 0.6;
    }

    public class CalculationSettings
    {
        [JsonProperty("node_consolidation_tolerance_mm")]
        public double NodeConsolidationToleranceMm { get; set; } = 1.0;

        [JsonProperty("solver_timeout_seconds")]
        public int SolverTimeoutSeconds { get; set; } = 600;

        [JsonProperty("precision_decimal_places")]
        public int PrecisionDecimalPlaces { get; set; } = 3;

        [JsonProperty("evaluation_points_per_member")]
        public int EvaluationPointsPerMember { get; set; } = 9;
    }

    public class CheckSettings
    {
        [JsonProperty("slenderness_warning_threshold")]
        public double SlendernessWarningThreshold { get; set; } = 100.0;

        [JsonProperty("buckling_beta_factor")]
        public double BucklingBetaFactor { get; set; } = 1.0;

        [JsonProperty("concrete_conservative_factor")]
        public double ConcreteConservativeFactor { get; set; } = 0.8;

        [JsonProperty("check_shear_y")]
        public bool CheckShearY { get; set; } = true;

        [JsonProperty("check_shear_z")]
        public bool CheckShearZ { get; set; } = true;

        [JsonProperty("check_torsion")]
        public bool CheckTorsion { get; set; } = false;

        [JsonProperty("wall_slenderness_limit")]
        public double WallSlendernessLimit { get; set; } = 25.0;

        [JsonProperty("fallback_plate_thickness_m")]
        public double FallbackPlateThickness_m { get; set; } = 0.20;

        [JsonProperty("fallback_concrete_density_kgm3")]
        public double FallbackConcreteDensity_kgm3 { get; set; } = 2400.0;
    }

    public class LoadComboDef
    {
        [JsonProperty("id")]
        public string Id { get; set; } = string.Empty;

        [JsonProperty("name")]
        public string Name { get; set; } = string.Empty;

        [JsonProperty("type")]
        public string Type { get; set; } = "Strength";

        /// <summary>
        /// A combination entry that omits a factor deserializes with 0 for it, not the LoadFactors
        /// value.
        /// </summary>
        [JsonProperty("dead_load_factor")]
        public double DeadLoadFactor { get; set; } = 0.0;

        [JsonProperty("live_load_factor")]
        public double LiveLoadFactor { get; set; } = 0.0;

        [JsonProperty("wind_load_factor")]
        public double WindLoadFactor { get; set; } = 0.0;

        [JsonProperty("snow_load_factor")]
        public double SnowLoadFactor { get; set; } = 0.0;
    }

    public class UiSettings
    {
        [JsonProperty("show_local_axes_by_default")]
        public bool ShowLocalAxesByDefault { get; set; } = false;

        [JsonProperty("heatmap_color_scheme")]
        public string HeatmapColorScheme { get; set; } = "viridis";

        [JsonProperty("export_format")]
        public string ExportFormat { get; set; } = "csv";
    }

    /// <summary>
    /// Row from MaterialProperties.csv. Carries every EN 1993-1-1 / EN 1992-1-1 /
    /// EN 1995-1 / EN 1996-1-1 / EN 1999-1-1 parameter; null means "not applicable
    /// or not specified for this Class+Grade+Region" — callers should fall back to
    /// MaterialCoefficients defaults rather than throw.
    /// </summary>
    public class MaterialRow
    {
        public string Grade { get; set; } = string.Empty;
        public string Class { get; set; } = string.Empty;
        public string Region { get; set; } = string.Empty;

        public double Density { get; set; }
        public double ElasticityModulus { get; set; }
        public double? PoissonsRatio { get; set; }

        public double? Fy { get; set; }
        public double? Fu { get; set; }

        public double? Fck { get; set; }
        public double? Fcd { get; set; }

        public double? Fmk { get; set; }
        public double? Fc0k { get; set; }

        public double? Fvk { get; set; }

        public double? GammaM0 { get; set; }
        public double? GammaM1 { get; set; }
        public double? GammaC { get; set; }
        public double? GammaM { get; set; }

        public double? MinReinforcementRatio { get; set; }

        public double? KmodLT { get; set; }
        public double? KmodMT { get; set; }
        public double? KmodST { get; set; }
    }
}
