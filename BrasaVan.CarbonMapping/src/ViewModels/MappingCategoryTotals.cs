using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Contracts.Units;
using BrasaVan.Sustainability.Services;

namespace BrasaVan.CarbonMapping.ViewModels
{
    /// <summary>
    /// Per-category carbon totals and element counts for the Review page. Every public entry point
    /// accepts a null sequence and skips null rows.
    /// </summary>
    public static class MappingCategoryTotals
    {
        public const string NoCategoryName = "No category in the model";

        /// <summary>
        /// Blank names and "Unknown" (trimmed, any case) share one bucket. Other names are returned
        /// untrimmed, so "Walls" and " Walls" stay separate groups.
        /// </summary>
        public static string CategoryName(string category)
        {
            return string.IsNullOrWhiteSpace(category) || string.Equals(category.Trim(), "Unknown", StringComparison.OrdinalIgnoreCase)
                ? NoCategoryName
                : category;
        }

        public static List<CategoryTotalItem> Compute(IEnumerable<IMappingRow> rows, bool wholeKg = false)
        {
            var totals = new List<CategoryTotalItem>();
            var all = (rows ?? Enumerable.Empty<IMappingRow>()).Where(r => r != null).ToList();
            var instances = all.OfType<InstanceMappingRow>().ToList();
            var carbons = TypeCarbons(all);
            // Categories are ordered by their exact carbon, largest first. Each key is present in
            // carbons because TypeCarbons was built from these same type rows.
            var groups = all.OfType<FamilyMappingRow>()
                .GroupBy(r => CategoryName(r.Category))
                .OrderByDescending(g => g.Sum(r => carbons[r.MappingKey]));
            foreach (var group in groups)
            {
                // Instance rows join a category by a case-insensitive name compare. Type rows are
                // grouped with the default comparer.
                var items = ElementItems(group, instances, group.Key).ToList();
                var status = MappingStatus.Summarize(items);
                totals.Add(new CategoryTotalItem
                {
                    Category = group.Key,
                    ElementCount = status.ElementCount,
                    CarbonIdentifiedElementCount = status.CarbonIdentifiedElementCount,
                    CostIdentifiedElementCount = status.CostIdentifiedElementCount,
                    CarbonUnknownElementCount = status.CarbonUnknownElementCount,
                    CostUnknownElementCount = status.CostUnknownElementCount,
                    VolumeM3 = group.Sum(r => r.VolumeM3),
                    TotalCarbonKgCo2e = group.Sum(r => carbons[r.MappingKey]),
                    UnassignedEciVolumeM3 = status.UnassignedCarbonVolumeM3,
                    UnassignedCostVolumeM3 = status.UnassignedCostVolumeM3
                });
            }
            // Whole kilograms: round each category total while keeping the totals adding up to the
            // rounded model total.
            if (wholeKg)
            {
                // Rounding runs after the order was fixed on exact values, so two categories can
                // end up showing equal rounded totals in either order.
                var rounded = RoundToTotal(totals.Select(t => t.TotalCarbonKgCo2e).ToList());
                for (var i = 0; i < totals.Count; i++) totals[i].TotalCarbonKgCo2e = rounded[i];
            }
            return totals;
        }

        // Round each value to a whole number of kilograms while keeping their sum equal to the
        // rounded total of the exact sum.
        public static double[] RoundToTotal(IReadOnlyList<double> values)
        {
            // Flooring means the floors never sum above the exact total. The leftover is therefore
            // never negative and is smaller than the number of values. An empty list gives an
            // empty array.
            var whole = values.Select(Math.Floor).ToArray();
            // Midpoints round away from zero, so 2.5 becomes 3, not 2.
            var exactTotal = (long)Math.Round(values.Sum(), MidpointRounding.AwayFromZero);
            var remainder = exactTotal - (long)whole.Sum();
            // hand the leftover kilograms to the values with the largest fractional parts
            foreach (var index in Enumerable.Range(0, values.Count).OrderByDescending(i => values[i] - whole[i]))
            {
                if (remainder <= 0) break;
                whole[index] += 1;
                remainder--;
            }
            return whole;
        }

