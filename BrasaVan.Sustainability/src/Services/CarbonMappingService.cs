using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using BrasaVan.Sustainability.Contracts.Domain;

namespace BrasaVan.Sustainability.Services
{
    /// <summary>
    /// Manages material-to-carbon mappings.
    /// Access to the mapping store is guarded by a ReaderWriterLockSlim.
    /// </summary>
    public class CarbonMappingService
    {
        /// <summary>
        /// Defaults to carbon_mappings.json in a BrasaVan folder under the user's application-data
        /// directory when no path is given.
        /// </summary>
        private readonly string _filePath;
        private CarbonMappingStore _store;
        private readonly CostDataService _costService;

        /// <summary>The project key mappings are currently scoped to (see CarbonMappingStore.ActiveScope).</summary>
        private string _activeProjectKey;
        private string _activeProjectKind;
        private string _activeMarket;

        /// <summary>
        /// Fires after a manual UpsertMapping, DeleteMapping or ResetToDefault,
        /// carrying the before/after picture, and only when the mapped record
        /// actually changed.
        /// </summary>
        public event Action<CarbonMappingChange> Changed;

        /// <summary>
        /// Serializes rebuild, upsert and read access to _store across threads.
        /// </summary>
        private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();

        /// <summary>
        /// The match state of each mapping the last time it was recorded,
        /// the thing a manual change is measured against. Kept by value:
        /// deletion publishes from the retained copy, after the mapping is gone.
        /// </summary>
        private readonly Dictionary<string, MatchState> _lastKnown =
            new Dictionary<string, MatchState>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Held by value, so a change report can still show the old outcome after the mapping has
        /// been replaced or removed.
        /// </summary>
        private sealed class MatchState
        {
            public string RecordName;
            public double EmbodiedCarbon;
            public string CostSku;
        }

        /// <summary>
        /// Without a cost service every class default price is 0, so the fallback writes no-price
        /// notes instead of prices.
        /// </summary>
        public CarbonMappingService(string filePath = null,
                         CostDataService costService = null)
        {
            _filePath = filePath ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "BrasaVan", "carbon_mappings.json");

            _store = new CarbonMappingStore();
            _costService = costService;
        }

        /// <summary>Number of mappings in the store. Thread-safe; cheaper than GetAllMappings().Count.</summary>
        public int Count
        {
            get
            {
                _lock.EnterReadLock();
                // Counts only the active scope's table; tables banked in Scopes are not included.
                try { return _store.Mappings.Count; }
                finally { _lock.ExitReadLock(); }
            }
        }

        // ----------------------------------------------------------------
        #region Persistence

        public void Load()
        {
            // A missing file leaves the current store and remembered states as they are; nothing
            // is reset.
            if (!File.Exists(_filePath)) return;

            // Any read or parse failure leaves the previous store in place, because the swap below
            // is never reached.
            try
            {
                // File reading and parsing run outside the lock, so the write lock is held only
                // for the swap.
                var json = File.ReadAllText(_filePath);
                var loaded = JsonConvert.DeserializeObject<CarbonMappingStore>(json);

                _lock.EnterWriteLock();
                try
                {
                    // A file holding just JSON null deserializes to null, which also yields an
                    // empty store.
                    _store = loaded ?? new CarbonMappingStore();
                    // Cleared before remembering, so every baseline comes from the loaded table
                    // and none from the one it replaced.
                    _lastKnown.Clear();
                    RememberMissingStates();
                }
                finally { _lock.ExitWriteLock(); }
            }
            catch
            {
                // Missing or corrupt file — start fresh; don't crash the plugin. The unreadable
                // file is copied aside first so a later Save does not destroy the saved mappings.
                try { File.Copy(_filePath, _filePath + ".bak", true); }
                catch { }
            }
        }

        public void Save()
        {
            try
            {
                string json;
                _lock.EnterWriteLock();
                // This takes the live store instance, not a copy, so LastSaved is set on the store
                // itself; the stamp and the serialization both run under the lock.
                try
                {
                    _store.LastSaved = DateTime.UtcNow;
                    json = JsonConvert.SerializeObject(_store, Formatting.Indented);
                }
                finally { _lock.ExitWriteLock(); }

                var dir = Path.GetDirectoryName(_filePath);
                // A bare file name gives an empty directory, and no directory is created then.
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                File.WriteAllText(_filePath, json);
            }
            catch
            {
                // File is locked or permission denied — skip this save, try again next time.
            }
        }

        /// <summary>
        /// Save off the calling thread. Failures are still swallowed inside
        /// Save(), same as for a synchronous caller.
        /// </summary>
        public Task SaveAsync() => Task.Run(Save);

