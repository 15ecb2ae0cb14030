/*
 * Sorts each element's capacity ratio against a min/max optimum range and prices the material a
 * proportional resize would remove or add. Evaluate handles one element: it returns null when
 * there is no ratio, skips unusable or flagged ratios, and otherwise scales volume by the ratio
 * over the nearer range bound. Apply runs Evaluate on every element and stores each result on that
 * element. It also sums counts, penalties and costs, including the share of structural cost that
 * was assessed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.Sustainability.Contracts.Domain;

namespace BrasaVan.Sustainability.Calculators
    {
    public static class RightSizingCalculator
        {
        public const string DefaultRangeNote = "practical design margin, not from a standard";
        public const string UserRangeNote = "set by the user";

        /// <summary>
        /// Entries are matched as case-insensitive substrings, so one category can match several
        /// entries; a single match is enough.
        /// </summary>
        private static readonly string[] StructuralCategories =
            {
            "Structural Framing", "Structural Columns", "Structural Foundations",
            "Columns", "Beams", "Braces"
            };

        public static bool IsStructuralCategory(string category)
        {
            return !string.IsNullOrEmpty(category) && StructuralCategories
                .Any(c => category.IndexOf(c, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        public static RightSizingElementResult Evaluate(
            ElementData e, double crMin, double crMax, bool includeCarbon = false)
        {
            // With no ratio at all the element gets null rather than a row, and Apply then counts
            // it as structural only by category.
            if (!e.CapacityRatio.HasValue) return null;
            double cr = e.CapacityRatio.Value;
            CapacitySizing s = e.CapacitySizing;
            // MRequired starts equal to MActual, so skipped and in-range rows show no change in
            // material.
            var row = new RightSizingElementResult
            {
                CapacityRatio = cr, MActual = e.Volume, MRequired = e.Volume,
                Mode = s?.Mode ?? string.Empty
            };

            // The negated test also rejects NaN, because NaN > 0 is false.
            if (!(cr > 0) || cr > 50)
                return Skip(row, "not_assessed", "not assessed: no usable capacity ratio",
                    "no usable ratio (zero demand or numerical noise)");
            if (s == null)
                return Skip(row, "not_assessed", "not assessed: the check sent no sizing information",
                    "no sizing information sent");
            // The basis holds the Excluded value itself; Apply reads it to split the two excluded
            // counts.
            if (s.Excluded == "temporary_support")
                return Skip(row, "excluded", "left out: carried by a temporary support the model added",
                    s.Excluded);
            if (s.Excluded != null)
                return Skip(row, "excluded", "left out: the ratio is flagged for review", s.Excluded);

            double target; bool units;
            string status, label;
            // Example: crMin 0.6 and cr 0.3 give scale 0.5, so MRequired is half the volume and
            // the penalty is half the baseline.
            if (cr < crMin) { target = crMin; units = true; status = "waste"; label = "below your optimum range: material to remove"; }
            else if (cr > crMax)
                {
                target = crMax; units = false; status = "shortfall";
                // A shortfall at or below a ratio of 1 is over the range but still passes; above 1
                // it fails.
                label = cr <= 1 ? "above your optimum range, still within code" : "fails the code check";
                }
            else
                {
                row.Status = "within_range";
                row.Label = "within your optimum range";
                row.Basis = "no penalty";
                return row;
                }

            row.Basis = $"m_req = m_actual x (CR / {target:0.##}); material scaled in proportion to the ratio";
            double scale = cr / target;
            // Keeps waste at or below 1 and shortfall at or above 1. Example: crMax 0.9 and cr 1.2
            // give scale about 1.33 and a penalty fraction of about 0.33.
            if (units) scale = Math.Min(scale, 1.0); else scale = Math.Max(scale, 1.0);
            row.MRequired = scale * e.Volume;
            double mPen = Math.Abs(1.0 - scale);
            // Carbon cost enters the money baseline only when requested, but the kg penalty below
            // always uses TotalCarbon.
            double baseline = e.Volume * e.MaterialCost
                + (includeCarbon ? e.CarbonCost : 0);
            row.Status = status; row.Label = label;
            row.PenaltyEur = mPen * baseline;
            row.PenaltyKgCo2e = mPen * e.TotalCarbon;
            return row;
        }

        private static RightSizingElementResult Skip(
            RightSizingElementResult row, string status, string label, string basis)
        {
            row.Status = status; row.Label = label; row.Basis = basis;
            return row;
        }

        public static RightSizingResult Apply(
            IEnumerable<ElementData> elements, StructuralEfficiencyConfig config)
        {
            double crMin = config.OptimalCapacityRatioMin;
            double crMax = config.OptimalCapacityRatio;
            // A new config supplies the defaults; the range counts as default only on exact
            // equality of both bounds.
            var def = new StructuralEfficiencyConfig();
            var rs = new RightSizingResult
            {
                Enabled = true, IncludesCarbon = config.RightSizingIncludeCarbon,
                RangeMin = crMin, RangeMax = crMax,
                RangeNote = (crMin == def.OptimalCapacityRatioMin && crMax == def.OptimalCapacityRatio)
                    ? DefaultRangeNote : UserRangeNote,
            };

            foreach (ElementData e in elements)
                {
                e.RightSizing = Evaluate(e, crMin, crMax, config.RightSizingIncludeCarbon);
                // Uses the same baseline formula as Evaluate, so coverage and penalties share one
                // cost basis.
                double baseline = e.Volume * e.MaterialCost
                    + (config.RightSizingIncludeCarbon ? e.CarbonCost : 0);
                RightSizingElementResult c = e.RightSizing;
                bool assessed = c != null && (c.Status == "waste" || c.Status == "shortfall"
                                              || c.Status == "within_range");

                // Any element with a result, even an excluded one, or with a structural category
                // adds to the denominator of the coverage share.
                if (c != null || IsStructuralCategory(e.Category))
                    rs.StructuralCostEur += baseline;
                if (assessed) rs.CoveredCostEur += baseline;
                if (c == null) continue;
                switch (c.Status)
                    {
                    case "waste": rs.WasteCount++; rs.WasteEur += c.PenaltyEur; rs.WasteKgCo2e += c.PenaltyKgCo2e; break;
                    case "shortfall": rs.ShortfallCount++; rs.ShortfallEur += c.PenaltyEur; rs.ShortfallKgCo2e += c.PenaltyKgCo2e; break;
                    case "within_range": rs.WithinRangeCount++; break;
                    case "excluded":
                        // For excluded rows Basis equals the Excluded value, so this string picks
                        // out temporary supports.
                        if (c.Basis == "temporary_support") rs.ExcludedTemporarySupportCount++;
                        else rs.ExcludedUnreliableCount++;
                        break;
                    }
                }

            rs.TotalPenaltyEur = rs.WasteEur + rs.ShortfallEur;
            // Coverage is null rather than a division by zero when no structural cost was found.
            rs.CoverageShare = rs.StructuralCostEur > 0
                ? rs.CoveredCostEur / rs.StructuralCostEur : (double?)null;
            return rs;
        }
        }
    }
