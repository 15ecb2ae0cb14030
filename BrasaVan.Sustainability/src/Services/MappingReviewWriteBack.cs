/*
 * Rewrites saved material choices so they match the record the element review actually used, for
 * review rows marked as replaced. Elements are indexed by unique id, then each target of a row is
 * routed to a layer override at its layer index (layer-scope rows), else to the element's instance
 * override when it holds a positive carbon value, else to its type mapping. Every write is gated
 * by IsStale, deduplicated by a level-prefixed key, filled through TakeCarbon's setter delegates
 * so one routine serves all three record kinds, then upserted to its service and logged.
 */
using System;
using System.Collections.Generic;
using BrasaVan.Sustainability.Contracts.Domain;

namespace BrasaVan.Sustainability.Services
{
    /// <summary>
    /// Writing back what the element review actually resolved: each replaced
    /// target gets that element's own saved mapping — or, for a layer target, that
    /// layer's own saved override — updated from the analysis's carbon dataset.
    /// Only existing saved choices the engine made are updated.
    /// </summary>
    public static class MappingReviewWriteBack
    {
        /// <summary>
        /// Every replaced target: elements (via their instance override or type
        /// mapping) and layers (via their own saved override). Returns the number
        /// of mappings written back.
        /// </summary>
        public static int Apply(IEnumerable<MappingReviewItem> items, IEnumerable<ElementData> elements,
            CarbonMappingService types, InstanceMaterialOverrideService instances, LayerMaterialOverrideService layers,
            Action<string> log)
        {
            // Only the two inputs are required here; a null layers, instances or types service
            // just makes targets on that path skip without writing.
            if (items == null || elements == null) return 0;
            // Element index (instance level needs the element's own name).
            var byId = new Dictionary<string, ElementData>(StringComparer.Ordinal);
            // The first element seen for a given id wins; elements without an id can never be
            // matched by a target.
            foreach (var el in elements)
                if (!string.IsNullOrEmpty(el?.UniqueId) && !byId.ContainsKey(el.UniqueId)) byId[el.UniqueId] = el;
            int applied = 0;
            // Keys carry a level prefix ("l|", "i|", "t|") so equal mapping keys at different
            // levels do not block each other. Two targets of the same type resolving to one type
            // mapping write it once and count once.
            var written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in items)
            {
                // A row is skipped unless it is replaced and carries the values the write copies:
                // a positive factor, a record name and a score basis.
                if (item == null || !item.Replaced || item.EngineFactor <= 0d
                    || string.IsNullOrWhiteSpace(item.EngineRecordName)
                    || string.IsNullOrWhiteSpace(item.EngineScoreBasis)) continue;
                foreach (var target in item.Targets ?? new List<MappingReviewItem.Target>())
                {
                    if (target == null || !byId.TryGetValue(target.ElementId ?? "", out var el)) continue;
                    // The scope test is exact and case-sensitive; any other scope, "element"
                    // included, takes the instance-or-type path below.
                    if (item.Scope == "layer")
                    {
                        // A layer target belongs to this layer only — one saved
                        // override at this exact index. A layer without one has
                        // nothing to write back.
                        if (!target.LayerIndex.HasValue || layers == null) continue;
                        var o = layers.FindOverride(el.FamilyName, el.FamilyTypeName, target.LayerIndex.Value);
                        if (o == null || !IsStale(o.CarbonScoreBasis, o.Source, o.MaterialDataName, item)) continue;
                        // The dedupe check comes after the staleness check, so a skipped target
                        // does not reserve the key.
                        if (!written.Add("l|" + o.MappingKey)) continue;
                        o.MaterialDataName = item.EngineRecordName;
                        TakeCarbon(item, v => o.DatabaseSource = v, v => o.EmbodiedCarbonKgCo2eM3 = v,
                            v => o.CarbonUnit = v, v => o.EpdStage = v, v => o.Density = v, v => o.MatchedRecordId = v, v => o.Confidence = v,
                            v => o.CarbonScoreBasis = v, v => o.CarbonNeedsReview = v, v => o.CarbonReviewReason = v,
                            v => o.GwpFossil = v, v => o.GwpBiogenic = v, v => o.GwpLuluc = v,
                            s => o.Source = s);
                        layers.UpsertOverride(o);
                        applied++;
                        log?.Invoke("Layer mapping " + o.MappingKey + " updated to the record the analysis used: " + item.EngineRecordName);
                        continue;
                    }
                    // An instance override is looked up only when the element names its own
                    // instance material and an instance service was given.
                    var io = !string.IsNullOrEmpty(el.InstanceMaterialName) && instances != null
                        ? instances.FindOverride(el.FamilyName, el.FamilyTypeName, el.InstanceMaterialName) : null;
                    // An override without positive carbon inherits the type's carbon, so the write
                    // falls through to the type mapping. One with positive carbon that is not
                    // stale ends the target here, leaving the type mapping untouched.
                    if (io != null && io.EmbodiedCarbonKgCo2eM3 > 0d)
                    {
                        if (!IsStale(io.CarbonScoreBasis, io.Source, io.MaterialDataName, item)) continue;
                        if (!written.Add("i|" + io.MappingKey)) continue;
                        io.MaterialDataName = item.EngineRecordName;
                        TakeCarbon(item, v => io.DatabaseSource = v, v => io.EmbodiedCarbonKgCo2eM3 = v,
                            v => io.CarbonUnit = v, v => io.EpdStage = v, v => io.Density = v, v => io.MatchedRecordId = v, v => io.Confidence = v,
                            v => io.CarbonScoreBasis = v, v => io.CarbonNeedsReview = v, v => io.CarbonReviewReason = v,
                            v => io.GwpFossil = v, v => io.GwpBiogenic = v, v => io.GwpLuluc = v,
                            s => io.Source = s);
                        instances.UpsertOverride(io);
                        applied++;
                        log?.Invoke("Instance mapping " + io.MappingKey + " updated to the record the analysis used: " + item.EngineRecordName);
                        continue;
                    }
                    var mapping = types?.FindMapping(el.FamilyName, el.FamilyTypeName);
                    if (mapping == null || !IsStale(mapping.CarbonScoreBasis, mapping.Source, mapping.MaterialDataName, item)) continue;
                    if (!written.Add("t|" + mapping.MappingKey)) continue;
                    mapping.MaterialDataName = item.EngineRecordName;
                    TakeCarbon(item, v => mapping.DatabaseSource = v, v => mapping.EmbodiedCarbonKgCo2eM3 = v,
                        v => mapping.CarbonUnit = v, v => mapping.EpdStage = v, v => mapping.Density = v, v => mapping.MatchedRecordId = v, v => mapping.Confidence = v,
                        v => mapping.CarbonScoreBasis = v, v => mapping.CarbonNeedsReview = v, v => mapping.CarbonReviewReason = v,
                        v => mapping.GwpFossil = v, v => mapping.GwpBiogenic = v, v => mapping.GwpLuluc = v,
                        s => mapping.Source = s);
                    // With the carbon flag set and a positive factor, MappingStatus.Carbon
                    // resolves this mapping as Override instead of checking its database source.
                    mapping.EmbodiedCarbonOverridden = true;
                    mapping.DensityOverridden = true;
                    // Only the type path sets the overridden flags above and uses this upsert; the
                    // instance and layer paths call UpsertOverride.
                    types.UpsertMachineRewrite(mapping);
                    applied++;
                    log?.Invoke("Mapping " + mapping.MappingKey + " updated to the record the analysis used: " + item.EngineRecordName);
                }
            }
            // A count of records written, not of targets seen; deduplicated and skipped targets
            // add nothing.
            return applied;
        }