        #endregion

        // ----------------------------------------------------------------
        #region Query

        /// <summary>
        /// Makes the mapping table follow the loaded project, so each
        /// project and market keeps its own choices. Idempotent: a no-op
        /// unless the scope actually changed. Mappings are never discarded,
        /// only set aside under their scope's key.
        /// </summary>
        /// <param name="projectKey">Pass null/empty to leave the current scope untouched.</param>
        /// <param name="projectKeyKind">The kind of project key; stamped onto mappings, not consulted.</param>
        /// <param name="market">Project market at the time of this call (e.g. "EU", "UK", "US") -- stamped onto mappings touched or added while this scope is active, not consulted by this service itself.</param>
        public void ActivateProject(string projectKey, string projectKeyKind, string market)
        {
            // A blank key also leaves the active project fields unset, so CarryOverFor stays a
            // no-op until a real key arrives.
            if (string.IsNullOrWhiteSpace(projectKey)) return;
            projectKey = projectKey.Trim();
            market = (market ?? "").Trim();

            // For example project "P-1" with market "EU" gives "P-1@EU"; a missing market gives
            // "P-1@".
            var scopeId = ScopeId(projectKey, market);
            _lock.EnterWriteLock();
            try
            {
                // Set before the same-scope check, because the key kind is not part of the scope
                // id and can change without a scope switch.
                _activeProjectKey = projectKey;
                _activeProjectKind = projectKeyKind;
                _activeMarket = market;
                // Ordinal comparison: markets "eu" and "EU" make two separate scopes, although
                // CarryOverFor matches markets ignoring case.
                if (string.Equals(_store.ActiveScope ?? "", scopeId, StringComparison.Ordinal)) return;

                // Bank the outgoing project's choices under its own key.
                _store.Scopes[_store.ActiveScope ?? ""] = _store.Mappings;

                // A known scope comes back exactly as it was left; an unknown
                // one starts with a fresh table.
                if (_store.Scopes.TryGetValue(scopeId, out var themes))
                {
                    _store.Mappings = themes;
                    // The active table lives only in Mappings, so CarryOverFor's scan of Scopes
                    // never sees the current scope's own choices.
                    _store.Scopes.Remove(scopeId);
                }
                else
                {
                    _store.Mappings = new Dictionary<string,
                        Contracts.Domain.CarbonMaterialMapping>();
                }
                // Before the first activation ActiveScope is null, so that earlier table is banked
                // under the empty key.
                _store.ActiveScope = scopeId;

                // The remembered states belong to the previous table; change
                // detection starts over against this one.
                _lastKnown.Clear();
                // Mappings in the restored table become the baselines, so the first edit after
                // switching back reports "changed", not "created".
                RememberMissingStates();
            }
            finally { _lock.ExitWriteLock(); }
        }

        /// <summary>
        /// The key a project/market pairing is stored under: the project key
        /// and its market, joined with "@".
        /// </summary>
        private static string ScopeId(string projectKey, string market) =>
            projectKey + "@" + market;