        /// <summary>
        /// Unlike Compute, categories come in order of first appearance, not by carbon.
        /// </summary>
        public static List<MappingStatusItem> ElementItems(IEnumerable<IMappingRow> rows)
        {
            var all = (rows ?? Enumerable.Empty<IMappingRow>()).Where(r => r != null).ToList();
            var instances = all.OfType<InstanceMappingRow>().ToList();
            var items = new List<MappingStatusItem>();
            foreach (var group in all.OfType<FamilyMappingRow>().GroupBy(r => CategoryName(r.Category)))
                items.AddRange(ElementItems(group, instances, group.Key));
            return items.ToList();
        }

        public static ElementTypeCoverage TypeCoverage(IEnumerable<IMappingRow> rows)
        {
            return MappingStatus.CoverageByType(ElementItems(rows));
        }

        // Element rows of one top-level category.
        private static IEnumerable<MappingStatusItem> ElementItems(IEnumerable<FamilyMappingRow> typeRows, List<InstanceMappingRow> instances, string category)
        {
            var types = typeRows.Select(r => new TypeRowFacts { TypeKey = r.MappingKey, InstanceCount = r.InstanceCount, VolumeM3 = r.VolumeM3, Carbon = r.CarbonState, Cost = r.CostState });
            // Instances are tied to a type through the key BuildKey makes from family and type
            // name.
            var ifcInstances = instances
                .Where(i => string.Equals(CategoryName(i.Category), category, StringComparison.OrdinalIgnoreCase))
                .Select(i => new InstanceRowFacts { TypeKey = CarbonMaterialMapping.BuildKey(i.FamilyName, i.FamilyTypeName), InstanceCount = i.InstanceCount, VolumeM3 = i.VolumeM3, Carbon = i.CarbonState, Cost = i.CostState, CarbonInherited = i.IsEciInherited, CostInherited = i.IsCostInherited });
            return MappingStatus.ElementItems(types, ifcInstances);
        }

        // Carbon of one row given a carbon value and the unit it is measured per. The measure the
        // unit names drives the quantity used; a per-kilogram value prefers the measured mass and only
        // falls back to volume times density when there is no mass to use.
        public static double CarbonOf(double eci, string carbonUnit, double volumeM3, double areaM2, double lengthM, double massKg, double density, string materialClass)
        {
            // A missing or unrecognised unit gives zero carbon rather than an error.
            switch (CarbonUnits.Normalize(carbonUnit))
            {
                case "kgCO2e/m3": return volumeM3 * eci;
                // Example: a measured 500 kg at 0.2 per kg gives 100. With no mass, volume times
                // the effective density is used instead.
                case "kgCO2e/kg": return massKg > 0 ? massKg * eci : volumeM3 * MaterialClassUnits.EffectiveDensity(density, materialClass) * eci;
                case "kgCO2e/m2": return areaM2 * eci;
                case "kgCO2e/m": return lengthM * eci;
                default: return 0;
            }
        }

        // Carbon of a row from its own ECI, unit and quantities.
        public static double RowCarbonKgCo2e(FamilyMappingRow r)
        {
            return CarbonOf(r.ECI, r.CarbonUnit, r.VolumeM3, r.AreaM2, r.LengthM, r.MassKg, r.Density, r.MaterialClass);
        }

        // A layer's saved carbon after calculation, freshly estimated before it.
        public static double LayerCarbonKgCo2e(LayerMappingRow r)
        {
            // Falls back to the fresh estimate whenever the saved preview no longer matches it.
            return AnalysedOr(r.Analysed, LayerPreviewKgCo2e(r));
        }

