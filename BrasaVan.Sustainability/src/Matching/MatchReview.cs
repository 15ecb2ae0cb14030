using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Contracts.Units;
using BrasaVan.Sustainability.Services;

namespace BrasaVan.Sustainability.Matching
{
    /// <summary>
    /// The outcome of reviewing a matched record with the same scoring and checks as the automatic match: its
    /// fit, whether a human should review it, and why.
    /// </summary>
    public sealed class MatchReviewResult
    {
        public double Score { get; set; }
        public bool NeedsReview { get; set; }
        public string Reason { get; set; }
        public bool FailsChecks { get; set; }

        /// <summary>
        /// Which scoring produced <see cref="Score"/> and <see cref="NeedsReview"/>.
        /// </summary>
        public string Basis { get; set; } = "rank-v2";
    }

    public static class MatchReview
    {
        /// <summary>
        /// An alternative scoring within this much below the chosen record, or above it, is reported as a close call.
        /// </summary>
        internal const double TieMargin = 0.03;

        /// <summary>What another candidate has to beat the chosen record by to be reported as "the checks rank this higher".</summary>
        internal const double PreferMargin = 0.1;

        /// <summary>
        /// Beyond this fraction (0.25) the two records are not a difference of data — they are different products, and the match has to say so.
        /// </summary>
        internal const double MaterialCarbonDifference = 0.25;

        /// <summary>Below this the match has found nothing it can stand behind.</summary>
        internal const double WeakScore = 0.25;

        public static MatchReviewResult Evaluate(MatchQuery query, MaterialData chosen, IEnumerable<MaterialData> pool)
        {
            // Score stays at its default of 0 here.
            if (chosen == null) return new MatchReviewResult { NeedsReview = true, Reason = "No record matched" };

            // The same pool the match searched, so the review scores against the same candidates.
            List<MaterialData> analysed = MaterialEnrichmentService.AnalysisView(pool, query);
            // Adding the chosen record ensures it is in the list handed to the scorer.
            if (!analysed.Any(c => SameRecord(c, chosen))) analysed.Add(chosen);
            List<ScoredCandidate> scored = MatchScorer.ScoreAll(query, analysed);
            ScoredCandidate cs = scored.First(s => SameRecord(s.Candidate, chosen));

            // An excluded record gets score 0, and no other reasons are gathered.
            if (cs.Excluded)
            {
                // A record the scorer excludes fails the matching checks; that is the answer.
                return new MatchReviewResult { Score = 0, FailsChecks = true, NeedsReview = true, Reason = "The record fails the matching checks (" + cs.ExclusionReason + ")" };
            }

            // The reported score is the rounded fit, but every comparison below uses the composite
            // Score.
            var result = new MatchReviewResult { Score = Math.Round(cs.Fit, 3) };
            var reasons = new List<string>();

            // A name that states a product the record does not cover; placement words are not products.
            HashSet<string> statedProduct = MatchScorer.StatedProductTokens(
                MaterialAttributeParser.Parse(query.MaterialName),
                MaterialClassInference.Effective(query.MaterialClass, query.MaterialName, query.Category));
            // Placement words are removed first, so a name stating only placement raises no
            // product reason.
            statedProduct.ExceptWith(MaterialTermLexicon.PlacementWords);
            if (cs.CoversStatedProduct == false && statedProduct.Count > 0)
            {
                // Whether another record covers the product is judged only among the candidates the match drew from.
                bool inFetchedSet = scored.Any(s => !s.Excluded && s.CoversStatedProduct.GetValueOrDefault());
                // A candidate whose coverage is null counts as not covering the product.
                reasons.Add(inFetchedSet
                    ? "The name says " + string.Join("/", statedProduct) + ", the record does not"
                    : "Stated product not covered: the name says " + string.Join("/", statedProduct) + ", and no record available covers it");
            }

            // A material class that conflicts with the material's name.
            string classConflict = MaterialClassInference.ClassNameConflict(query.MaterialClass, query.MaterialName);
            if (classConflict != null) reasons.Add(classConflict);

            // STRENGTH AND GRADE, NAMED ONLY: a record matched to a material that states a strength class or steel grade says what it says to the user.
            MaterialAttributes want = MaterialAttributeParser.Parse(query.MaterialName);
            MaterialAttributes got = MaterialAttributeParser.Parse(chosen.Name);
            if (want.ConcreteGrade != null && got.ConcreteGrade == null) reasons.Add("Strength class " + want.ConcreteGrade + " is not confirmed by the record");
            // Steel sections are exempt from the steel-grade check.
            if (want.SteelGrade != null && got.SteelGrade == null && !MatchScorer.IsSteelSection(query.MaterialClass, query.Category)) reasons.Add("Steel grade " + want.SteelGrade + " is not confirmed by the record");
            if (want.TimberClass != null && got.TimberClass == null) reasons.Add("Timber class " + want.TimberClass + " is not confirmed by the record");

            // The best-scoring other record, reported when it is materially different from the chosen one.
            var rival = scored.Where(s => !s.Excluded && !SameRecord(s.Candidate, chosen) && !string.Equals(s.Candidate.Name, chosen.Name, StringComparison.OrdinalIgnoreCase))
                              .OrderByDescending(s => s.Score).ToList();
            // Records with the chosen record's name are left out, so a same-named copy is never
            // reported as a rival.
            var best = rival.FirstOrDefault();
            if (best != null && MateriallyDifferent(best.Candidate, chosen))
            {
                // Example with the chosen at 0.60: a rival at 0.71 "ranks higher", one between
                // 0.57 and 0.70 is a close call, and one at 0.55 is not reported.
                if (best.Score > cs.Score + PreferMargin)
                    reasons.Add("The checks rank \"" + best.Candidate.Name + "\" higher");
                else if (best.Score >= cs.Score - TieMargin)
                    reasons.Add("Close call with \"" + best.Candidate.Name + "\" (" + CarbonUnits.FormatWithUnit(best.Candidate.EmbodiedCarbon, best.Candidate.CarbonUnit) + ")");
            }

            if (ForeignSource.IsForeign(query.Market, chosen.Source) && ForeignSource.IsLocallyProduced(query.MaterialClass, query.MaterialName))
            {
                reasons.Add("Record is from " + chosen.Source + ", not one of this market's databases, for a locally produced material");
            }

            // The weak-match test uses the composite score, not the fit reported.
            if (cs.Score < WeakScore) reasons.Add("Weak match");

            result.NeedsReview = reasons.Count > 0;
            result.Reason = result.NeedsReview ? string.Join("; ", reasons) : null;
            return result;
        }