        // ----------------------------------------------------------------
        #region Carry-over
        /// <summary>
        /// Pulls forward, for each family/type in the given elements that
        /// still has no mapping in the active scope, the most recent mapping
        /// for that same key found in any other scope, but only one the user
        /// actually chose (MappingSource.UserOverride), that is not itself a
        /// carry-over, and whose market (if any) matches the active one.
        /// Returns the number of mappings carried over.
        /// </summary>
        public int CarryOverFor(IEnumerable<ElementData> elements)
        {
            // Without an active project the copies could not be stamped, so nothing is carried.
            if (elements == null || string.IsNullOrEmpty(_activeProjectKey)) return 0;

            var keys = new List<string>();
            // Keys that differ only in case are handled once, under the first spelling met.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in elements)
            {
                if (string.IsNullOrWhiteSpace(e?.FamilyName)) continue;
                var key = Contracts.Domain.CarbonMaterialMapping.BuildKey(e.FamilyName, e.FamilyTypeName);
                if (seen.Add(key)) keys.Add(key);
            }

            int carried = 0;
            _lock.EnterWriteLock();
            try
            {
                foreach (var key in keys)
                {
                    // Only the exact key blocks a carry-over; a wildcard mapping in this scope
                    // does not.
                    if (_store.Mappings.ContainsKey(key)) continue; // already settled in this scope

                    Contracts.Domain.CarbonMaterialMapping best = null;
                    foreach (var kv in _store.Scopes)
                    {
                        if (!kv.Value.TryGetValue(key, out var m)) continue;
                        if (m.Source != Contracts.Domain.MappingSource.UserOverride) continue;
                        if (!string.IsNullOrEmpty(m.CarriedFrom)) continue; // an earlier carry-over isn't a fresh choice to be recarried
                        if (!string.IsNullOrEmpty(m.Market)
                            && !string.Equals(m.Market, _activeMarket, StringComparison.OrdinalIgnoreCase))
                            continue; // a market-scoped preference mustn't leak into another market's project
                        // Strict comparison: when two scopes hold equally recent choices, the one
                        // enumerated first is kept.
                        if (best == null || m.MappedAt > best.MappedAt)
                        {
                            best = m;
                        }
                    }
                    if (best == null) continue;

                    // A JSON round trip gives an independent copy, so the stamping below leaves
                    // the banked mapping in its own scope unchanged.
                    var copy = JsonConvert.DeserializeObject<Contracts.Domain.CarbonMaterialMapping>(
                        JsonConvert.SerializeObject(best));
                    copy.ProjectKey = _activeProjectKey;
                    copy.ProjectKeyKind = _activeProjectKind;
                    copy.Market = _activeMarket;
                    // A non-empty CarriedFrom excludes this copy from later carry-overs.
                    copy.CarriedFrom = string.IsNullOrEmpty(best.ProjectKey) ? "earlier" : best.ProjectKey;
                    copy.Notes = "Your earlier choice";
                    copy.CarbonNeedsReview = false;  // carried-over choice isn't stale by definition
                    copy.CarbonReviewReason = null;
                    // The copy gets the current time, making it newer than the choice it came
                    // from.
                    copy.MappedAt = DateTime.UtcNow;
                    _store.Mappings[key] = copy;
                    // Remembered at once, so re-saving the same outcome later reports nothing
                    // rather than "created".
                    RememberState(key, copy);
                    carried++;
                }
            }
            finally { _lock.ExitWriteLock(); }

            return carried;
        }

        #endregion

        private void Stamp(Contracts.Domain.CarbonMaterialMapping m)
        {
            // Without an active project the mapping keeps whatever project, kind and market it
            // already had.
            if (string.IsNullOrEmpty(_activeProjectKey)) return;
            m.ProjectKey = _activeProjectKey;
            m.ProjectKeyKind = _activeProjectKind;
            m.Market = _activeMarket;
        }

        /// <summary>
        /// Finds a mapping using a priority chain: exact key first, then wildcard
        /// type, then wildcard family.
        /// </summary>
        public Contracts.Domain.CarbonMaterialMapping FindMapping(string familyName, string typeName)
        {
            // The stored instance itself is returned, so changes a caller makes to it show up in
            // the store.
            var exactKey = Contracts.Domain.CarbonMaterialMapping.BuildKey(familyName, typeName);
            _lock.EnterReadLock();
            try
            {
                // 1. Exact family + type
                if (_store.Mappings.TryGetValue(exactKey, out var m))
                    return m;

                // 2. Family match, type wildcard
                var wildcardType = Contracts.Domain.CarbonMaterialMapping.BuildKey(familyName, "*");
                if (_store.Mappings.TryGetValue(wildcardType, out var f))
                    return f;

                // 3. Family wildcard, type match (rare but valid)
                var wildcardFamily = Contracts.Domain.CarbonMaterialMapping.BuildKey("*", typeName);
                if (_store.Mappings.TryGetValue(wildcardFamily, out var t))
                    return t;

                return null;
            }
            finally { _lock.ExitReadLock(); }
        }

        /// <summary>
        /// A user mapping found through a wildcard key also counts.
        /// </summary>
        public bool HasUserMapping(string familyName, string typeName)
        {
            var m = FindMapping(familyName, typeName);
            return m != null && m.Source == Contracts.Domain.MappingSource.UserOverride;
        }

        #endregion

        // ----------------------------------------------------------------
        #region Mutation

