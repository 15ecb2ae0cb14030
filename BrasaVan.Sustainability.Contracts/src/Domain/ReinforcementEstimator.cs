using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BrasaVan.Sustainability.Contracts.Domain
{
    /// <summary>
    /// A steel reinforcement factor: the record it came from, its embodied-carbon value and unit,
    /// and the steel density used to convert it.
    /// </summary>
    public sealed class RebarMaterial
    {
        public string Name { get; set; }

        /// <summary>Where the factor came from.</summary>
        public string Source { get; set; }

        /// <summary>The record or EPD number, so a workshop can show where the figure came from and follow it up.</summary>
        public string RecordIdentifier { get; set; }

        public double Value { get; set; }
        public string Unit { get; set; } = "kgCO2e/kg";
        public double Confidence { get; set; } = 1.0;

        /// <summary>
        /// Steel density in kg/m3, used to turn a kgCO2e/m3 record into kgCO2e/kg.
        /// </summary>
        public double DensityKgM3 { get; set; }

        /// <summary>Steel cost in EUR per m3, when known.</summary>
        public double? CostEurM3 { get; set; }

        /// <summary>Steel density used when none is given, kg/m3.</summary>
        public const double FallbackSteelDensityKgM3 = 7850.0;

        /// <summary>Built-in reinforcement factor. CO2data.fi record 7000000301, 0.67 kgCO2e/kg of steel.</summary>
        public static RebarMaterial CreateDefault() => new()
        {
            Name = "Steel rebar for concrete reinforcement",
            Source = "CO2data.fi",
            RecordIdentifier = "7000000301",
            Value = 0.67,
            Unit = "kgCO2e/kg",
            DensityKgM3 = FallbackSteelDensityKgM3,
            Confidence = 1.0,
        };

        /// <summary>True when this is the built-in factor rather than a choice from the Material Library.</summary>
        public bool IsDefault
        {
            get
            {
                // Only the record identifier and source are compared, ignoring case. A record with
                // the built-in identifier but a changed value, unit or density still counts as the
                // default.
                var builtIn = CreateDefault();
                return string.Equals(RecordIdentifier, builtIn.RecordIdentifier, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(Source, builtIn.Source, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>The steel density to use, never zero or negative.</summary>
        public double EffectiveDensityKgM3 => DensityKgM3 > 0 ? DensityKgM3 : FallbackSteelDensityKgM3;

        /// <summary>
        /// kgCO2e per kg of steel from the record as it stands, or null when the unit cannot be
        /// converted. kg-based records are used as they are; m3-based records are divided by density.
        /// </summary>
        public double? KgCo2ePerKg()
        {
            // A zero or negative value gives null. The allowance then falls back to the built-in
            // factor instead of counting zero carbon.
            if (Value <= 0) return null;
            // Spaces are removed, "³" becomes "3" and the text is lowercased, so "kgCO2e / m³"
            // matches "kgco2e/m3". A null unit becomes empty and converts to null.
            var unit = (Unit ?? string.Empty).Replace(" ", "").Replace("³", "3").ToLowerInvariant();
            if (unit == "kgco2e/kg") return Value;
            // Uses the record's own density, not the 7850 fallback, so an m3 record with no
            // density gives null. Example: 5495 kgCO2e/m3 / 7850 kg/m3 = 0.7 kgCO2e/kg.
            if (unit == "kgco2e/m3" && DensityKgM3 > 0) return Value / DensityKgM3;
            return null;
        }

        public string Describe()
        {
            // The built-in record reads "CO2data.fi, Steel rebar for concrete reinforcement
            // (record 7000000301)". The record part is dropped when the identifier is blank.
            var identifier = string.IsNullOrWhiteSpace(RecordIdentifier) ? string.Empty : " (record " + RecordIdentifier + ")";
            return Source + ", " + Name + identifier;
        }
    }

    /// <summary>
    /// Steel per m3 of reinforced concrete for each Revit category, with optional overrides, an
    /// exposure uplift and the carbon factor used to price that steel.
    /// </summary>
    public sealed class ReinforcementAllowance
    {
        public bool Enabled { get; set; }

        /// <summary>
        /// The chosen steel factor, picked from the Material Library. When no factor is given the
        /// built-in value is used.
        /// </summary>
        public RebarMaterial Rebar { get; set; } = RebarMaterial.CreateDefault();

        /// <summary>Optional overrides in kg/m3 of reinforced concrete, keyed by Revit category. These win over the source defaults.</summary>
        public Dictionary<string, double> KgPerM3ByCategory { get; set; }

        /// <summary>
        /// When on, the category's exposure uplift multiplies whichever base figure was chosen,
        /// overrides included.
        /// </summary>
        public bool ApplyExposedUplift { get; set; }

        /// <summary>
        /// Optional overrides as a PERCENTAGE OF STEEL MASS PER UNIT VOLUME, keyed by Revit category.
        /// Each is converted to kg/m3 with the reference steel density of 7850 kg/m3, so 1% is
        /// 78.5 kg/m3 of reinforced concrete.
        /// </summary>
        public Dictionary<string, double> PercentByCategory { get; set; }

        /// <summary>The factor the calculations use: the chosen record, or the built-in value when none was given.</summary>
        public double FactorKgCo2ePerKg
            => (Rebar ?? RebarMaterial.CreateDefault()).KgCo2ePerKg() is { } kg
                ? kg
                : RebarMaterial.CreateDefault().Value;   // a chosen record in the wrong unit falls back rather than going to zero

        /// <summary>
        /// True when a record was chosen but its unit could not be converted to kgCO2e/kg, so the
        /// built-in factor is used instead.
        /// </summary>
        public bool FactorFellBackToDefault
            => Rebar != null && Rebar.KgCo2ePerKg() is null;

        /// <summary>
        /// Source text for the screen: the chosen record, or the built-in one when no choice was given
        /// or the choice could not be used.
        /// </summary>
        public string FactorSource
            => (!FactorFellBackToDefault ? (Rebar ?? RebarMaterial.CreateDefault()).Describe() : RebarMaterial.CreateDefault().Describe());

        /// <summary>The steel density of the chosen record.</summary>
        public double SteelDensityKgM3 => (Rebar ?? RebarMaterial.CreateDefault()).EffectiveDensityKgM3;

        /// <summary>kg/m3 of reinforced concrete for a percentage of steel mass per unit volume.</summary>
        public static double PercentToKgPerM3(double percent) => percent / 100.0 * RebarMaterial.FallbackSteelDensityKgM3;

        /// <summary>
        /// The uplift is applied after the base is chosen. Example: Structural Framing takes the
        /// Beams midpoint of 300 kg/m3, +100% gives 600. Walls take 85 kg/m3, +50% gives 127.5.
        /// </summary>
        public double KgPerM3For(string category)
        {
            var baseKgPerM3 = BaseKgPerM3For(category);
            return ApplyExposedUplift
                ? baseKgPerM3 * (1.0 + ReinforcementDefaults.ExposedUpliftPercentFor(category) / 100.0)
                : baseKgPerM3;
        }

        /// <summary>
        /// Precedence is a kg/m3 override, then a percent override, then the source default, then
        /// 0. A blank category is always 0. Negative overrides are clamped to 0.
        /// </summary>
        private double BaseKgPerM3For(string category)
        {
            if (string.IsNullOrWhiteSpace(category)) return 0;
            if (TryFind(KgPerM3ByCategory, category, out var direct)) return Math.Max(0, direct);
            // The percent converts with the fixed 7850 kg/m3, not the chosen record's density.
            // Example: 1.5% gives 117.75 kg/m3.
            if (TryFind(PercentByCategory, category, out var percent)) return Math.Max(0, PercentToKgPerM3(percent));
            return ReinforcementDefaults.KgPerM3For(category) ?? 0;
        }

        /// <summary>Reinforcement expressed as a percentage of steel mass per unit volume, converted from kg/m3.</summary>
        public double PercentFor(string category) => KgPerM3For(category) / SteelDensityKgM3 * 100.0;

        /// <summary>
        /// A zero or negative concrete volume gives no steel. Example: 2 m3 of Structural Columns
        /// at 325 kg/m3 gives 650 kg.
        /// </summary>
        public double SteelKg(string category, double concreteVolumeM3)
            => concreteVolumeM3 <= 0 ? 0 : concreteVolumeM3 * KgPerM3For(category);

        /// <summary>
        /// A linear scan with a case-insensitive comparison, so keys match whatever comparer the
        /// dictionary was built with. If two keys differ only by case, the first one enumerated
        /// wins.
        /// </summary>
        private static bool TryFind(Dictionary<string, double>? map, string category, out double value)
        {
            value = 0;
            if (map is null) return false;
            foreach (var pair in map)
                if (string.Equals(pair.Key, category, StringComparison.OrdinalIgnoreCase))
                {
                    value = pair.Value;
                    return true;
                }
            return false;
        }
    }

    /// <summary>
    /// One material row from the Prova Surveying "Reinforcement Estimates" page (see
    /// <see cref="ReinforcementDefaults.SourceCitation"/>): the min-max range in kg of steel per m3
    /// of reinforced concrete, as the source prints it.
    /// </summary>
    public sealed class ReinforcementSourceRow
    {
        /// <summary>
        /// Min and max are kept as printed. A single-figure row such as Capping beams has min equal
        /// to max, so its midpoint is that figure. Example: Columns 200-450 gives a midpoint of
        /// 325.
        /// </summary>
        public ReinforcementSourceRow(string element, double min, double max)
        {
            Element = element;
            MinKgPerM3 = min;
            MaxKgPerM3 = max;
        }

        /// <summary>The element name exactly as the source lists it, for example "Ribbed floor slabs".</summary>
        public string Element { get; }

        public double MinKgPerM3 { get; }
        public double MaxKgPerM3 { get; }

        /// <summary>
        /// The default the tool uses for a row. A single published number would be too precise for a
        /// figure the source itself gives as a range, so the default is the midpoint and the range is
        /// shown with it.
        /// </summary>
        public double MidpointKgPerM3 => (MinKgPerM3 + MaxKgPerM3) / 2.0;
    }

    /// <summary>
    /// Which source row a Revit category takes its reinforcement from, and the exact wording that
    /// explains the mapping. Revit's "Structural Foundations" covers bases, footings, pile caps,
    /// rafts and ground beams, so it cannot be a one-to-one mapping and the note says which single
    /// source row stands for it.
    /// </summary>
    public sealed class ReinforcementDefault
    {
        /// <summary>
        /// When exactMatch is false, Source adds a note that the row is the nearest one rather than
        /// an exact row.
        /// </summary>
        public ReinforcementDefault(string category, ReinforcementSourceRow row, bool exactMatch, string mappingNote)
        {
            Category = category;
            Row = row;
            ExactMatch = exactMatch;
            MappingNote = mappingNote;
        }

        /// <summary>The Revit category name the element reports, spelled exactly as Revit does.</summary>
        public string Category { get; }

        /// <summary>The source row the default comes from.</summary>
        public ReinforcementSourceRow Row { get; }

        /// <summary>True when there is a source row matching this category; false when the mapping is interpretive.</summary>
        public bool ExactMatch { get; }

        /// <summary>How the mapping works. Shown where the reinforcement defaults are displayed.</summary>
        public string MappingNote { get; }

        /// <summary>The default actually used for this category, kg of steel per cubic metre of reinforced concrete.</summary>
        public double? KgPerM3 => Row?.MidpointKgPerM3;

        /// <summary>
        /// Null, like KgPerM3, when there is no source row.
        /// </summary>
        public double? RangeMinKgPerM3 => Row?.MinKgPerM3;
        public double? RangeMaxKgPerM3 => Row?.MaxKgPerM3;

        /// <summary>Plain text naming the source, for the workshop screen and the saved log.</summary>
        public string Source
            => Row is null
                ? ReinforcementDefaults.SourceCitation
                : ReinforcementDefaults.SourceCitation
                    + "; row '" + Row.Element + "' " + Fmt(Row.MinKgPerM3) + "-" + Fmt(Row.MaxKgPerM3)
                    + " kg/m3, default is the midpoint " + Fmt(Row.MidpointKgPerM3)
                    + (ExactMatch ? string.Empty : "; nearest documented row, no exact row for this category");

        /// <summary>
        /// Up to two decimals, culture-invariant, so "85" rather than "85.00". A Walls entry reads
        /// "row 'Walls normal' 70-100 kg/m3, default is the midpoint 85".
        /// </summary>
        private static string Fmt(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);
    }

    /// <summary>An uplift for exposed elements of a category, as a percentage added to the base figure.</summary>
    public sealed class ReinforcementExposureUplift
    {
        public ReinforcementExposureUplift(string category, double percent)
        {
            Category = category;
            Percent = percent;
        }

        /// <summary>The Revit category the uplift applies to, spelled exactly as Revit does.</summary>
        public string Category { get; }

        /// <summary>The uplift as a percent, for example 100 adds 100%.</summary>
        public double Percent { get; }
    }

    /// <summary>
    /// Static fields initialise in textual order. SourceRows must stay above Table, which reads it
    /// through Row, and SourceCitation above ExposedUpliftSource. A Table name missing from
    /// SourceRows makes First throw, which fails the whole type's initialisation.
    /// </summary>
    public static class ReinforcementDefaults
    {
        /// <summary>
        /// "Reinforcement Estimates", Prova Surveying Ltd. The figures this section uses are taken
        /// from that source itself.
        /// </summary>
        public const string SourceName = "Prova Surveying Ltd, \"Reinforcement Estimates\"";

        public const string SourceUrl = "http://www.provauk.com/reinforcement-estimates.html";

        /// <summary>Date the figures below were taken from the source.</summary>
        public const string SourceRetrieved = "2026-10-07";

        public static readonly string SourceCitation
            = SourceName + ", " + SourceUrl + ", retrieved " + SourceRetrieved;

        /// <summary>
        /// The source table itself, kg/m3 of reinforced concrete. Every row of the published table is
        /// here, including the ones the Revit categories below do not take a value from.
        /// </summary>
        public static readonly IReadOnlyList<ReinforcementSourceRow> SourceRows = new List<ReinforcementSourceRow>
        {
            new("Bases",                  90,  130),
            new("Beams",                  250, 350),
            new("Capping beams",          135, 135),
            new("Columns",                200, 450),
            new("Ground beams",           230, 330),
            new("Footings",               70,  100),
            new("Pile caps",              110, 150),
            new("Plate slabs",            95,  135),
            new("Rafts",                  115, 115),
            new("Retaining walls",        110, 150),
            new("Ribbed floor slabs",     80,  120),
            new("Slabs one way",          75,  125),
            new("Slabs two way",          67,  135),
            new("Stairs",                 130, 170),
            new("Tie beams",              130, 170),
            new("Transfer slabs",         150, 150),
            new("Walls normal",           70,  100),
            new("Walls wind",             90,  150),
        };

        /// <summary>The source row for a name exactly as the source spells it.</summary>
        private static ReinforcementSourceRow Row(string element)
            => SourceRows.First(r => string.Equals(r.Element, element, StringComparison.Ordinal));

        /// <summary>
        /// One entry per Revit category. Categories the source has no exact row for (Structural
        /// Foundations, Floors, Roofs and Walls) take the nearest source row, with the mapping
        /// spelled out in <see cref="ReinforcementDefault.MappingNote"/> and on screen.
        /// </summary>
        public static readonly IReadOnlyList<ReinforcementDefault> Table = new List<ReinforcementDefault>
        {
            new("Structural Foundations", Row("Bases"), exactMatch: false,
                "Foundations cover bases, footings, pile caps, rafts and ground beams, which the source lists separately and the model does not tell apart; 'Bases' is the nearest row."),
            new("Structural Columns",     Row("Columns"), exactMatch: true,  mappingNote: "Columns match the source row."),
            new("Structural Framing",     Row("Beams"),   exactMatch: true,
                mappingNote: "Beams match the source row; ground, tie and capping beams have their own rows and are not told apart."),
            new("Floors",                 Row("Plate slabs"), exactMatch: false,
                "Floors may be one way, two way, ribbed, plate or transfer slabs, which the model does not tell apart; 'Plate slabs' is the nearest row."),
            new("Roofs",                  Row("Plate slabs"), exactMatch: false,
                "The source has no roof row; 'Plate slabs' is the nearest row for a concrete roof slab."),
            new("Walls",                  Row("Walls normal"), exactMatch: false,
                "Walls may be normal, wind-loaded or retaining walls, which the model does not tell apart; 'Walls normal' is the nearest row."),
            new("Stairs",                 Row("Stairs"), exactMatch: true, mappingNote: "Stairs match the source row."),
        };

        /// <summary>Exposure uplifts: beams +100%, columns +15%, walls +50%.</summary>
        public static readonly IReadOnlyList<ReinforcementExposureUplift> ExposedUplifts = new List<ReinforcementExposureUplift>
        {
            new("Structural Framing", 100),
            new("Structural Columns", 15),
            new("Walls",              50),
        };

        /// <summary>Plain text naming the uplift's source, for the workshop screen and the saved log.</summary>
        public static readonly string ExposedUpliftSource = SourceCitation + "; for exposed elements add beams +100%, columns +15%, walls +50%";

        /// <summary>
        /// The uplifts as one sentence for the screen, for example "Adds 100% to beams, 15% to columns and 50% to walls.".
        /// </summary>
        public static string ExposedUpliftHint
            => "Adds " + JoinWords(ExposedUplifts.Select(u =>
                string.Format("{0:0.##}% to {1}", u.Percent, PluralNoun(u.Category)))) + ".";

        /// <summary>Reads a Revit category as a plural noun for the uplift sentence ("beams", "columns", "walls").</summary>
        private static string PluralNoun(string category) => category switch
        {
            "Structural Framing" => "beams",
            "Structural Columns" => "columns",
            _ => category.ToLowerInvariant(),
        };

        /// <summary>
        /// No items give "", one item gives itself, and three give "a, b and c", with no comma
        /// before "and".
        /// </summary>
        private static string JoinWords(IEnumerable<string> items)
        {
            var list = items.ToList();
            return list.Count <= 1 ? string.Concat(list) : string.Join(", ", list.Take(list.Count - 1)) + " and " + list[list.Count - 1];
        }

        /// <summary>Default reinforcement in kg/m3 of reinforced concrete for a Revit category, or null when no default exists. Elements with no default count zero reinforcement rather than a guess.</summary>
        public static double? KgPerM3For(string category) => Find(category)?.KgPerM3;

        /// <summary>
        /// Category names match without regard to case. A blank category gives null, so KgPerM3For
        /// returns null and the allowance uses 0.
        /// </summary>
        public static ReinforcementDefault? Find(string category)
        {
            if (string.IsNullOrWhiteSpace(category)) return null;
            return Table.FirstOrDefault(d => string.Equals(d.Category, category, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Exposure uplift percent a category carries, used when the element is marked exposed. 0 means the category has no uplift.</summary>
        public static double ExposedUpliftPercentFor(string category)
        {
            // A blank category carries no uplift.
            if (string.IsNullOrWhiteSpace(category)) return 0;
            var uplift = ExposedUplifts.FirstOrDefault(u => string.Equals(u.Category, category, StringComparison.OrdinalIgnoreCase));
            return uplift?.Percent ?? 0;   // 0 for a category with no uplift
        }
    }
}