        public static double LayerPreviewKgCo2e(LayerMappingRow r)
        {
            return CarbonOf(r.ECI, r.CarbonUnit, r.VolumeM3, r.AreaM2, r.LengthM, r.MassKg, r.Density, r.MaterialClass);
        }

        // What one element type is worth on the Review page.
        //
        // A layered type's carbon is the sum of its layers; a type without layers counts its own row.
        public static double TypePreviewKgCo2e(FamilyMappingRow t, IEnumerable<LayerMappingRow> layers)
        {
            // Null entries are dropped. Once any layer is present, the type row's own ECI is
            // ignored.
            var carried = (layers ?? Enumerable.Empty<LayerMappingRow>()).Where(l => l != null).ToList();
            return carried.Count > 0 ? carried.Sum(LayerPreviewKgCo2e) : RowCarbonKgCo2e(t);
        }

        public static double TypeCarbonKgCo2e(FamilyMappingRow t, IEnumerable<LayerMappingRow> layers)
        {
            // The saved figure is checked against the layered sum when layers exist, otherwise
            // against the row's own estimate.
            return AnalysedOr(t.Analysed, TypePreviewKgCo2e(t, layers));
        }

        // Carbon of every row, keyed by the row's mapping key, with layered types summed.
        public static Dictionary<string, double> TypeCarbons(IEnumerable<IMappingRow> rows)
        {
            var all = (rows ?? Enumerable.Empty<IMappingRow>()).Where(r => r != null).ToList();
            var layers = LayersByType(all);
            // Keys compare case-insensitively. A later row with the same key overwrites the
            // earlier one.
            var carbons = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (var t in all.OfType<FamilyMappingRow>())
                carbons[t.MappingKey] = TypeCarbonKgCo2e(t, layers.TryGetValue(t.MappingKey, out var carried) ? carried : null);
            return carbons;
        }

        /// <summary>
        /// Same as TypeCarbons but never uses saved figures, only fresh estimates.
        /// </summary>
        public static Dictionary<string, double> TypePreviews(IEnumerable<IMappingRow> rows)
        {
            var all = (rows ?? Enumerable.Empty<IMappingRow>()).Where(r => r != null).ToList();
            var layers = LayersByType(all);
            var previews = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (var t in all.OfType<FamilyMappingRow>())
                previews[t.MappingKey] = TypePreviewKgCo2e(t, layers.TryGetValue(t.MappingKey, out var carried) ? carried : null);
            return previews;
        }

        private static Dictionary<string, List<LayerMappingRow>> LayersByType(List<IMappingRow> all)
        {
            return all.OfType<LayerMappingRow>()
                .GroupBy(l => CarbonMaterialMapping.BuildKey(l.FamilyName, l.FamilyTypeName), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
        }

        // The saved carbon stands only while the preview it was saved alongside still matches the
        // current preview; otherwise, or when nothing was saved, the preview is used.
        private static double AnalysedOr((double, double)? analysed, double preview)
        {
            // Item1 is the saved carbon and Item2 the preview saved with it. The tolerance is
            // relative, with an absolute floor of 1e-6. Example: a 2,000,000 kg preview allows a 2
            // kg drift, while a 0.5 kg preview allows only 1e-6.
            return analysed.HasValue && Math.Abs(analysed.Value.Item2 - preview) <= 1e-6 * Math.Max(1.0, Math.Abs(preview))
                ? analysed.Value.Item1
                : preview;
        }

        // Row keys of the types that carry layers.
        public static HashSet<string> LayeredTypeKeys(IEnumerable<IMappingRow> rows)
        {
            // Builds keys the same way as LayersByType, so both agree on which types are layered.
            return new HashSet<string>((rows ?? Enumerable.Empty<IMappingRow>()).OfType<LayerMappingRow>()
                .Select(l => CarbonMaterialMapping.BuildKey(l.FamilyName, l.FamilyTypeName)), StringComparer.OrdinalIgnoreCase);
        }
    }
}