        /// <summary>
        /// Manual save of a mapping under its exact family+type key. Publishes
        /// Changed when the mapped record actually moved.
        /// </summary>
        public void UpsertMapping(Contracts.Domain.CarbonMaterialMapping mapping, string origin = "unknown")
        {
            if (mapping == null) return;
            // MappedAt moves even when nothing else changes, which makes this mapping the newest
            // candidate for carry-over.
            mapping.MappedAt = DateTime.UtcNow;
            Stamp(mapping);
            // Re-picking supersedes any earlier carry-over; this is now a
            // manual choice rather than something the app pulled forward.
            if (!string.IsNullOrEmpty(mapping.CarriedFrom))
            {
                mapping.CarriedFrom = null;
                // Notes are cleared only while they still hold the carry-over text; a user's own
                // note is kept.
                if (mapping.Notes == "Your earlier choice") mapping.Notes = null;
            }
            var key = Contracts.Domain.CarbonMaterialMapping.BuildKey(mapping.FamilyName, mapping.FamilyTypeName);
            CarbonMappingChange change;
            _lock.EnterWriteLock();
            try
            {
                // The caller's instance is stored and replaces whatever was under this exact key.
                _store.Mappings[key] = mapping;
                change = TrackChange(key, mapping, origin);
            }
            finally { _lock.ExitWriteLock(); }
            // Raised after the lock is released: the lock is not recursive, so a handler that
            // calls back into this service would fail inside it.
            if (change != null) Changed?.Invoke(change);
        }

        /// <summary>
        /// A machine rewrite of this mapping's match: no Changed publish; the
        /// remembered state is simply updated to it.
        /// </summary>
        public void UpsertMachineRewrite(Contracts.Domain.CarbonMaterialMapping mapping)
        {
            if (mapping == null) return;
            mapping.MappedAt = DateTime.UtcNow;
            Stamp(mapping);
            var key = Contracts.Domain.CarbonMaterialMapping.BuildKey(mapping.FamilyName, mapping.FamilyTypeName);
            _lock.EnterWriteLock();
            try
            {
                _store.Mappings[key] = mapping;
                // The machine result becomes the baseline, so the next manual change is measured
                // against it. CarriedFrom is left as it is.
                RememberState(key, mapping);
            }
            finally { _lock.ExitWriteLock(); }
        }

        /// <summary>
        /// The key must not be null, since the dictionary lookup throws on null.
        /// </summary>
        public void DeleteMapping(string key)
        {
            // An unknown key publishes nothing.
            CarbonMappingChange change = null;
            _lock.EnterWriteLock();
            try
            {
                if (_store.Mappings.TryGetValue(key, out var m))
                    change = DeletionOf(key, m);
                _store.Mappings.Remove(key);
                // With no remembered state, re-adding this key later reports "created".
                _lastKnown.Remove(key);
            }
            finally { _lock.ExitWriteLock(); }
            if (change != null) Changed?.Invoke(change);
        }

        /// <summary>
        /// Returns the mapping to MappingSource.Default with its carbon and
        /// cost figures cleared but the row attributes (FamilyName,
        /// InstanceCount, etc.) kept, so the family still shows in the table
        /// as unmapped rather than vanishing. Doesn't remove the key itself;
        /// that's DeleteMapping's job.
        /// </summary>
        public void ResetToDefault(string key)
        {
            CarbonMappingChange change = null;
            _lock.EnterWriteLock();
            try
            {
                if (_store.Mappings.TryGetValue(key, out var m))
                {
                    // Resetting a non-default mapping erases real work: record
                    // it as a deletion before discarding the evidence.
                    if (m.Source != Contracts.Domain.MappingSource.Default)
                        change = DeletionOf(key, m);
                    // Forgotten before the reset and remembered again afterwards, so the reset
                    // outcome becomes the baseline for the next manual pick.
                    _lastKnown.Remove(key);
                    m.Source = Contracts.Domain.MappingSource.Default;
                    m.EmbodiedCarbonOverridden = false;
                    m.DensityOverridden = false;
                    m.CostOverridden = false;
                    m.DatabaseSource = "Default";
                    // Falls back to the model's own material name rather than
                    // leaving the previously matched record's name in place.
                    m.MaterialDataName = m.OriginalRevitMaterialName ?? m.MaterialClass;
                    // Same confidence a newly created default row gets in RebuildFromElements.
                    m.Confidence = 0.5;
                    // Zeroed so the fallback, which fills only figures of 0 or less, supplies the
                    // class estimate.
                    m.EmbodiedCarbonKgCo2eM3 = 0;
                    m.CarbonReasoning = null;
                    m.CostEurM3 = 0;
                    // A null CostSource together with a zero price makes the fallback treat the
                    // cost as empty.
                    m.CostSource = null;
                    // After the clear, not before: the fallback only fills
                    // empty carbon and cost figures.
                    ApplyEstimateFallback(m);
                    RememberState(key, m);
                }
            }
            finally { _lock.ExitWriteLock(); }
            if (change != null) Changed?.Invoke(change);
        }

        /// <summary>Record the match state a mapping currently carries; the last-known snapshot a later change is measured against.</summary>
        private void RememberState(string key, Contracts.Domain.CarbonMaterialMapping m) =>
            _lastKnown[key] = new MatchState { RecordName = m.MaterialDataName, EmbodiedCarbon = m.EmbodiedCarbonKgCo2eM3, CostSku = m.CostSku };

