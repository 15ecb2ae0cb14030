using System;
using System.Collections.Generic;

namespace BrasaVan.Sustainability.Contracts.Domain
{
    /// <summary>
    /// One result row per element: identity, quantities, matched carbon and cost, and energy and
    /// sizing figures. Nothing here computes or validates, so related figures agree only if whoever
    /// fills them keeps them in step.
    /// </summary>
    public class ElementData
    {
        public long ElementId { get; set; }
        public string UniqueId { get; set; }
        public string ElementName { get; set; }
        public string Category { get; set; }
        public string FamilyName { get; set; }
        public string FamilyTypeName { get; set; }
        public string MaterialName { get; set; }
        public string MaterialClass { get; set; }

        /// <summary>
        /// Instance-level material, where the host sets one on the element while the
        /// element keeps the name "Unassigned" and this holds the real material.
        /// Matching may use it; it never replaces MaterialName.
        /// </summary>
        public string InstanceMaterialName { get; set; }
        /// <summary>
        /// The resolved volume in cubic metres, after the source fallback and the sanity cap.
        /// </summary>
        public double Volume { get; set; }

        /// <summary>
        /// The element's bounding box volume in cubic metres, taken before the sanity cap could
        /// replace the modelled volume with it. It stands beside the modelled volume in the result,
        /// because the bounding box is the element's overall extent and says nothing about which
        /// of it is material, so a modelled volume far below it is a visible shortfall rather than
        /// a measurement. Null when the element does not report one.
        /// </summary>
        public double? BoundingBoxVolumeM3 { get; set; }
        /// <summary>
        /// Which source supplied the volume, and what happened to it, for example
        /// "Modelled (19.05 m3); capped at the bounding box (8 m3)". It spells out why a figure
        /// is not what the element reports directly, and a shortfall below the element's bounding
        /// box is named rather than left to be read as a measurement.
        /// </summary>
        public string VolumeSource { get; set; }

        /// <summary>The element's plan area in square metres, for a slab, floor or roof.</summary>
        public double Area { get; set; }
        /// <summary>
        /// Nullable beside Area: null means no area was reported, whereas Area can only fall back
        /// to 0.
        /// </summary>
        public double? AreaM2 { get; set; }

        /// <summary>A panel's thickness in metres, for a wall, floor, ceiling or roof.</summary>
        public double? ThicknessM { get; set; }
        /// <summary>
        /// In metres; null where the element reports no length.
        /// </summary>
        public double? LengthM { get; set; }

        /// <summary>
        /// The element's placement in the building, classified by its bounding box rather
        /// than named: "Above grade", "Below grade" or "Mixed grade", with
        /// "Grade unknown" where no bounding box is available. In the same ordering as
        /// the material breakdown, so the two groupings do not disagree.
        /// </summary>
        public string Level { get; set; }

        /// <summary>
        /// The construction phase the element's assigned state runs through, named by its
        /// account as "Scope: ..." or "Global: ..." when the model carries more than one
        /// and by the single construction phase where it has only one, so the phases in
        /// this column are always the phases of one model. Empty where the element has no
        /// assigned state to speak of.
        /// </summary>
        public string Phase { get; set; }

        public string SurfaceType { get; set; }
        public string Orientation { get; set; }  // Wall orientation: N/NE/E/SE/S/SW/W/NW/Horizontal

        /// <summary>
        /// Per-element U-value override in W/m2K, the worksheet column that can override
        /// any surface explicitly. Positive-or-null: a value larger than zero takes
        /// precedence over the assembly-derived U.
        /// </summary>
        public double? UValueOverride { get; set; }

        /// <summary>
        /// Envelope area in m2 for a heating/cooling load geometry check, set only
        /// where the host exposes a geometry-backed area. Null on every other host.
        /// </summary>
        public double? EnvelopeAreaM2 { get; set; }

        /// <summary>
        /// Wall function, classified in the extractor: Exterior, Interior, UnderGround or
        /// Retaining. The energy-loss view counts Exterior walls only.
        /// </summary>
        public string WallFunction { get; set; }

        /// <summary>
        /// Whether a wall's boundary runs along the building footprint perimeter. Null where
        /// it cannot be tested, for example a curved wall.
        /// </summary>
        public bool? WallOnFootprintBoundary { get; set; }

        /// <summary>
        /// Whether the wall is an accessory or planter, so planter side walls do not cost
        /// as building walls and keep their own detection entry.
        /// </summary>
        public bool? WallIsAccessory { get; set; }

        /// <summary>
        /// True when the model supplied no assembly U-value for this surface, so the
        /// calculation used a default. A model that gives none must display the
        /// assumption rather than appear to contain an assembly property.
        /// </summary>
        public bool UValueIsAssumed { get; set; }

