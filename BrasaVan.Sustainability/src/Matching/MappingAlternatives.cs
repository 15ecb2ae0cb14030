using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Contracts.Units;
using BrasaVan.Sustainability.Services;

namespace BrasaVan.Sustainability.Matching
{
    /// <summary>
    /// One alternative to the matched record of a mapping row, with its factor, its place on the data-quality
    /// ladder and the matching score it received.
    /// </summary>
    public sealed class MappingAlternative
    {
        public string Name { get; set; }
        public string Source { get; set; }
        public string RecordId { get; set; }
        public double Factor { get; set; }
        public string Unit { get; set; }
        public double Density { get; set; }

        /// <summary>
        /// The rung of the data-quality ladder as a number. The UI shows its label
        /// (<see cref="MappingAlternatives.DataQualityLabel"/>), not the number.
        /// </summary>
        public int Rung { get; set; }
        public string DataQuality { get; set; }
        /// <summary>
        /// The matching score, 0..1. Shown where the list is read as "why" the matching looked this way, so the
        /// number is the one the matching used, not a second opinion about data.
        /// </summary>
        public double Score { get; set; }

        /// <summary>One sentence on why this record was not the one used.</summary>
        public string WhyNotChosen { get; set; }
    }

    public sealed class MappingAlternativesResult
    {
        /// <summary>The rung of the record in use now, on the same ladder the alternatives are labelled with.</summary>
        public int ChosenRung { get; set; }

        /// <summary>The chosen record's rung in words, the same words the alternatives are labelled with.</summary>
        public string ChosenDataQuality { get; set; }

        /// <summary>Null when the chosen record is plausible; otherwise one sentence explaining what is unusual about it.</summary>
        public string PlausibilityWarning { get; set; }
        public List<MappingAlternative> Items { get; set; } = new List<MappingAlternative>();
    }

    /// <summary>
    /// Alternatives to the matched record, for one row of the mapping — the answer to a user who knows a material and wants two or three of its versions side by side.
    /// </summary>
    public static class MappingAlternatives
    {
        /// <summary>The label for a rung of the data-quality ladder. Never shown as a number.</summary>
        public static string DataQualityLabel(int rung)
        {
            switch (rung)
            {
                case 1: return "Named product EPD";
                case 2: return "Industry-average EPD";
                case 3: return "National generic dataset";
                case 4: return "Single-producer EPD";
                default: return "Surcharged, template or unasked variant";
            }
        }

        /// <summary>
        /// At most this many alternatives per row.
        /// </summary>
        public const int MaxAlternatives = 5;

        /// <summary>
        /// Two records within this share of each other's factor are the same FACTOR for this purpose, so the alternatives list does not show two rows that differ by 1%. This is a comparison tolerance, not a claim that they are equal — it does not change any number.
        /// </summary>
        private const double SameFactorTolerance = 0.05;

        /// <summary>
        /// How far an alternative's lexical score may fall below the pick's before, together with a composite
        /// below <see cref="MinScoreShare"/> of the pick's, it counts as a different product rather than a variant.
        /// </summary>
        public const double MaxLexicalGap = 0.2;

        /// <summary>
        /// "Every alternative must clear at least half the composite of the pick", so a record that fits a kgCO2e/kg wall next to a kgCO2e/m3 one cannot be called a variant of it by the unit term alone.
        /// </summary>
        public const double MinScoreShare = 0.5;