        /// <summary>Remember the state of every mapping not yet remembered, so the first manual change after a load is measured against it rather than reading every row as newly made.</summary>
        private void RememberMissingStates()
        {
            foreach (var kv in _store.Mappings)
                if (kv.Value != null && !_lastKnown.ContainsKey(kv.Key)) RememberState(kv.Key, kv.Value);
        }

        /// <summary>Compare a saved mapping with its remembered state; return the change when the match moved.</summary>
        private CarbonMappingChange TrackChange(string key, Contracts.Domain.CarbonMaterialMapping m, string origin)
        {
            // The new state is remembered before comparing, so it becomes the baseline even when
            // no change is returned.
            _lastKnown.TryGetValue(key, out var before);
            RememberState(key, m);

            // Only record name, carbon figure and cost SKU count; a different price under the same
            // SKU, or a density edit, is not reported.
            if (before != null
                && string.Equals(before.RecordName ?? "", m.MaterialDataName ?? "", StringComparison.Ordinal)
                && Math.Abs(before.EmbodiedCarbon - m.EmbodiedCarbonKgCo2eM3) < 1e-9
                && string.Equals(before.CostSku ?? "", m.CostSku ?? "", StringComparison.Ordinal))
                return null; // same outcome: a re-save, not a decision

            // Kind is "created" when nothing was remembered for the key, whatever the mapping held
            // before.
            return new CarbonMappingChange
            {
                Kind = before == null ? "created" : "changed",
                Origin = string.IsNullOrWhiteSpace(origin) ? "unknown" : origin,
                MappingKey = key,
                MaterialClass = m.MaterialClass,
                MaterialName = m.OriginalRevitMaterialName,
                Category = m.Category,
                FromRecordName = before?.RecordName,
                FromEmbodiedCarbon = before?.EmbodiedCarbon,
                ToRecordName = m.MaterialDataName,
                ToSource = m.DatabaseSource,
                ToEmbodiedCarbon = m.EmbodiedCarbonKgCo2eM3,
                CarbonUnit = m.CarbonUnit,
                FromCostSku = before?.CostSku,
                ToCostSku = m.CostSku,
                Confidence = m.Confidence > 0 ? m.Confidence : (double?)null
            };
        }

        /// <summary>The deletion record for a mapping being discarded; the matched outcome is whatever was last recorded, falling back to what the mapping carried.</summary>
        private CarbonMappingChange DeletionOf(string key, Contracts.Domain.CarbonMaterialMapping m)
        {
            // Origin is always "manual"; without a remembered state the figures come from the
            // mapping as it stands.
            _lastKnown.TryGetValue(key, out var before);
            return new CarbonMappingChange
            {
                Kind = "deleted",
                Origin = "manual",
                MappingKey = key,
                MaterialClass = m.MaterialClass,
                MaterialName = m.OriginalRevitMaterialName,
                Category = m.Category,
                FromRecordName = before?.RecordName ?? m.MaterialDataName,
                FromEmbodiedCarbon = before?.EmbodiedCarbon ?? m.EmbodiedCarbonKgCo2eM3,
                FromCostSku = before?.CostSku ?? m.CostSku
            };
        }

