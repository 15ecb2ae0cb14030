using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Contracts.Units;

namespace BrasaVan.Sustainability.Matching
{
    /// <summary>
    /// Which alternatives of a mapping row to offer, and how their carbon compares with the record in use.
    /// </summary>
    public static class MappingAlternativeRules
    {
        /// <summary>An alternative whose carbon differs from the current record's by no more than this many kilograms…</summary>
        public const double MinKg = 5000.0;

        /// <summary>…and by no more than this share of the current record's carbon is left off the list.</summary>
        public const double MinShare = 0.05;

        /// <summary>The minus sign, so the list reads as a comparison and not as a typo.</summary>
        private const string Minus = "−";

        /// <summary>
        /// Carbon per functional unit for one factor, applied to this element's basis
        /// (<see cref="MappingRowBasis"/>), so the page can compare the one in use with an alternative. A factor
        /// on a basis this row does not carry reads as zero.
        /// </summary>
        public static double CarbonWithFactor(MappingRowBasis row, double factor, string unit, double density)
        {
            // The negated test also returns zero for NaN, as well as for zero and negative
            // factors.
            if (row == null || !(factor > 0)) return 0;
            // An unrecognised unit gives zero, which Views treats as "no delta". For kgCO2e/kg: 10
            // m3 at an effective density of 2400 kg/m3 and 0.1 gives 2400 kg.
            switch (CarbonUnits.Normalize(unit))
            {
                case "kgCO2e/m3": return row.VolumeM3 * factor;

                // A factor per mass is converted by the effective density of the record or of its material class.
                case "kgCO2e/kg": return row.VolumeM3 * MaterialClassUnits.EffectiveDensity(density, row.MaterialClass) * factor;
                case "kgCO2e/m2": return row.AreaM2 * factor;
                case "kgCO2e/m": return row.LengthM * factor;
                default: return 0;
            }
        }

        /// <summary>The carbon the current record accounts for, in the same basis as the alternatives.</summary>
        public static double CurrentCarbonKg(MappingRowBasis row)
        {
            return row == null ? 0 : CarbonWithFactor(row, row.CurrentFactor, row.CurrentUnit, row.CurrentDensity);
        }

        /// <summary>
        /// The pick and the alternatives of one row, except the record in use, each with what it accounts for in
        /// the row's own unit and its difference from what is in use there. Where either carbon is zero there is
        /// no delta.
        /// </summary>
        public static List<MappingAlternativeView> Views(MappingRowBasis row, MappingAlternativesEntry entry)
        {
            var views = new List<MappingAlternativeView>();
            if (row == null || entry == null) return views;

            // When the current carbon is zero, every delta below is null.
            double now = CurrentCarbonKg(row);

            // The match result itself is listed too, unless it is the record in use.
            var pick = new List<MappingAlternative>();
            // The pick comes first, then the alternatives in their stored order.
            if (entry.Pick != null) pick.Add(entry.Pick);
            if (entry.Alternatives != null) pick.AddRange(entry.Alternatives);

            // Matching is by name (trimmed, case-insensitive) and a factor within 1e-9. A row
            // without a current name hides nothing.
            foreach (var a in pick.Where(a => a != null && !IsCurrent(a, row)))
            {
                double carbon = CarbonWithFactor(row, a.Factor, a.Unit, a.Density);
                views.Add(new MappingAlternativeView
                {
                    Alternative = a,
                    CarbonKg = carbon,
                    DeltaKg = now > 0 && carbon > 0 ? (double?)(carbon - now) : null,
                });
            }
            return views;
        }

