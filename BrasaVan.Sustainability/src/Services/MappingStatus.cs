using BrasaVan.Sustainability.Contracts.Domain;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace BrasaVan.Sustainability.Services
{
    /// <summary>
    /// Derivation for the Mapping surface's status columns: given a row's saved
    /// facts plus its type mapping, whether each dimension is Identified (Database
    /// match or Override), a Class estimate (a class average), No match (empty), or
    /// Unknown (a saved value whose provenance is missing). Never touches UI state
    /// or stored records.
    /// </summary>
    public static class MappingStatus
    {
        public const string DatabaseMatchLabel = "Database match";
        public const string OverrideLabel = "Override";
        public const string ClassEstimateLabel = "Class estimate";
        public const string NoMatchLabel = "No match";
        public const string UnknownLabel = "Unknown";

        /// <summary>
        /// A cost database match below this confidence is flagged for review
        /// before that amount is sent.
        /// </summary>
        public const double LowConfidenceThreshold = 0.8;


        /// <summary>
        /// Any value outside the four named states, Unknown included, gets the Unknown label.
        /// </summary>
        public static string Label(MappingState state)
        {
            switch (state)
            {
                case MappingState.DatabaseMatch: return DatabaseMatchLabel;
                case MappingState.Override: return OverrideLabel;
                case MappingState.ClassEstimate: return ClassEstimateLabel;
                case MappingState.NoMatch: return NoMatchLabel;
                default: return UnknownLabel;
            }
        }

        public static bool IsIdentified(MappingState state)
            => state == MappingState.DatabaseMatch || state == MappingState.Override;

        /// <summary>
        /// The combined state is the weaker of the carbon and cost ranks. Unknown ranks with No
        /// match here.
        /// </summary>
        public static MappingState Combined(MappingState carbon, MappingState cost)
        {
            int Rank(MappingState s)
            {
                switch (s)
                {
                    case MappingState.DatabaseMatch: 
                    case MappingState.Override: 
                        return 2;
                    case MappingState.ClassEstimate: 
                        return 1;
                    default: 
                        return 0; // NoMatch, Unknown
                }
            }
            int c = Rank(carbon), p = Rank(cost);
            // Example: carbon Database match with cost No match gives ranks 2 and 1, so the result
            // is Class estimate, not No match. Only a missing price is lifted; a missing carbon is
            // not.
            if (c == 2 && p == 0) p = 1; // identified carbon beside a missing price = a partially priced type
            var worst = Math.Min(c, p);
            // When both sides are identified, carbon's own state is returned. Override versus
            // Database match therefore follows carbon alone.
            return worst == 2 ? carbon : (worst == 1 ? MappingState.ClassEstimate : MappingState.NoMatch);
        }

        /// <summary>
        /// Roll-up of a type's layers into that type's own summary chip: Override if
        /// every layer is an override, Database match if every layer is identified,
        /// else Class estimate if any layer is identified or a class average, else
        /// No match.
        /// </summary>
        public static MappingState OfLayers(IEnumerable<MappingState> layerStates)
        {
            bool Identified(MappingState s) => s == MappingState.DatabaseMatch || s == MappingState.Override;
            var list = (layerStates ?? Enumerable.Empty<MappingState>()).ToList();
            // A type with no layers at all reads as No match.
            if (list.Count == 0) return MappingState.NoMatch;
            // Example: [Override, Database match] gives Database match, and [Database match, No
            // match] gives Class estimate. Unknown layers count like No match.
            if (list.All(Identified)) return list.All(s => s == MappingState.Override) ? MappingState.Override : MappingState.DatabaseMatch;
            if (list.Any(Identified) || list.Any(s => s == MappingState.ClassEstimate)) return MappingState.ClassEstimate;
            return MappingState.NoMatch;
        }

        /// <summary>
        /// A class average and an empty value are unassigned; an identified row
        /// and an Unknown row are not.
        /// </summary>
        public static bool IsUnassigned(MappingState state)
            => state == MappingState.ClassEstimate || state == MappingState.NoMatch;

        /// <summary>
        /// A record source that names no dataset: empty, or the placeholder "Default".
        /// </summary>
        static bool IsPlaceholder(string source) => string.IsNullOrWhiteSpace(source)
            || string.Equals(source.Trim(), "Default", StringComparison.OrdinalIgnoreCase);

        // One warning per DISTINCT unknown: the status columns are recomputed
        // often, so a per-call warning would flood the log.
        static readonly ConcurrentDictionary<string, byte> LoggedUnknown
            = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);

        public static MappingState Resolve(double value, string recordSource, string classSentinel,
            MappingSource source, bool explicitOverride, bool mappingWideOverride, string key = null)
        {
            // The value check comes first, so a zero or negative value is No match even under an
            // explicit override.
            if (value <= 0d) return MappingState.NoMatch;
            // Choice beats candidate: an explicit override wins outright; a class
            // average is a Class estimate; a mapping-wide manual mark or the user's
            // own price is an Override; otherwise a known driving dataset is a
            // Database match.
            if (explicitOverride) return MappingState.Override;
            // classSentinel is "Class estimate" for carbon and "Class default" for cost. It is
            // checked before the mapping-wide mark, so a manual mapping holding a class value
            // stays a Class estimate.
            if (string.Equals(recordSource, classSentinel, StringComparison.OrdinalIgnoreCase)) return MappingState.ClassEstimate;
            if (mappingWideOverride) return MappingState.Override;
            if (string.Equals(recordSource, "Your price", StringComparison.OrdinalIgnoreCase)) return MappingState.Override;
            // A positive value whose source is Unknown, or whose source is a placeholder, still
            // falls through to Unknown.
            if (source != MappingSource.Unknown && !IsPlaceholder(recordSource)) return MappingState.DatabaseMatch;
            // A positive saved value with no driving database record and no
            // explicit override: Unknown, a data gap, never shown as a confident
            // match or a coverage hole.
            ReportUnknown(key, classSentinel);
            return MappingState.Unknown;
        }

        static void ReportUnknown(string key, string classSentinel)
        {
            // All mappings without a key share one entry per step, so only the first of them is
            // warned about.
            var dedupe = (key ?? "(unnamed mapping)") + "|" + classSentinel;
            // A warning is logged only when the entry is new and the count after adding it is
            // below 2000, so there are at most 1999 warnings per process. The sentinel is part of
            // the entry, so carbon and cost of one mapping are warned about separately.
            if (LoggedUnknown.TryAdd(dedupe, 0) && LoggedUnknown.Count < 2000)
                DalmeZa.DortaRex.Instance.Warn("[MappingStatus] No saved provenance for " + (key ?? "a mapping")
                    + " (" + classSentinel + " step): shown as Unknown.");
        }

        /// <summary>
        /// A manual mapping counts as a carbon Override unless only its cost is marked overridden.
        /// Cost below mirrors this rule.
        /// </summary>
        public static MappingState Carbon(CarbonMaterialMapping m) => Resolve(
            m.EmbodiedCarbonKgCo2eM3, m.DatabaseSource, ClassEstimateLabel, m.Source, m.EmbodiedCarbonOverridden,
            m.Source == MappingSource.UserOverride && (!m.CostOverridden || m.EmbodiedCarbonOverridden), m.MappingKey);

        public static MappingState Cost(CarbonMaterialMapping m) => Resolve(
            m.CostEurM3, m.CostSource, "Class default", m.Source, m.CostOverridden,
            m.Source == MappingSource.UserOverride && (!m.EmbodiedCarbonOverridden || m.CostOverridden), m.MappingKey);

        /// <summary>
        /// The amount to send downstream: only where cost resolves as Override or
        /// Database match. A Class estimate is a class average, and Unknown /
        /// No match mean the provenance is gone or the cost is empty.
        /// </summary>
        public static double? PriceToSend(CarbonMaterialMapping m)
            => m != null && m.CostEurM3 > 0 && IsIdentified(Cost(m)) ? m.CostEurM3 : (double?)null;

        // A dimension is inherited from the type mapping when the override holds
        // no positive value of its own. Each dimension inherits independently.
        public static bool CarbonInherited(InstanceMaterialOverride o, CarbonMaterialMapping type)
            => o.EmbodiedCarbonKgCo2eM3 <= 0d && type != null;
        /// <summary>
        /// Without a type mapping nothing is inherited. An override with no value of its own then
        /// resolves as No match.
        /// </summary>
        public static bool CostInherited(InstanceMaterialOverride o, CarbonMaterialMapping type)
            => o.CostEurM3 <= 0d && type != null;

        /// <summary>
        /// An instance override never passes an explicit carbon flag here. A manual instance is a
        /// carbon Override only while its cost is not marked overridden.
        /// </summary>
        public static MappingState Carbon(InstanceMaterialOverride o, CarbonMaterialMapping type)
            => CarbonInherited(o, type) ? Carbon(type) : Resolve(
                o.EmbodiedCarbonKgCo2eM3, o.DatabaseSource, ClassEstimateLabel, o.Source, false,
                o.Source == MappingSource.UserOverride && !o.CostOverridden, o.MappingKey);

        /// <summary>
        /// For cost, CostOverridden is the explicit flag and any UserOverride source counts as
        /// mapping-wide. A manual instance's own positive price is therefore Override unless its
        /// source is the class default.
        /// </summary>
        public static MappingState Cost(InstanceMaterialOverride o, CarbonMaterialMapping type)
            => CostInherited(o, type) ? Cost(type) : Resolve(
                o.CostEurM3, o.CostSource, "Class default", o.Source, o.CostOverridden,
                o.Source == MappingSource.UserOverride, o.MappingKey);

        // Layer-level twins of the above (same inheritance rule).
        public static bool CarbonInherited(LayerMaterialOverride o, CarbonMaterialMapping type)
            => o.EmbodiedCarbonKgCo2eM3 <= 0d && type != null;
        public static bool CostInherited(LayerMaterialOverride o, CarbonMaterialMapping type)
            => o.CostEurM3 <= 0d && type != null;

        /// <summary>
        /// Layers follow the same rules as instance overrides.
        /// </summary>
        public static MappingState Carbon(LayerMaterialOverride o, CarbonMaterialMapping type)
            => CarbonInherited(o, type) ? Carbon(type) : Resolve(
                o.EmbodiedCarbonKgCo2eM3, o.DatabaseSource, ClassEstimateLabel, o.Source, false,
                o.Source == MappingSource.UserOverride && !o.CostOverridden, o.MappingKey);

        public static MappingState Cost(LayerMaterialOverride o, CarbonMaterialMapping type)
            => CostInherited(o, type) ? Cost(type) : Resolve(
                o.CostEurM3, o.CostSource, "Class default", o.Source, o.CostOverridden,
                o.Source == MappingSource.UserOverride, o.MappingKey);

        /// <summary>
        /// Ask before sending a weakly cost-matched price: only a Database match
        /// with a positive confidence below the threshold qualifies — class averages
        /// and modeller-owned prices bypass.
        /// </summary>
        public static bool CostNeedsReview(MappingState state, double confidence)
            => state == MappingState.DatabaseMatch && confidence > 0d && confidence < LowConfidenceThreshold;

        public static MappingStatusSummary Summarize(IEnumerable<MappingStatusItem> items)
        {
            var summary = new MappingStatusSummary();
            // A null list or null entries add nothing to the summary.
            if (items == null) return summary;
            foreach (var item in items)
            {
                if (item == null) continue;
                summary.ElementCount += item.InstanceCount;
                summary.VolumeM3 += item.VolumeM3;
                // Separate buckets: identified, unknown and unassigned never overlap
                // (Class estimate is unassigned, not Unknown):
                if (IsIdentified(item.Carbon))
                    summary.CarbonIdentifiedElementCount += item.InstanceCount;
                else if (item.Carbon == MappingState.Unknown)
                    summary.CarbonUnknownElementCount += item.InstanceCount;
                // Class estimate and No match add volume to the unassigned totals but to neither
                // element count. Unknown adds to the unknown count but adds no volume.
                if (IsUnassigned(item.Carbon))
                    summary.UnassignedCarbonVolumeM3 += item.VolumeM3;
                if (IsIdentified(item.Cost))
                    summary.CostIdentifiedElementCount += item.InstanceCount;
                else if (item.Cost == MappingState.Unknown)
                    summary.CostUnknownElementCount += item.InstanceCount;
                if (IsUnassigned(item.Cost))
                    summary.UnassignedCostVolumeM3 += item.VolumeM3;
            }
            return summary;
        }

        /// <summary>
        /// Coverage per type (grouped by type key): totals, how many of each type's
        /// elements are identified for carbon and for cost, and the volumes resting
        /// on class estimates or without a price. <paramref name="items"/> carries
        /// one entry per (type, state-combination) group, as built by
        /// <see cref="ElementItems"/>.
        /// </summary>
        public static ElementTypeCoverage CoverageByType(IEnumerable<MappingStatusItem> items)
        {
            var result = new ElementTypeCoverage();
            if (items == null) return result;
            // A null TypeKey groups with the empty key, and keys are grouped case-insensitively.
            // TotalTypes counts distinct keys under that rule.
            foreach (var g in items.Where(i => i != null)
                .GroupBy(i => i.TypeKey ?? string.Empty, StringComparer.OrdinalIgnoreCase))
            {
                int total = g.Sum(i => i.InstanceCount);
                double vol = g.Sum(i => i.VolumeM3);
                result.TotalTypes++;
                result.TotalVolumeM3 += vol;
                // Example: a type with 5 elements, 3 of them identified, is added as one Partial
                // type carrying its full volume.
                result.Carbon.Add(g.Where(i => IsIdentified(i.Carbon)).Sum(i => i.InstanceCount), total, vol);
                result.Cost.Add(g.Where(i => IsIdentified(i.Cost)).Sum(i => i.InstanceCount), total, vol);
                result.CarbonEstimateVolumeM3 += g.Where(i => i.Carbon == MappingState.ClassEstimate).Sum(i => i.VolumeM3);
                result.CostEstimateVolumeM3 += g.Where(i => i.Cost == MappingState.ClassEstimate).Sum(i => i.VolumeM3);
                // An entry estimated on both carbon and cost adds its volume once here. This total
                // can therefore be smaller than the carbon and cost estimate volumes added
                // together.
                result.ClassAverageVolumeM3 += g.Where(i => i.Carbon == MappingState.ClassEstimate || i.Cost == MappingState.ClassEstimate)
                    .Sum(i => i.VolumeM3);
                // Only No match counts as unpriced; Unknown and Class estimate costs do not.
                result.UnpricedVolumeM3 += g.Where(i => i.Cost == MappingState.NoMatch).Sum(i => i.VolumeM3);
            }
            return result;
        }

        /// <summary>
        /// The project's elements with their resolved states: one entry per type;
        /// a per-instance override that diverges becomes its own entry, its count
        /// and volume carved out of the type's share (so nothing is counted
        /// twice). Feed the result to <see cref="Summarize"/>.
        /// </summary>
        public static IEnumerable<MappingStatusItem> ElementItems(
            IEnumerable<TypeRowFacts> typeRows, IEnumerable<InstanceRowFacts> instanceRows)
        {
            var byKey = new Dictionary<string, MappingStatusItem>(StringComparer.OrdinalIgnoreCase);
            var result = new List<MappingStatusItem>();
            foreach (var t in typeRows ?? new TypeRowFacts[0])
            {
                var item = new MappingStatusItem
                {
                    TypeKey = t.TypeKey, InstanceCount = t.InstanceCount, VolumeM3 = t.VolumeM3,
                    Carbon = t.Carbon, Cost = t.Cost,
                };
                // If a type key repeats, both rows stay in the result, but only the last one
                // receives instance carve-outs.
                byKey[t.TypeKey ?? string.Empty] = item;
                result.Add(item);
            }
            foreach (var o in instanceRows ?? new InstanceRowFacts[0])
            {
                // An untouched instance inherits the type, which is already counted.
                if (o.CarbonInherited && o.CostInherited) continue;
                // An instance row whose type is not listed is dropped.
                if (!byKey.TryGetValue(o.TypeKey ?? string.Empty, out var share)) continue;
                // Carve-outs are clamped to the type's remaining share, so the share never goes
                // negative. Example: a type with 10 elements and 5 m³ and an instance row of 12
                // and 6 m³ carves 10 and 5, leaving 0 and 0. The share is the same object held in
                // the result, so the subtraction updates that entry.
                int count = Math.Min(o.InstanceCount, share.InstanceCount);
                double volume = Math.Min(o.VolumeM3, share.VolumeM3);
                share.InstanceCount -= count;
                share.VolumeM3 -= volume;
                result.Add(new MappingStatusItem
                {
                    TypeKey = o.TypeKey, InstanceCount = count, VolumeM3 = volume,
                    Carbon = o.Carbon, Cost = o.Cost,
                });
            }
            return result;
        }
    }

    // The roll-up fed to the mapping view's toolbar: element counts and volumes
    // per status bucket.
    public sealed class MappingStatusSummary
    {
        public int ElementCount { get; set; }
        public double VolumeM3 { get; set; }
        public int CarbonIdentifiedElementCount { get; set; }
        public int CostIdentifiedElementCount { get; set; }
        public int CarbonUnknownElementCount { get; set; }
        public int CostUnknownElementCount { get; set; }
        public double UnassignedCarbonVolumeM3 { get; set; }
        public double UnassignedCostVolumeM3 { get; set; }
    }

    /// <summary>
    /// One group of elements sharing a type key and a carbon/cost state pair. ElementItems lowers
    /// its count and volume when instances are carved out.
    /// </summary>
    public sealed class MappingStatusItem
    {
        public string TypeKey { get; set; }
        public int InstanceCount { get; set; }
        public double VolumeM3 { get; set; }
        public MappingState Carbon { get; set; }
        public MappingState Cost { get; set; }
    }

    /// <summary>
    /// Type-level coverage, rolled up: per type whether a match was found for ALL
    /// of its elements (Matched), for only part (Partial), or for none (Unmatched),
    /// with the volumes of the matched and partial types.
    /// </summary>
    public sealed class StepTypeCoverage
    {
        public int Matched { get; private set; }
        public int Partial { get; private set; }
        public int Unmatched { get; private set; }
        public double MatchedVolumeM3 { get; private set; }
        public double PartialVolumeM3 { get; private set; }

        internal void Add(int coveredElements, int elements, double volumeM3)
        {
            // A type with zero elements is never Matched; with nothing covered it counts as
            // Unmatched. Unmatched types add no volume.
            if (elements > 0 && coveredElements >= elements)
            {
                Matched++;
                MatchedVolumeM3 += volumeM3;
            }
            else if (coveredElements > 0)
            {
                Partial++;
                PartialVolumeM3 += volumeM3;
            }
            else
                Unmatched++;
        }
    }
}