        public static MappingAlternativesResult Build(MatchQuery query, MaterialData chosen, IReadOnlyList<MaterialData> shortlist)
        {
            var result = new MappingAlternativesResult();
            // Any null argument or an empty shortlist gives an empty result: ChosenRung 0,
            // ChosenDataQuality null, no warning and no items.
            if (query == null || chosen == null || shortlist == null || shortlist.Count == 0) return result;

            // A higher rung number is lower data quality, so rung 1 is the best and every value
            // outside 1..4 shares the last label.
            result.ChosenRung = QualityLadder.Rung(query, chosen);
            result.ChosenDataQuality = DataQualityLabel(result.ChosenRung);

            // Score the shortlist exactly as the matcher does, so every number below is comparable to the
            // chosen record's. A copy per candidate that is scored; the matcher's own shortlist is not written
            // to and nothing here rewrites the record it hands back.
            var scored = MatchScorer.ScoreAll(query, shortlist.Select(Clone).ToList());
            // Null when the chosen record is not in the shortlist or the scorer excluded it;
            // IsOtherProduct then filters nothing and Why skips its chosen-versus-alternative
            // reasons.
            ScoredCandidate chosenScored = scored.FirstOrDefault(s => !s.Excluded && Same(s.Candidate, chosen));

            // The warning is computed from all scored records, excluded ones included, before any
            // filtering.
            result.PlausibilityWarning = Warning(chosen, scored);

            // Exclusions are dropped, not shown as "alternatives".
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { Key(chosen) };
            // Records with a zero or negative factor never appear. Ties on the composite score
            // list the better rung (lower number) first.
            foreach (ScoredCandidate s in scored
                .Where(s => !s.Excluded
                            && s.Candidate.EmbodiedCarbon > 0
                            && !Same(s.Candidate, chosen))
                .OrderByDescending(s => s.Score)
                .ThenBy(s => QualityLadder.Rung(query, s.Candidate)))
            {
                // The checks below run in order: duplicate key, other product, repeat of a listed
                // alternative, same factor as the pick. Against a listed item the tolerance is
                // relative to that item's factor, so with 100 listed, 104 is hidden and 106 is
                // kept. Against the pick, a factor of 200 hides 209 and keeps 211.
                int rung = QualityLadder.Rung(query, s.Candidate);

                // A record with the same identifier, name, source and unit as one already seen is not listed twice.
                if (!seen.Add(Key(s.Candidate))) continue;

                // A record that names another product than the chosen one is not a variant of it.
                if (IsOtherProduct(chosenScored, s)) continue;

                // A record that repeats one already listed: same rung, same unit and about the same factor.
                if (result.Items.Any(a => a.Rung == rung && SameUnitText(a.Unit, s.Candidate.CarbonUnit)
                    && WithinTolerance(a.Factor, s.Candidate.EmbodiedCarbon))) continue;

                // At the same rung, in the same unit, and at about the same number, a second record is the same
                // factor, not an alternative. Two rungs are always two answers, and a different unit is a
                // different calculation, so neither is ever hidden here.
                if (rung == result.ChosenRung && SameUnit(chosen, s.Candidate)
                    && chosen.EmbodiedCarbon > 0
                    && Math.Abs(s.Candidate.EmbodiedCarbon - chosen.EmbodiedCarbon) <= SameFactorTolerance * chosen.EmbodiedCarbon) continue;

                // Score is the fit without the data-quality tier, rounded to three places, not the
                // composite the list is ordered by.
                result.Items.Add(new MappingAlternative
                {
                    Name = s.Candidate.Name,
                    Source = s.Candidate.Source,
                    RecordId = s.Candidate.RecordIdentifier,
                    Factor = s.Candidate.EmbodiedCarbon,
                    Unit = s.Candidate.CarbonUnit,
                    Density = s.Candidate.Density,
                    Rung = rung,
                    DataQuality = DataQualityLabel(rung),
                    Score = Math.Round(s.Fit, 3),
                    WhyNotChosen = Why(result.ChosenRung, rung, chosenScored, s),
                });
                // Items are added one at a time, so the count reaches MaxAlternatives exactly
                // before it could pass it.
                if (result.Items.Count == MaxAlternatives) break;
            }
            return result;
        }

        /// <summary>
        /// True when an alternative names a different product than the chosen record does.
        /// </summary>
        private static bool IsOtherProduct(ScoredCandidate pick, ScoredCandidate alt)
        {
            // Both product tests need a scored pick. Example: with a pick at lexical 0.9 and
            // composite 0.8, an alternative at lexical 0.65 and composite 0.35 is another product
            // (gap 0.25, below 0.4). At composite 0.45 it stays.
            if (pick == null) return false;

            // The record that covers the product the material names before one that does not.
            if (alt.CoversStatedProduct == false && pick.CoversStatedProduct == true) return true;

            // Every alternative has to clear at least half the composite score of the pick AND be within lexical
            // distance of it, so the wrong-unit kgCO2e/kg record beside the kgCO2e/m3 one cannot be called a
            // variant of it by the unit term alone.
            return pick.Lexical - alt.Lexical > MaxLexicalGap && pick.Score > 0 && alt.Score < MinScoreShare * pick.Score;
        }

        /// <summary>Two factors are the same factor for the purpose of this list when they are this close.</summary>
        private static bool WithinTolerance(double a, double b)
        {
            // The tolerance is a share of a, not of b, so the test is not symmetric; a zero or
            // negative a is never within it.
            return a > 0 && Math.Abs(b - a) <= SameFactorTolerance * a;
        }