        /// <summary>
        /// Rebuild the mapping table after a model extraction.
        /// Preserves existing mappings; fills in missing material info and
        /// recomputes the quantity rollups.
        /// </summary>
        public void RebuildFromElements(IEnumerable<ElementData> elements)
        {
            if (elements == null) return;
            // Materialized once, because the elements are enumerated twice: by CarryOverFor and by
            // the loop below.
            var elementList = elements as IList<ElementData> ?? elements.ToList();

            // Runs before the loop, so carried keys exist and are not created as defaults, and
            // outside this method's write lock, which is not recursive.
            CarryOverFor(elementList);
            elements = elementList;

            var resolver = FamilyAliasResolver.Default;

            _lock.EnterWriteLock();
            try
            {
                // Keys this rebuild has already seen, so the first element to
                // contribute to a key resets that mapping's quantity rollup
                // instead of adding to totals from an earlier rebuild.
                var processedKeys = new HashSet<string>();

                foreach (var elem in elements)
                {
                    // Rows without a family name are skipped, as in CarryOverFor.
                    if (string.IsNullOrWhiteSpace(elem.FamilyName)) continue;

                    var key = Contracts.Domain.CarbonMaterialMapping.BuildKey(elem.FamilyName, elem.FamilyTypeName);

                    if (!_store.Mappings.ContainsKey(key))
                    {
                        // New family — create default mapping entry.
                        var materialClass = elem.MaterialClass;
                        string carbonHint = null;
                        if (string.IsNullOrWhiteSpace(materialClass))
                        {
                            // The alias table is consulted only when the element carries no
                            // material class of its own.
                            var alias = resolver.Resolve(elem.FamilyName, elem.FamilyTypeName);
                            if (alias != null)
                            {
                                materialClass = alias.MaterialClass;
                                carbonHint = alias.CarbonHint;
                            }
                        }

                        _store.Mappings[key] = new Contracts.Domain.CarbonMaterialMapping
                        {
                            FamilyName = elem.FamilyName,
                            FamilyTypeName = elem.FamilyTypeName,
                            Category = elem.Category,
                            MaterialClass = materialClass,
                            CarbonHint = carbonHint,
                            OriginalRevitMaterialName = elem.MaterialName,
                            MaterialDataName = elem.MaterialName, // Default to original until searched.
                            DatabaseSource = "Default", // Fallback source.
                            EmbodiedCarbonKgCo2eM3 = elem.EmbodiedCarbon, // Inherit the element's own value.
                            Density = elem.MaterialDensity,
                            CostEurM3 = 0,
                            Source = Contracts.Domain.MappingSource.Default,
                            Confidence = 0.5 // Default confidence
                        };
                    }
                    else
                    {
                        // Existing mapping — only fill in missing material info.
                        var m = _store.Mappings[key];
                        // The alias table is consulted only when the class or the hint is missing.
                        if (string.IsNullOrWhiteSpace(m.MaterialClass)
                            || string.IsNullOrWhiteSpace(m.CarbonHint))
                        {
                            var alias = resolver.Resolve(elem.FamilyName, elem.FamilyTypeName);
                            if (alias != null)
                            {
                                if (string.IsNullOrWhiteSpace(m.MaterialClass))
                                    m.MaterialClass = alias.MaterialClass;
                                if (string.IsNullOrWhiteSpace(m.CarbonHint))
                                    m.CarbonHint = alias.CarbonHint;
                            }
                            // No alias: fall back to the element's own material class.
                            else if (string.IsNullOrWhiteSpace(m.MaterialClass)
                                     && !string.IsNullOrWhiteSpace(elem.MaterialClass))
                                m.MaterialClass = elem.MaterialClass;
                        }
                        if (string.IsNullOrEmpty(m.OriginalRevitMaterialName))
                        {
                            // The first material name seen for a key wins.
                            m.OriginalRevitMaterialName = elem.MaterialName;
                        }
                        // A later element's non-blank category replaces the stored one.
                        if (!string.IsNullOrWhiteSpace(elem.Category))
                            m.Category = elem.Category;
                    }

                    // Update bookkeeping and quantities.
                    var updated = _store.Mappings[key];
                    // Only keys seen in this extraction are reset; mappings absent from the model
                    // keep their earlier totals.
                    if (processedKeys.Add(key))
                    {
                        updated.InstanceCount = 0;
                        updated.TotalVolumeM3 = 0;
                        updated.TotalAreaM2 = 0;
                        updated.TotalLengthM = 0;
                        updated.TotalMassKg = 0;
                    }
                    // For example three elements of 1.2, 0.8 and 2.0 m3 give InstanceCount 3 and
                    // TotalVolumeM3 4.0, whatever an earlier rebuild added.
                    updated.InstanceCount++;
                    updated.TotalVolumeM3    += elem.Volume;
                    // AreaM2 is preferred, falling back to Area when it is null.
                    updated.TotalAreaM2      += elem.AreaM2 ?? elem.Area;
                    updated.TotalLengthM     += elem.LengthM ?? 0;
                    // Uses the element's density, not the mapping's; for example 2 m3 at 2400
                    // kg/m3 adds 4800 kg.
                    updated.TotalMassKg      += elem.Volume * elem.MaterialDensity;
                    // Runs once per element; after the first pass it rewrites only values it
                    // stamped itself.
                    ApplyEstimateFallback(updated);
                }

                // New default rows become baselines, so the first manual pick on them reports
                // "changed" from the default.
                RememberMissingStates();
            }
            finally { _lock.ExitWriteLock(); }
        }

        /// <summary>
        /// The sourced price of a material class, or 0 when there is no
        /// cost service or no sourced cost for the class.
        /// </summary>
        public double ClassDefaultCost(string materialClass) =>
            _costService != null && _costService.HasSourcedCost(materialClass)
                ? _costService.GetCost(materialClass)
                : 0;