        /// <summary>
        /// The alternatives worth offering beside the current record. For an uncertain row all are offered;
        /// otherwise an alternative is left out when its difference from what is in use is within both
        /// <see cref="MinKg"/> and <see cref="MinShare"/> of the current carbon. An alternative with no delta is
        /// always kept.
        /// </summary>
        public static List<MappingAlternativeView> Meaningful(MappingRowBasis row, MappingAlternativesEntry entry)
        {
            var all = Views(row, entry);
            // An uncertain row offers every view unfiltered.
            if (entry == null || entry.Uncertain) return all;
            double now = CurrentCarbonKg(row);
            // Example: with 100,000 kg now, a 4,000 kg delta is dropped (under both 5,000 kg and
            // 5,000 kg as 5%) and 6,000 kg is kept. With 20,000 kg now, 2,000 kg is kept because
            // it exceeds 5%.
            return all.Where(v =>
                !v.DeltaKg.HasValue
                || Math.Abs(v.DeltaKg.Value) > MinKg
                || (now > 0 && Math.Abs(v.DeltaKg.Value) > MinShare * now)).ToList();
        }

        /// <summary>The number of alternatives and the largest saving one of them offers, read beside the pill.</summary>
        public static string PillText(IReadOnlyCollection<MappingAlternativeView> views)
        {
            int count = views != null ? views.Count : 0;
            if (count == 0) return string.Empty;

            // The single most favourable alternative; no saving is shown when none lowers the carbon.
            double min = Math.Min(0, views.Min(v => v.DeltaKg ?? 0));
            string pill = count + (count == 1 ? " alternative" : " alternatives");
            // Null deltas count as zero. Deltas of −168,000 and +2,740,000 kg read "2 alternatives
            // · up to −168 t"; all-positive deltas show the count only.
            return min < 0 ? pill + " · up to " + Minus + FormatTonnes(-min) : pill;
        }

        /// <summary>Kilograms as tonnes for a glance at a list: "5,200 t", "432 t", "12.5 t".</summary>
        public static string FormatTonnes(double kg)
        {
            double t = Math.Abs(kg) / 1000.0;
            // Invariant culture keeps the comma separator in every locale. From 100 t up, whole
            // tonnes with default midpoint-to-even rounding; below that, one decimal at most:
            // 12,480 kg reads "12.5 t".
            string n = t >= 100 ? Math.Round(t).ToString("N0", System.Globalization.CultureInfo.InvariantCulture)
                                : t.ToString("#,##0.#", System.Globalization.CultureInfo.InvariantCulture);
            return n + " t";
        }

        /// <summary>The same number with a sign: "−168 t", "+2,740 t".</summary>
        public static string SignedTonnes(double? deltaKg)
        {
            if (!deltaKg.HasValue) return "n/a";
            // FormatTonnes drops the sign, so the prefix carries it; zero reads "+0 t".
            return (deltaKg.Value < 0 ? Minus : "+") + FormatTonnes(deltaKg.Value);
        }

        /// <summary>
        /// The record and its alternatives as they are kept on the mapping, from the match this app reached.
        /// </summary>
        public static MappingAlternativesEntry EntryFrom(MaterialData match, string dataQuality,
            string plausibilityWarning, IEnumerable<MappingAlternative> alternatives, bool needsReview, double score)
        {
            // A null match gives a null entry, not an empty one.
            if (match == null) return null;
            // The pick's rung is 0, off the 1..4 ladder; its label is the dataQuality passed in.
            return new MappingAlternativesEntry
            {
                Pick = new MappingAlternative
                {
                    Name = match.Name,
                    Source = match.Source,
                    RecordId = match.RecordIdentifier,
                    Factor = match.EmbodiedCarbon,
                    Unit = match.CarbonUnit,
                    Density = match.Density,
                    Rung = 0,
                    DataQuality = dataQuality ?? string.Empty,
                    Score = score,
                },
                Alternatives = (alternatives ?? Enumerable.Empty<MappingAlternative>()).ToList(),
                PlausibilityWarning = plausibilityWarning,
                Uncertain = needsReview,
            };
        }

        private static bool IsCurrent(MappingAlternative a, MappingRowBasis row)
        {
            return !string.IsNullOrWhiteSpace(row.CurrentName)
                && string.Equals((a.Name ?? "").Trim(), row.CurrentName.Trim(), StringComparison.OrdinalIgnoreCase)
                && Math.Abs(a.Factor - row.CurrentFactor) < 1e-9;
        }
    }
}