        /// <summary>
        /// Zero until a material id is assigned; a long, like ElementId.
        /// </summary>
        public long MaterialId { get; set; }
        public double MaterialDensity { get; set; }

        /// <summary>What the Embodied carbon method was: GWP-tagged, or Carbon-tagged with a density.</summary>
        public string EciChosenBy { get; set; }

        /// <summary>A uniformat line the user matched by hand, kept through a re-run.</summary>
        public string SavedPairRecordName { get; set; }
        /// <summary>The factor the hand-matched line carried.</summary>
        public double SavedPairFactor { get; set; }
        /// <summary>The unit the hand-matched line carried.</summary>
        public string SavedPairUnit { get; set; }
        /// <summary>What the hand-matched line was: GWP-tagged, or Carbon-tagged with a density.</summary>
        public string SavedPairChosenBy { get; set; }

        /// <summary>
        /// Nullable: null means no per-element cost override was set.
        /// </summary>
        public double? CostEurM3Override { get; set; }
        public string MatchBasis { get; set; }
        public string DensitySource { get; set; }
        public double EciRecordDensity { get; set; }
        /// <summary>
        /// DensityUsedKgM3, DensityBasis and DensityWarning line up with KgM3, Basis and Warning on
        /// DensityRule.Choice.
        /// </summary>
        public double DensityUsedKgM3 { get; set; }
        public string DensityBasis { get; set; }
        public string DensityWarning { get; set; }

        /// <summary>Carbon per cubic metre of the matched or constructed material, in kgCO2e/m3.</summary>
        public double EmbodiedCarbon { get; set; }

        /// <summary>
        /// The unit <see cref="EmbodiedCarbon"/> is expressed in, so the worksheet and claim
        /// labels carry the stated unit rather than a hardcoded per-m3 assumption.
        /// Defaults to kgCO2e/m3 for every host path that leaves it unset.
        /// </summary>
        public string CarbonUnit { get; set; } = "kgCO2e/m3";

        /// <summary>
        /// Defaults to "Unknown" rather than null, so an unset stage still prints as a word.
        /// </summary>
        public string EpdStage { get; set; } = "Unknown";

        public double MaterialCost { get; set; }
        /// <summary>
        /// No range is enforced here, and it starts at 0. InstanceMaterialOverride, by contrast,
        /// defaults its confidence to 0.5.
        /// </summary>
        public double Confidence { get; set; }

        /// <summary>
        /// Where the embodied carbon figure came from: the record's source, or the constructed
        /// material the user assembled from layers. Every row in the Materials tab carries one,
        /// so a figure can always be traced back to a reference rather than appearing unsourced.
        /// </summary>
        public string DataSource { get; set; }
        public string MatchedRecordName { get; set; }
        public string MatchedRecordId { get; set; }

        /// <summary>
        /// Not nullable, so an unknown date stays at DateTime.MinValue and cannot be told apart
        /// from that value.
        /// </summary>
        public DateTime SourceDate { get; set; }
        /// <summary>
        /// Null where no strength was stated.
        /// </summary>
        public double? StatedStrengthMpa { get; set; }

        /// <summary>
        /// True where a match was accepted although the record is not sourced from the project's
        /// reference standard, so that becomes visible rather than silent.
        /// The calculation is unchanged.
        /// </summary>
        public bool SourceIsForeign { get; set; }

        /// <summary>
        /// Whether the user has overridden the carbon match for this element (property or worksheet).
        /// The preview uses this to show a single total row (the override) instead of splitting it
        /// against the geometry-calculated total.
        /// </summary>
        public bool HasInstanceCarbonOverride { get; set; }

        /// <summary>The user's record name for the per-instance GWP/density override; populated when the override came from the worksheet so the next run can pre-populate the row.</summary>
        public string CarbonRecordNameOverride { get; set; }

        /// <summary>
        /// The source of the per-instance GWP/density override, kept only because the worksheet
        /// field it came from may have been empty when the result was built.
        /// </summary>
        public string CarbonDatabaseSourceOverride { get; set; }

        /// <summary>Total embodied carbon in kg CO2e (volume * density * carbon intensity).</summary>
        public double TotalCarbon { get; set; }

        /// <summary>
        /// Reinforcement quantity in kg, present only when the material name carries an "RC" /
        /// "Reinforced" cue and a reinforcement fraction exists for its class. It is then
        /// modelled as separate geometry: the concrete's own figures are computed net of this
        /// mass, and the steel follows as this quantity at the reference rate, so the embodied
        /// carbon, ECI and CapEx and the takeoff all carry it. Zero where the cue is absent.
        /// The name cue is an estimate of intent, not a count of bars, and the result says so.
        /// </summary>
        public double ReinforcementKg { get; set; }

