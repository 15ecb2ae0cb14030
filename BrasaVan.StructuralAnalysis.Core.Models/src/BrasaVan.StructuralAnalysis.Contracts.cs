using System.Collections.Generic;

namespace BrasaVan.StructuralAnalysis.Core.Models
{
    /// <summary>
    /// Tunable inputs for the capacity checks, grouped so a designer can see at a glance
    /// which numbers came from a code, which are placeholders pending Tekla, and which
    /// reflect a project decision. Defaults reproduce the values the check service had
    /// hardcoded, so an absent record leaves behaviour unchanged.
    /// </summary>
    public sealed record CapacityCheckParameters
    {
        // EN 1993 (steel): partial factor for resistance of cross-sections. 1.0 is the
        // EN 1993 NA UK default.
        public double SteelGammaM0 { get; init; } = 1.0;

        // EN 1992-1-1 (concrete). The National Annex ratification status is recorded but
        // not yet looked up here - these are the EN defaults a UK designer would check
        // against the final NA before issuing a calculation.
        public double ConcreteAlphaCc { get; init; } = 0.85;
        public string NationalAnnex { get; init; } = "DEFAULT";
        public bool FloorRestrainsSteelBeams { get; init; } = false;
        public bool CheckPunching { get; init; } = false;
        public bool UseDesignCodeChecks { get; init; } = false;
        /// <summary>
        /// With the fallback 30 MPa concrete, the EN 1992 design strength alpha_cc × fck / gamma_c
        /// is 0.85 × 30 / 1.5 = 17 MPa.
        /// </summary>
        public double ConcreteGammaC { get; init; } = 1.5;
        public double ConcreteRebarYield_MPa { get; init; } = 500.0;
        /// <summary>
        /// The design rebar yield fyk / gamma_s is 500 / 1.15, about 434.8 MPa.
        /// </summary>
        public double ConcreteGammaS { get; init; } = 1.15;
        public double ConcreteRhoMinFrame { get; init; } = 0.002;
        /// <summary>
        /// This is a ratio of gross section area, not a percentage. At the fallback 0.2 m plate it
        /// is 0.0013 × 200 mm × 1000 mm = 260 mm² per metre width.
        /// </summary>
        public double ConcreteRhoMinPlate { get; init; } = 0.0013;

        // Fallbacks used when a check runs without take-off material data (the engine runs
        // before the blueprint engine, so quantities are not always available).
        public double FallbackSteelYield_MPa { get; init; } = 355.0;
        public double FallbackConcreteStrength_MPa { get; init; } = 30.0;
        /// <summary>
        /// This is computed on every read rather than stored, so a `with` copy that changes
        /// FallbackConcreteStrength_MPa gets a matching label.
        /// </summary>
        public string FallbackConcreteGradeLabel
            => MaterialStrengthClass.ConcreteClassLabel(FallbackConcreteStrength_MPa);

        // EN 1993 (steel): slenderness limit for internal/restrained walls.
        public double WallSlendernessLimit { get; init; } = 25.0;
        /// <summary>
        /// LiveLoadSource matches this value exactly against 2, 3, 4 and 5. Any other value,
        /// including one that is off only by rounding, is reported as user-set. The default 3.0
        /// reads as Category B or C1.
        /// </summary>
        public double LiveLoad_kNm2 { get; init; } = 3.0;

        /// <summary>
        /// Where <c>LiveLoad_kNm2</c> comes from, so the value's basis is visible rather
        /// than implicit. The 2/3/4/5 kN/m² figures were the EN 1991-1-1 Table 6.2
        /// Categories A/B–C1/C2–D1/C3–D2 recommended values; nothing is checked against
        /// that table, so the designer reads off which category they are effectively
        /// designing to. There is deliberately no record for "replace with EN 1991-1-1
        /// Table 6.2 checking" - a building use is a project decision, not something the
        /// engine can determine from the model.
        /// </summary>
        public string LiveLoadSource()
            => LiveLoad_kNm2 switch
            {
                2.0 => "EN 1991-1-1 Table 6.2 Category A (residential) recommended value; National Annex may differ",
                3.0 => "EN 1991-1-1 Table 6.2 Category B (offices) or C1 recommended value; National Annex may differ",
                4.0 => "EN 1991-1-1 Table 6.2 Category C2 or D1 recommended value; National Annex may differ",
                5.0 => "EN 1991-1-1 Table 6.2 Category C3, C4, C5 or D2 recommended value; National Annex may differ",
                _ => "set by the user or building use, not checked against EN 1991-1-1 Table 6.2; National Annex may differ",
            };
        public double UlsDeadLoadFactor { get; init; } = 1.35;
        public double UlsLiveLoadFactor { get; init; } = 1.5;
        public double MaxBaySpan_m { get; init; } = 7.0;
        public double FallbackPlateThickness_m { get; init; } = 0.2;
        /// <summary>
        /// With the fallback 0.2 m thickness this gives 480 kg per m² of plate.
        /// </summary>
        public double FallbackConcreteDensity_kgm3 { get; init; } = 2400.0;
        public double BucklingBetaFactor { get; init; } = 1.0;
        public double SteelYoungsModulus_MPa { get; init; } = 210000.0;
        /// <summary>
        /// This is held as its own input rather than derived from the modulus. 210000 / (2 × 1.3)
        /// is about 80800, not 81000.
        /// </summary>
        public double SteelShearModulus_MPa { get; init; } = 81000.0;
        public double SteelGammaM1 { get; init; } = 1.0;