        /// <summary>
        /// A note on the strength class a concrete record is assumed at: when the model states none, or when the stated strength lies between classes. Null otherwise.
        /// </summary>
        public static string StrengthAssumption(string modelMaterialName, string recordName, string materialClass)
        {
            // Only the class "Concrete", in any letter case, gets a note.
            if (!string.Equals(materialClass, "Concrete", StringComparison.OrdinalIgnoreCase)) return null;
            MaterialAttributes want = MaterialAttributeParser.Parse(modelMaterialName);
            MaterialAttributes got = MaterialAttributeParser.Parse(recordName);
            if (got.ConcreteGrade == null) return null;
            if (want.ConcreteGrade == null) return "The model states no strength class; " + got.ConcreteGrade + " is assumed.";
            // A note appears when the record's cylinder strength differs from the stated one by
            // 0.5 MPa or more, e.g. 32 MPa stated against a class at 35.
            if (want.StatedCylinderMPa.HasValue && Math.Abs(MaterialAttributeParser.CylinderOf(got.ConcreteGrade) - want.StatedCylinderMPa.Value) >= 0.5)
                return string.Format("{0:0.#} MPa is between classes; the lowest class that meets it, {1}, is assumed.", want.StatedCylinderMPa.Value, got.ConcreteGrade);
            return null;
        }

        private static bool SameRecord(MaterialData x, MaterialData y)
        {
            if (ReferenceEquals(x, y)) return true;
            // Only x's identifier is tested. A match needs equal identifiers (case-sensitive) and
            // names equal ignoring case; without an identifier, the name and a factor within 1e-9.
            if (!string.IsNullOrEmpty(x.RecordIdentifier) && x.RecordIdentifier == y.RecordIdentifier && string.Equals(x.Name, y.Name, StringComparison.OrdinalIgnoreCase)) return true;
            return string.IsNullOrEmpty(x.RecordIdentifier) && string.Equals(x.Name, y.Name, StringComparison.OrdinalIgnoreCase) && Math.Abs(x.EmbodiedCarbon - y.EmbodiedCarbon) < 1e-9;
        }

        /// <summary>An alternative worth reporting is one that means something different to design: a different unit basis (kg versus m3) or a different factor by more than the stated tolerance.</summary>
        private static bool MateriallyDifferent(MaterialData other, MaterialData chosen)
        {
            if (CarbonUnits.Normalize(other.CarbonUnit) != CarbonUnits.Normalize(chosen.CarbonUnit)) return true;
            // The floor avoids dividing by zero, so against a zero chosen factor any nonzero
            // factor is materially different. With 100 chosen, 126 differs and 125 does not.
            double denom = Math.Max(Math.Abs(chosen.EmbodiedCarbon), 1e-9);
            return Math.Abs(other.EmbodiedCarbon - chosen.EmbodiedCarbon) / denom > MaterialCarbonDifference;
        }
    }
}