        private static bool SameUnitText(string a, string b)
        {
            // Null and whitespace-only units compare as empty. Apart from case, the text is not
            // normalised, so two spellings of one unit differ here.
            return string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private static string Warning(MaterialData chosen, IReadOnlyList<ScoredCandidate> scored)
        {
            // A problem with the chosen record replaces the dropped-record note; the two are never
            // combined.
            string chosenOut = PlausibilityBands.Violation(chosen);
            if (chosenOut != null) return chosenOut;

            // Dropped as implausible: say so once, as a count, so the list is not read as all there is.
            var dropped = scored.Where(s => s.Excluded
                && s.ExclusionReason != null
                && PlausibilityBands.Violation(s.Candidate) != null).ToList();
            if (dropped.Count == 0) return null;
            // Only the first dropped record's violation is quoted; the others are counted.
            return string.Format(
                "{0} record(s) outside the plausible range for their product were left out: {1}",
                dropped.Count, PlausibilityBands.Violation(dropped[0].Candidate));
        }

        /// <summary>
        /// One sentence on why an alternative was not the record the match used. Lower data quality comes first; then unit mismatch, a product the record does not name, and a weaker name or grade match; otherwise the sentence says only that the ranking preferred the pick.
        /// </summary>
        internal static string Why(int chosenRung, int rung, ScoredCandidate chosen, ScoredCandidate alt)
        {
            // The order of these checks decides which single reason is shown, so lower data
            // quality always wins over any fit reason.
            if (rung > chosenRung)
                return "Lower data quality: " + DataQualityLabel(rung).ToLowerInvariant() + ", the pick is " + DataQualityLabel(chosenRung).ToLowerInvariant() + ".";
            if (chosen != null)
            {
                if (alt.InPreferredUnit == false && chosen.InPreferredUnit == true)
                    return "Counted per " + UnitWord(alt.Candidate.CarbonUnit) + ", which is not the unit the material is measured in.";
                if (alt.CoversStatedProduct == false && chosen.CoversStatedProduct == true)
                    return "Does not name the product the material states.";
                // Any lexical gap above 0.05 counts as a weaker name match.
                if (chosen.Lexical - alt.Lexical > SameFactorTolerance)
                    return "Its name matches the material less closely.";
                if (chosen.Attribute - alt.Attribute > SameFactorTolerance)
                    return "Its grade or class fits the material less closely.";
            }
            // Reached only when no specific reason applied. A lower rung here means better data
            // that still ranked below the pick.
            if (rung < chosenRung)
                return "Better data (" + DataQualityLabel(rung).ToLowerInvariant() + "), but the product fits the material less closely.";
            return "Fits about equally well; the pick scored higher on the matching score.";
        }

        /// <summary>The noun in the unit a factor is counted in, for a reason line that should read in the user's own terms rather than as a denominator.</summary>
        private static string UnitWord(string unit)
        {
            string u = (unit ?? string.Empty).Trim();
            int i = u.LastIndexOf('/');
            // "kgCO2e/m3" gives "m3". A unit ending in "/" or without a slash is returned whole,
            // and an empty one reads "an unstated unit".
            return i >= 0 && i < u.Length - 1 ? u.Substring(i + 1) : (u.Length == 0 ? "an unstated unit" : u);
        }

        private static bool SameUnit(MaterialData a, MaterialData b)
        {
            return string.Equals((a.CarbonUnit ?? "").Trim(), (b.CarbonUnit ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private static string Key(MaterialData m)
        {
            // Null parts join as empty text. The unit is part of the key, so one record in two
            // units counts as two.
            return m.RecordIdentifier + "|" + m.Name + "|" + m.Source + "|" + m.CarbonUnit;
        }

        /// <summary>
        /// Two records are the same record when their identifiers and sources match. Failing that, when they
        /// have the same name, come from the same source AND are counted in the same unit.
        /// </summary>
        private static bool Same(MaterialData x, MaterialData y)
        {
            // A matching identifier counts only when the sources match too. Without one, name,
            // source and unit must all match. Sources are compared without trimming.
            if (!string.IsNullOrEmpty(x.RecordIdentifier) && string.Equals(x.RecordIdentifier, y.RecordIdentifier, StringComparison.OrdinalIgnoreCase) && string.Equals(x.Source, y.Source, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return string.Equals((x.Name ?? "").Trim(), (y.Name ?? "").Trim(), StringComparison.OrdinalIgnoreCase)
                && string.Equals(x.Source, y.Source, StringComparison.OrdinalIgnoreCase)
                && SameUnit(x, y);
        }

        private static MaterialData Clone(MaterialData m)
        {
            // A JSON round trip, so the scorer writes only to copies; members Newtonsoft.Json does
            // not serialise are not carried over.
            return Newtonsoft.Json.JsonConvert.DeserializeObject<MaterialData>(Newtonsoft.Json.JsonConvert.SerializeObject(m));
        }
    }
}
