/*
 * Turns a finished analysis response into an anonymous object with three parts: project settings,
 * a rounded cost basis and a provenance summary of the carbon factors used. Build reads the
 * project echo and the sustainability section. It hands the element list to Provenance, which
 * counts elements by kind and flattens them into FactorUse entries, one per layer or one per
 * element. Those entries are then grouped by database, by record and by unit. Groups are ranked by
 * summed carbon and cut to fixed sizes, and free text goes through Cap before it is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.Sustainability.Contracts.Api.V1;
using BrasaVan.Sustainability.Contracts.Api.V2;

namespace BrasaVan.AI.Core
{
    /// <summary>
    /// Builds Zaki's cost and carbon inputs block from a finished analysis,
    /// strictly from data the Sustainability service returned, so Zaki never
    /// invents a price, a factor, or a conversion.
    ///
    /// Counts and sums ship alongside the grouped rows, so "how many of X"
    /// is answered without Zaki counting rows itself.
    /// </summary>
    public static class CostCarbonInputsContext
    {
        /// <summary>
        /// These limits apply after sorting by summed carbon, so the groups with the most carbon
        /// are the ones kept; MaxTextLength is the truncation length Cap uses.
        /// </summary>
        public const int MaxDatabases = 8;
        public const int MaxRecords = 10;
        public const int MaxTextLength = 160;

        /// <summary>
        /// Classify matches these as case-insensitive prefixes of an element's DataSource, not as
        /// whole values.
        /// </summary>
        const string CategoryAverageMarker = "Category Average";
        const string UserMappingMarker = "User Mapping";

        /// <summary>
        /// Sent as text in costBasis.rSsdFormula; nothing in this class evaluates it.
        /// </summary>
        public const string SsdFormula =
            "R_SSD = (material cost, which already includes the structural efficiency penalty, "
          + "+ carbon cost + operational energy cost over the study period) / gross floor area";
        /// <summary>
        /// Classify gives each element exactly one of these five keys, so the five counts returned
        /// by Provenance always add up to elementCount.
        /// </summary>
        const string KindCategoryAverage = "category_average";
        const string KindUserMapping = "user_mapping";
        const string KindLayered = "layered";
        const string KindNamedRecord = "named_record";
        const string KindNoRecordName = "no_record_name";

        public static object Build(UnifiedAnalysisResponse result)
        {
            // A missing response yields no block at all rather than an object full of nulls.
            if (result == null) return null;

            ProjectEchoDto project = result.Project;
            SustainabilitySectionDto s = result.Sustainability;
            SummaryDto summary = s?.Summary;

            // The whole cost basis is null when the sustainability section is missing, and each
            // summary total is null on its own when only Summary is missing. Euro amounts are
            // rounded to whole euros, the penalty percent to 2 decimals and the capacity ratio to
            // 3.
            object costBasis = s == null ? null : new
            {
                rSsdFormula = SsdFormula,
                rSsdEurPerM2 = Math.Round(s.RSsdEurPerM2, 2),
                rating = s.Rating,
                grossFloorAreaM2 = Math.Round(s.GrossFloorAreaM2, 1),
                totalMaterialCostEur = summary == null ? (double?)null : Math.Round(summary.TotalMaterialCostEur, 0),
                totalCarbonCostEur = summary == null ? (double?)null : Math.Round(summary.TotalCarbonCostEur, 0),
                totalEnergyCostEur = summary == null ? (double?)null : Math.Round(summary.TotalEnergyCostEur, 0),
                structuralEfficiencyPenaltyEur = Math.Round(s.StructuralEfficiencyPenaltyEur, 0),
                structuralEfficiencyPenaltyPercent = Math.Round(s.StructuralEfficiencyPenaltyPercent, 2),
                averageCapacityRatio = s.AverageCapacityRatio == null ? (double?)null : Math.Round(s.AverageCapacityRatio.Value, 3),
                optimalCapacityRatio = project?.OptimalCapacityRatio,
            };

            // Each project field becomes null when the project echo is absent; provenance is still
            // built from the elements even if the sustainability section is null.
            return new
            {
                region = project?.Region,
                carbonPriceEurPerTco2 = project == null ? (double?)null : project.CarbonPriceEurPerTco2,
                buildingLifetimeYears = project?.BuildingLifetimeYears,
                discountRate = project?.EnergyDisclosure?.DiscountRate,
                escalationRate = project?.EnergyDisclosure?.EscalationRate,
                costBasis,
                provenance = Provenance(result.Elements),
            };
        }

        static object Provenance(List<UnifiedElementDto> elements)
        {
            // Only elements that carry a sustainability result take part, and a null element list
            // becomes empty, so every count is 0 and both lists are empty.
            List<UnifiedElementDto> rows = elements?.Where(e => e.Sustainability != null).ToList()
                ?? new List<UnifiedElementDto>();

            // Groups the kept elements by their Classify kind, giving kind to element count.
            Dictionary<string, int> kinds = rows
                .GroupBy(Classify)
                .ToDictionary(g => g.Key, g => g.Count());

            // Returns 0 for a kind that no element had, since only kinds that occur become
            // dictionary keys.
            int Count(string kind) => kinds.TryGetValue(kind, out int n) ? n : 0;

            var uses = new List<FactorUse>();
            // An element with layers contributes one entry per layer, using the layer's own
            // record, source, unit, factor, carbon and confidence. Any other element contributes
            // one entry from its own fields with confidence 0, which keeps it out of
            // lowConfidenceCount. Classify checks the data source before layers, so a
            // category-average element that has layers still adds its layers here.
            foreach (UnifiedElementDto e in rows)
            {
                if (e.Layers != null && e.Layers.Count > 0)
                    uses.AddRange(e.Layers.Select(l => new FactorUse(
                        l.MatchedRecordName, l.DataSource, l.CarbonUnit, l.CarbonFactor,
                        l.CarbonKgCo2eq, l.SourceIsForeign, l.Confidence)));
                else
                    uses.Add(new FactorUse(
                        e.MatchedRecordName, e.DataSource, e.CarbonUnit, e.CarbonFactor,
                        e.Sustainability.CarbonKgCo2eq, e.SourceIsForeign, 0));
            }

            // Null or blank database names are merged under "(not stated)". Carbon is summed
            // before rounding, so three uses of 0.4 kg report 1 kg rather than 0.
            var databases = uses
                .GroupBy(f => string.IsNullOrWhiteSpace(f.Database) ? "(not stated)" : f.Database)
                .OrderByDescending(g => g.Sum(f => f.CarbonKg))
                .Take(MaxDatabases)
                .Select(g => new
                {
                    database = Cap(g.Key),
                    uses = g.Count(),
                    carbonKgCo2eq = Math.Round(g.Sum(f => f.CarbonKg), 0),
                })
                .ToList();

            // Uses without a record name are skipped. The key treats a null database or unit as
            // "", so null and empty merge, and unlike the database list there is no "(not stated)"
            // label here. A factor is reported only when every use in the group has the same exact
            // double: 0.12 and 0.12 give 0.12, while 0.12 and 0.1201 give null.
            var records = uses
                .Where(f => !string.IsNullOrWhiteSpace(f.Record))
                .GroupBy(f => (record: f.Record, database: f.Database ?? "", unit: f.Unit ?? ""))
                .OrderByDescending(g => g.Sum(f => f.CarbonKg))
                .Take(MaxRecords)
                .Select(g => new
                {
                    record = Cap(g.Key.record),
                    database = Cap(g.Key.database),
                    unit = g.Key.unit,
                    factor = g.Select(f => f.Factor).Distinct().Count() == 1
                        ? Math.Round(g.First().Factor, 4)
                        : (double?)null,
                    uses = g.Count(),
                    carbonKgCo2eq = Math.Round(g.Sum(f => f.CarbonKg), 0),
                })
                .ToList();

            // Counts factor uses (layers), not elements, and unit strings are compared
            // case-sensitively, so "kg" and "KG" are separate keys.
            Dictionary<string, int> units = uses
                .Where(f => !string.IsNullOrWhiteSpace(f.Unit))
                .GroupBy(f => f.Unit)
                .ToDictionary(g => g.Key, g => g.Count());

            // elementCount and the five kind counts are per element, while the foreign,
            // low-confidence, unit and group figures are per factor use. Low confidence is
            // strictly between 0 and 0.8: 0.79 counts, 0.8 and 0 do not.
            return new
            {
                elementCount = rows.Count,
                categoryAverageCount = Count(KindCategoryAverage),
                userMappingCount = Count(KindUserMapping),
                layeredCount = Count(KindLayered),
                namedRecordCount = Count(KindNamedRecord),
                noRecordNameCount = Count(KindNoRecordName),
                foreignSourceCount = uses.Count(f => f.Foreign),
                lowConfidenceCount = uses.Count(f => f.Confidence > 0 && f.Confidence < 0.8),
                unitCounts = units,
                databases,
                records,
                note = "A category average is a class-level value, not a database record. "
                     + "Per-element confidence is not part of the run result; the Material Mapping table shows it.",
            };
        }

        /// <summary>
        /// One application of a carbon factor, taken from either a layer or a whole element, and
        /// immutable once built.
        /// </summary>
        sealed class FactorUse
        {
            public FactorUse(string record, string database, string unit, double factor, double carbonKg, bool foreign, double confidence)
            {
                Record = record;
                Database = database;
                Unit = unit;
                Factor = factor;
                CarbonKg = carbonKg;
                Foreign = foreign;
                Confidence = confidence;
            }

            public string Record { get; }
            public string Database { get; }
            public string Unit { get; }
            public double Factor { get; }
            public double CarbonKg { get; }
            public bool Foreign { get; }
            public double Confidence { get; }
        }

        /// <summary>
        /// Classifies an element by its data source tag (category average or user
        /// mapping), then by whether it has layers, then by whether it names a record.
        /// </summary>
        static string Classify(UnifiedElementDto e)
        {
            // Order matters: the source tags win over layers, so a user-mapped element with layers
            // is counted as user mapping, not layered.
            if (StartsWith(e.DataSource, CategoryAverageMarker)) return KindCategoryAverage;
            if (StartsWith(e.DataSource, UserMappingMarker)) return KindUserMapping;
            if (e.Layers != null && e.Layers.Count > 0) return KindLayered;
            // A name that is only whitespace counts as having no record name.
            return string.IsNullOrWhiteSpace(e.MatchedRecordName) ? KindNoRecordName : KindNamedRecord;
        }

        /// <summary>
        /// A null data source never matches any marker.
        /// </summary>
        static bool StartsWith(string text, string marker)
            => text != null && text.StartsWith(marker, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Truncates by Substring, so a 200-character name keeps its first 160 characters; null and
        /// short strings pass through unchanged.
        /// </summary>
        static string Cap(string s) => s == null || s.Length <= MaxTextLength ? s : s.Substring(0, MaxTextLength);
    }
}