        /// <summary>The cost table's own price policy text for a class, taken from CostDataService.GetCostReference.</summary>
        private string CostTablePolicyText(string materialClass) =>
            _costService?.GetCostReference(materialClass) ?? "No price for " + materialClass + ".";

        /// <summary>Where a class default price comes from.</summary>
        public string ClassDefaultCostReference(string materialClass) =>
            _costService?.GetCostReference(materialClass) ?? "No price source available.";

        /// <summary>The reasoning text stamped on a mapping priced by its class default.</summary>
        public string ClassDefaultCostReasoning(string materialClass) =>
            "No vendor product matched: class price for "
            + (string.IsNullOrWhiteSpace(materialClass) ? "this material" : materialClass)
            + ". " + ClassDefaultCostReference(materialClass)
            + " Browse to assign a real product.";

        /// <summary>
        /// The deterministic auto-map: each row gets a copy of the saved mapping of its key when that
        /// carries a carbon figure, else a copy of the row with the class estimate and class price filled
        /// in (see ApplyEstimateFallback). The rows passed in are not changed and nothing is saved.
        /// </summary>
        public IEnumerable<Contracts.Domain.CarbonMaterialMapping> BatchMap(IEnumerable<Contracts.Domain.CarbonMaterialMapping> rows)
        {
            var result = new List<Contracts.Domain.CarbonMaterialMapping>();
            foreach (var row in rows ?? Enumerable.Empty<Contracts.Domain.CarbonMaterialMapping>())
            {
                if (row == null) continue;
                var saved = FindMapping(row.FamilyName, row.FamilyTypeName);
                var m = JsonConvert.DeserializeObject<Contracts.Domain.CarbonMaterialMapping>(JsonConvert.SerializeObject(
                    saved != null && saved.EmbodiedCarbonKgCo2eM3 > 0 ? saved : row));
                ApplyEstimateFallback(m);
                result.Add(m);
            }
            return result;
        }

        /// <summary>
        /// Fills a non-user mapping's missing cost with its class default
        /// price (or an explicit no-price note when there is none), and its
        /// missing carbon figure with the class reference estimate. Values
        /// this fallback wrote itself are refreshed; overridden values and
        /// user mappings are left untouched.
        /// </summary>
        private void ApplyEstimateFallback(Contracts.Domain.CarbonMaterialMapping m)
        {
            // User mappings are never touched, whatever gaps they have.
            if (m == null || m.Source == Contracts.Domain.MappingSource.UserOverride) return;
            var label = string.IsNullOrWhiteSpace(m.MaterialClass) ? "Material" : m.MaterialClass;

            bool overriddenClassDefault =
                string.Equals(m.CostSource, "Class default", StringComparison.OrdinalIgnoreCase);
            // CostOverridden blocks both the fill and the refresh.
            if (!m.CostOverridden && (m.CostEurM3 <= 0 || overriddenClassDefault))
            {
                // Only a value this fallback can prove it wrote
                // (CostSource == "Class default") is replaced.
                var fallbackCost = ClassDefaultCost(m.MaterialClass);
                if (fallbackCost > 0)
                {
                    m.CostEurM3 = fallbackCost;
                    m.CostSource = "Class default";
                    m.CostConfidence = 0.2;
                    m.CostSku = null;
                    m.CostProductName = label + " (class default)";
                    m.CostReasoning = ClassDefaultCostReasoning(m.MaterialClass);
                }
                else
                {
                    // A gap, not an invented number.
                    m.CostEurM3 = 0;
                    m.CostSource = null;
                    m.CostConfidence = 0;
                    m.CostSku = null;
                    m.CostProductName = null;
                    // Which wording is used depends on whether CostDataService allows a table
                    // figure for the class.
                    m.CostReasoning = (CostDataService.TableFigureAllowed(m.MaterialClass)
                            ? "No price for " + label + ": no price source yet."
                            : CostTablePolicyText(m.MaterialClass))
                        + " Click No price to enter your own, or Browse to assign a real product.";
                }
            }

            // Only a figure this fallback stamped itself is refreshed.
            bool stampedByFallback = m.Source == Contracts.Domain.MappingSource.Default
                && string.Equals(m.DatabaseSource, "Class estimate", StringComparison.OrdinalIgnoreCase);
            // A reset mapping has DatabaseSource "Default" and carbon 0, so it qualifies through
            // the zero figure, not through stampedByFallback.
            if (!m.EmbodiedCarbonOverridden && (m.EmbodiedCarbonKgCo2eM3 <= 0 || stampedByFallback))
            {
                var est = ClassReferenceValues.Resolve(m.MaterialClass,
                    m.OriginalRevitMaterialName ?? m.FamilyName + " " + m.FamilyTypeName,
                    m.Category);
                m.EmbodiedCarbonKgCo2eM3 = est.Carbon;
                m.CarbonUnit = est.CarbonUnit;
                // EN15804+A2 is stamped only when the estimate names a record.
                m.EpdStage = est.RecordName != null ? "EN15804+A2" : "Unknown";
                m.DatabaseSource = "Class estimate";
                m.CarbonConfidence = 0.2;
                if (m.Density <= 0 && est.Density > 0) m.Density = est.Density;
                // A record name picked by search is kept; only an empty name, the model's own name
                // or an earlier estimate label is replaced.
                if (string.IsNullOrWhiteSpace(m.MaterialDataName)
                    || string.Equals(m.MaterialDataName, m.OriginalRevitMaterialName, StringComparison.OrdinalIgnoreCase)
                    || EstimateLabelSuffixes.Any(x => m.MaterialDataName.EndsWith(x, StringComparison.OrdinalIgnoreCase)))
                    m.MaterialDataName = label + " " + (est.IsUnknown ? "(not identified)"
                        : est.RecordName == null ? "(not counted)" : EstimateLabelSuffix);
                m.CarbonReasoning = est.RecordName != null
                    ? "No record matched yet: class estimate for " + label + ". " + est.Citation + " Browse to assign a specific record."
                    : est.Citation + " Browse to assign a record if this is wrong.";
            }
        }