        /// <summary>
        /// When true, compression members are checked to EN 1993-1-1 §6.3.1 (buckling
        /// reduction chi) instead of the conservative squash limit. Off by default so
        /// existing demo projects keep their passing results; enable for real projects.
        /// </summary>
        public bool UseEn1993MemberCheck { get; init; } = false;
        public bool UsePlateFeaDemand { get; init; } = true;
        /// <summary>
        /// This is a fraction, so the default 0.95 stands for the 95th percentile.
        /// </summary>
        public double PlateFeaDemandPercentile { get; init; } = 0.95;

        /// <summary>
        /// Multiplier that corrects a reinforcement density overstated by the modelling
        /// workflow. Raw take-off data shows slab bottom reinforcement at ~3-5x Eurocode
        /// Part 2 Table A.102 values and shear rebar at a near-constant ~8.5 kg/m3 across
        /// every building type, so the reported totals are not plausible as they stand and
        /// are scaled down by this factor. It is a placeholder, not a project decision: the
        /// right value depends on the actual modelling method behind the overstatement and
        /// should be replaced once that is known. Setting it to 1.0 reports the values
        /// unadjusted.
        /// </summary>
        public double FeaPlausibilityFactor { get; init; } = 3.0;
        public double ConcreteCover_m { get; init; } = 0.05;
        /// <summary>
        /// There is no default here. Null leaves the value unset, unlike the timber partial factors
        /// below, which always carry a number.
        /// </summary>
        public double? TimberKmod { get; init; }
        public int? TimberServiceClass { get; init; }
        public double TimberGammaMSolid { get; init; } = 1.3;
        public double TimberGammaMGlulam { get; init; } = 1.25;
        /// <summary>
        /// Null means no characteristic strength has been given. There is no fallback value as
        /// there is for steel and concrete.
        /// </summary>
        public double? MasonryCharacteristicStrength_MPa { get; init; }
        public double MasonryGammaM { get; init; } = 2.5;
        public double MasonrySlendernessLimit { get; init; } = 27.0;

        /// <summary>
        /// Casts a 1.0 kN/m2 dead load over every storey whether or not the model holds
        /// slabs, and layers in a finishes/partition allowance. Steel framing is the
        /// obvious case: it only carries floor loads once slabs exist, and the self-weight
        /// fallback only sizes them. On by default - flooring is as much a part of a real
        /// floor as its steel - but the finishes/partition allowance follows the dead-load
        /// factor, so a project that has already carried those loads elsewhere can switch
        /// it off or use the narrower flooring-only deduction.
        /// </summary>
        public bool ApplyFloorLoads { get; init; } = true;

        /// <summary>
        /// Surface finishes over the storey, carried on the floor dead-load factor.
        /// </summary>
        public double FloorFinishes_kNm2 { get; init; } = 0.8;

        /// <summary>
        /// Allowance for partition walls. EN 1991-1-1 §6.3.1.2(8) expresses it as a uniform
        /// load where the partitions are not modelled - such partitions represent at least
        /// 1 kN/m2 and weigh no more than 3 kN/m2 per metre of length, so 1.0 is the
        /// standard value for an unmodelled layout, and 0.5 is the floor of the range.
        /// </summary>
        public double PartitionLoad_kNm2 { get; init; } = 1.0;

        /// <summary>
        /// Take-off coefficient (kg/m3 per layer) - how much reinforcing steel gets ordered
        /// for each cubic meter of slab or wall - keyed by <see cref="MemberKind.Slab"/> and
        /// <see cref="MemberKind.Wall"/>. FEA peak demand is not what determines the rebar
        /// layers; the structural utilisation ratio does.
        /// </summary>
        public Dictionary<string, double> ReinforcementKgPerM3 { get; init; }
            = new Dictionary<string, double>
            {
                    [MemberKind.Slab] = 150.0,  // top+bottom layers in the main slab body
                    [MemberKind.Wall] = 100.0,  // both faces + ties/links
            };
        /// <summary>
        /// With the default slab rate of 150 kg/m³, a 0.50 share is 75 kg/m³.
        /// </summary>
        public double SlabBottomLayerShare { get; init; } = 0.50;
        /// <summary>
        /// With the default wall rate of 100 kg/m³, a 0.60 share is 60 kg/m³.
        /// </summary>
        public double WallVerticalShare { get; init; } = 0.60;
    }
}