        /// <summary>The reinforcement's own embodied carbon, in kg CO2e.</summary>
        public double ReinforcementCarbonKg { get; set; }

        /// <summary>The reinforcement's cost, at the class rate.</summary>
        public double ReinforcementCost { get; set; }

        /// <summary>Total material cost (volume * cost per m3), in the project's currency.</summary>
        public double TotalCost { get; set; }

        /// <summary>
        /// Which currency or denominator TotalCost is expressed in
        /// (for example "EUR/m3"). Distinctly labelled so a cost figure is never
        /// interpreted as a carbon figure.
        /// </summary>
        public string CostBasis { get; set; }
        /// <summary>
        /// The cost's provenance, kept apart from CostBasis, which gives its unit.
        /// </summary>
        public string CostSource { get; set; }

        /// <summary>Embodied carbon cost (EUR) = EmbodiedCarbon * carbon price per kgCO2e.</summary>
        public double CarbonCost { get; set; }

        /// <summary>Annual operational energy in EUR/m2, priced through the carbon accounting
        /// reference's electricity price. Shown apart from the embodied material cost.</summary>
        public double OperationalEnergyAnnual { get; set; }

        /// <summary>Discounted operational energy cost over the analysis period, EUR/m2.</summary>
        public double OperationalEnergyCost { get; set; }

        /// <summary>HVAC sizing. All zero where no MEP lookup supplied them.</summary>
        public double HeatingLoad { get; set; }

        /// <summary>
        /// Same unit as HeatingLoad, in kW, since MaximumDemand takes the larger of the two, and
        /// zero where no MEP lookup supplied it.
        /// </summary>
        public double CoolingLoad { get; set; }

        /// <summary>
        /// Load divided by the element's rated capacity, for equipment recognised as MEP
        /// plant. Null where either figure is missing or either is zero: a ratio against an
        /// absent capacity is not a number, and reporting it as 0% would read as a result.
        /// </summary>
        public double? CapacityRatio { get; set; }

        /// <summary>
        /// The maximum design demand for the element: the larger of its heating and cooling
        /// loads in kW. Calculated and reported only where a capacity to compare it with exists.
        /// Null otherwise, since a number beside an absent capacity has nothing to be checked
        /// against.
        /// </summary>
        public double? MaximumDemand { get; set; }

        /// <summary>
        /// The plant as sized right now, measured against the maximum design demand. Null
        /// where there is no element capacity.
        /// </summary>
        public CapacitySizing CapacitySizing { get; set; }

        /// <summary>
        /// As-sized side by side with right-sized: the existing plant measured against its
        /// right-size, whatever that size is. Null wherever the comparison is not drawable.
        /// </summary>
        public RightSizingElementResult RightSizing { get; set; }

        /// <summary>
        /// What the demand comparison is measured against.
        /// </summary>
        public double? DesignCapacity { get; set; }

        /// <summary>
        /// The material's constructed-up layers, populated only where the catalog supplied a real
        /// per-material composition. Empty on every other path.
        /// </summary>
        public System.Collections.Generic.List<MaterialLayer> Layers { get; set; }

        /// <summary>The element's SSD score.</summary>
        public double SSDScore { get; set; }

        /// <summary>The element's own SSD contribution.</summary>
        public double SSDContribution { get; set; }

        /// <summary>
        /// Biogenic GWP (GWP-biogenic) in kgCO2e/m3, EN 15804+A2 A1-A3. Kept apart from
        /// total GWP (a timber element's carbon storage is not subtracted from its total),
        /// so the preview shows it as an additional informational column. NaN where the
        /// chosen record carries no biogenic figure.
        /// </summary>
        public double GwpBiogenic { get; set; } = double.NaN;

        /// <summary>
        /// Biogenic carbon content in kgCO2e, where the record reports it; NaN otherwise.
        /// </summary>
        public double BiogenicCarbonKg { get; set; } = double.NaN;

        /// <summary>
        /// 1 = mainstream structural material; less than 1 = more structurally efficient; greater than 1 = less efficient.
        /// </summary>
        public double StructuralEfficiencyMultiplier { get; set; } = 1.0;

        /// <summary>
        /// True when the embodied figure came from a reused-material record or the old-building
        /// type path. The master export's embodied-carbon reuse test reads only this flag, so the
        /// badge in the preview and the reuse claim can never disagree about the same element.
        /// </summary>
        public bool IsReused { get; set; } = false;
    }
}