        private const string EstimateLabelSuffix = "(class estimate)";
        /// <summary>
        /// Must list every label suffix the relabelling can write, or an earlier label would no
        /// longer be recognised and refreshed.
        /// </summary>
        private static readonly string[] EstimateLabelSuffixes =
            { EstimateLabelSuffix, "(not identified)", "(not counted)" };

        /// <summary>
        /// Apply current mappings to an element list — sets the carbon figure,
        /// CarbonUnit, EpdStage and record overrides on elements whose mapping
        /// is a user override, and the cost override wherever one is to be sent.
        /// </summary>
        public void ApplyMappingsToElements(IEnumerable<ElementData> elements)
        {
            if (elements == null) return;
            foreach (var elem in elements)
            {
                // Each lookup takes the read lock on its own; m is null when no key matches.
                var m = FindMapping(elem.FamilyName, elem.FamilyTypeName);
                // Non-user mappings, and user mappings in any other state, leave the carbon fields
                // untouched.
                if (m != null && m.Source == Contracts.Domain.MappingSource.UserOverride
                    // Only MappingState.Override sends the picked record to the model.
                    && MappingStatus.Carbon(m) == MappingState.Override)
                {
                    elem.EmbodiedCarbon = m.EmbodiedCarbonKgCo2eM3;
                    // Null unit and stage become "kgCO2e/m3" and "Unknown".
                    elem.CarbonUnit     = m.CarbonUnit ?? "kgCO2e/m3";
                    elem.EpdStage       = m.EpdStage ?? "Unknown";
                    elem.CarbonRecordNameOverride = MatchedRecordSummary.FromMapping(
                        m.MaterialDataName,
                        m.OriginalRevitMaterialName,
                        elem.MaterialName);
                    // The database source is sent only together with a record name override.
                    elem.CarbonDatabaseSourceOverride = elem.CarbonRecordNameOverride != null
                        ? m.DatabaseSource
                        : null;
                    elem.EciChosenBy = CarbonMaterialMapping.ChosenBy(m.CarbonScoreBasis, m.Source);
                    // Only stamp density/cost when the user actually changed the value.
                    if (m.DensityOverridden)
                    {
                        elem.MaterialDensity = m.Density;
                        elem.DensitySource = "user";
                    }
                    // Without a cost override the element keeps its own MaterialCost.
                    if (m.CostOverridden) elem.MaterialCost = m.CostEurM3;
                }
                // The price to send is decided by MappingStatus.PriceToSend,
                // not taken from the mapping's CostEurM3.
                var sent = MappingStatus.PriceToSend(m);
                // With no price to send, any CostEurM3Override the element already has stays in
                // place.
                if (sent.HasValue)
                    elem.CostEurM3Override = sent.Value;
            }
        }

        /// <summary>All mappings as a read-only snapshot.</summary>
        public List<Contracts.Domain.CarbonMaterialMapping> GetAllMappings()
        {
            _lock.EnterReadLock();
            // The list is new, but its items are the stored mapping instances.
            try { return _store.Mappings.Values.ToList(); }
            finally { _lock.ExitReadLock(); }
        }

        #endregion
    }
}