        // Writes back only when the saved choice still matches what the analysis
        // auto-picked; a modeller-chosen or unrelated saved record always wins.
        static bool IsStale(string scoreBasis, MappingSource source, string savedRecordName,
            BrasaVan.Sustainability.Contracts.Domain.MappingReviewItem item)
            => CarbonMaterialMapping.ChosenBy(scoreBasis, source) == "engine"
                && !string.IsNullOrWhiteSpace(savedRecordName)
                && !string.IsNullOrWhiteSpace(item.SavedRecordName)
                && string.Equals(savedRecordName.Trim(), item.SavedRecordName.Trim(), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Takes one setter per field so the same copy serves type mappings, instance overrides and
        /// layer overrides.
        /// </summary>
        static void TakeCarbon(BrasaVan.Sustainability.Contracts.Domain.MappingReviewItem item, Action<string> source, Action<double> factor, Action<string> unit, Action<string> stage,
            Action<double> density, Action<string> recordId, Action<double> confidence,
            Action<string> basis, Action<bool> needsReview, Action<string> reviewReason,
            Action<double?> fossil, Action<double?> biogenic, Action<double?> luluc,
            Action<MappingSource> origin)
        {
            // The engine's own record and carbon facts — consistency by construction.
            if (!string.IsNullOrWhiteSpace(item.EngineRecordSource)) source(item.EngineRecordSource);
            // Always positive here, since Apply skips rows with a non-positive factor.
            factor(item.EngineFactor);
            // Database source, unit and EPD stage keep their existing value when the engine's is
            // blank; every other field below is overwritten even when zero or null.
            if (!string.IsNullOrWhiteSpace(item.EngineUnit)) unit(item.EngineUnit);
            if (!string.IsNullOrWhiteSpace(item.EngineEpdStage)) stage(item.EngineEpdStage);
            density(item.EngineDensity);
            // A blank record id is stored as null, otherwise trimmed.
            recordId(string.IsNullOrWhiteSpace(item.EngineRecordId) ? null : item.EngineRecordId.Trim());
            confidence(item.EngineScore);
            basis(item.EngineScoreBasis);
            // Clears any pending review flag and its reason, since the saved record now matches
            // what the analysis used.
            needsReview(false);
            reviewReason(null);
            // The GWP split is copied as is, so a null engine value clears an existing one.
            fossil(item.EngineGwpFossil);
            biogenic(item.EngineGwpBiogenic);
            luluc(item.EngineGwpLuluc);
            // Marked as machine-assigned, so the record is not shown as the
            // modeller's own.
            origin(MappingSource.Database);
        }
    }
}
