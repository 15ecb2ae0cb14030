using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Integrations;
using BrasaVan.Sustainability.Integrations.Environdec;

namespace BrasaVan.Sustainability.Matching
{
    /// <summary>
    /// The data-quality ladder a record stands on (see MappingAlternatives.DataQualityLabel) and
    /// the record-level gates the scorer applies before and after scoring.
    /// Rungs: 1 named product EPD, 2 industry-average EPD, 3 national generic dataset,
    /// 4 single-producer EPD, 5 surcharged, template or unasked variant.
    /// </summary>
    public static class QualityLadder
    {
        /// <summary>Score factor per rung, applied to live candidates once they are scored.</summary>
        private static readonly double[] RungFactor = { 1.0, 1.0, 0.97, 0.94, 0.92, 0.85 };

        private static readonly Regex ProjectSpecificRx = new Regex(@"project[- ]specific|projektspezifisch",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);
        private static readonly Regex SurchargeRx = new Regex(@"surcharge|conservative value|template|\bmall\b|\bvorlage\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);
        private static readonly Regex LowCarbonRx = new Regex(@"low[- ]?carbon|lågklimat|\bgreen\b|\beco\b|cem\s*iii|\bslag\b|\b(?:XC|XD|XS|XF|XA)\d\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);
        private static readonly Regex TreatedRx = new Regex(@"fire[- ]?(?:retardant|resistant|rated)|impregnated|pressure[- ]treated|acoustic|moisture[- ]resistant|coloured|colored",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);
        private static readonly Regex DoorRx = new Regex(@"\bdoors?\b|\btür(?:en)?\b|\bhurð\w*|\bdörr\w*|\bovi\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);
        private static readonly Regex WindowRx = new Regex(@"\bwindows?\b|\bfenster\b|\bglugg\w*|\bfönster\b|\bikkuna\w*",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);
        private static readonly Regex NameUnitRx = new Regex(@"(?:per|/|1)\s*(m2|m²|m3|m³|kg|tonne|ton|t)(?!\w)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

        /// <summary>The rung of a record for a material; 5 for a null record.</summary>
        public static int Rung(MatchQuery query, MaterialData c)
        {
            if (c == null) return 5;
            if (IsProjectSpecific(c) || SurchargeRx.IsMatch((c.Name ?? "") + " " + (c.DatasetKind ?? ""))
                || (query != null && UnaskedVariant(query, c)))
                return 5;
            if (MatchScorer.IsPrimaryData(c.Source)) return 1;
            string kind = (c.DatasetKind ?? "").Trim().ToLowerInvariant();
            if (kind.StartsWith("generic")) return 3;
            if (kind.StartsWith("average") || kind.StartsWith("representative"))
                return ProducerNamedIn(c.Name) != null ? 4 : 2;
            if (kind.StartsWith("specific"))
                return EnvirondecProducer.IsUnnamedSingleProducer(query?.MaterialName, c) ? 4 : 1;
            // No stated kind: the national databases publish generic figures.
            return IsNationalGeneric(c.Source) ? 3 : 2;
        }

        private static bool IsNationalGeneric(string source) =>
            !string.IsNullOrEmpty(source)
            && new[] { "Boverket", "CO2data", "Ökobaudat", "Oekobaudat", "Class estimate" }
                .Any(s => source.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0);

        /// <summary>Multiplies each live candidate's score by its rung factor, so better data wins a tie.</summary>
        public static void Apply(MatchQuery query, List<ScoredCandidate> scored)
        {
            foreach (ScoredCandidate s in scored.Where(s => !s.Excluded))
                s.Score *= RungFactor[Math.Max(1, Math.Min(5, Rung(query, s.Candidate)))];
        }

        /// <summary>The company a record's name carries (a part with a legal form); null when none.</summary>
        public static string ProducerNamedIn(string recordName)
        {
            if (string.IsNullOrWhiteSpace(recordName)) return null;
            return recordName.Split(new[] { " - ", " – ", "(", ")", ",", "|", ";" }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim())
                .FirstOrDefault(p => p.Length > 0 && EnvirondecMapper.IsCompanyName(p));
        }

        /// <summary>An EPD declared for one building project only.</summary>
        public static bool IsProjectSpecific(MaterialData c) =>
            c != null && ProjectSpecificRx.IsMatch((c.Name ?? "") + " " + (c.DatasetKind ?? "") + " " + (c.Notes ?? ""));

        /// <summary>Whether the record names a door or a window.</summary>
        public static bool NamesOpening(MaterialData c) =>
            c != null && (DoorRx.IsMatch(c.Name ?? "") || WindowRx.IsMatch(c.Name ?? ""));

        /// <summary>In a door or window category, a record naming only the other opening; null otherwise.</summary>
        public static string OpeningConflict(MatchQuery query, MaterialData c)
        {
            string cat = (query?.Category ?? "").ToLowerInvariant();
            string name = c?.Name ?? "";
            bool door = DoorRx.IsMatch(name), window = WindowRx.IsMatch(name);
            if (cat.Contains("door") && window && !door) return "a window record for a door";
            if (cat.Contains("window") && door && !window) return "a door record for a window";
            return null;
        }

        /// <summary>A low-carbon or exposure-class mix the material's own name does not name.</summary>
        public static bool UnaskedVariant(MatchQuery query, MaterialData c) =>
            c != null && LowCarbonRx.IsMatch(c.Name ?? "") && !LowCarbonRx.IsMatch(query?.MaterialName ?? "");

        /// <summary>A treated or special-purpose variant of the product the material does not name; null otherwise.</summary>
        public static string UnnamedVariant(string materialName, MaterialData c)
        {
            var m = TreatedRx.Match(c?.Name ?? "");
            if (!m.Success || TreatedRx.IsMatch(materialName ?? "")) return null;
            return "a " + m.Value.ToLowerInvariant() + " variant the material does not name";
        }

        /// <summary>A record whose name states a declared unit of another dimension than its carbon unit.</summary>
        public static string DeclaredUnitConflict(MaterialData c)
        {
            var m = NameUnitRx.Match(c?.Name ?? "");
            if (!m.Success || string.IsNullOrWhiteSpace(c.CarbonUnit)) return null;
            string named = Dimension(m.Groups[1].Value), own = Dimension(c.CarbonUnit.Split('/').Last());
            if (named == null || own == null || named == own) return null;
            return "the name declares per " + m.Groups[1].Value + " but the figure is " + c.CarbonUnit;
        }

        private static string Dimension(string unit)
        {
            switch ((unit ?? "").Trim().ToLowerInvariant())
            {
                case "m2": case "m²": return "area";
                case "m3": case "m³": return "volume";
                case "kg": case "t": case "ton": case "tonne": return "mass";
                default: return null;
            }
        }

        /// <summary>A record whose name says it is another material than the class; null otherwise.</summary>
        public static string ClassConflict(string materialClass, MaterialData c)
        {
            if (c == null || MaterialClassInference.IsUninformative(materialClass)) return null;
            return MaterialClassInference.ClassNameConflict(materialClass, c.Name) != null
                ? "the record is another material than " + materialClass.Trim()
                : null;
        }

        /// <summary>A record whose own category belongs to another material family; null otherwise.</summary>
        public static string FamilyConflict(string materialClass, MaterialData c)
        {
            if (c == null || string.IsNullOrWhiteSpace(c.Category) || MaterialClassInference.IsUninformative(materialClass)) return null;
            string own = MaterialClassInference.Effective(c.Category, c.Name, null);
            if (MaterialClassInference.IsUninformative(own)) return null;
            return MaterialClassInference.Family(own) == MaterialClassInference.Family(materialClass)
                ? null
                : "record family " + MaterialClassInference.Family(own) + " vs " + MaterialClassInference.Family(materialClass);
        }
    }
}
