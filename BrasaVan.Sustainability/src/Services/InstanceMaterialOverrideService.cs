/*
 * Keeps a keyed collection of per-instance material overrides in memory and stores it as indented
 * JSON in a file. The file sits under the user's application data folder unless another path is
 * given. The service also copies carbon, cost and provenance from matching overrides onto element
 * records. Load replaces the store from disk and Save writes it back, so changes made through
 * UpsertOverride, DeleteOverride and RebuildFromElements persist only once Save runs. One
 * reader-writer lock guards both the store and the set of keys last seen in the model. Every
 * lookup goes through the same key builder, so an entry is found only by family, type and instance
 * material together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;
using Newtonsoft.Json;
using BrasaVan.Sustainability.Contracts.Domain;

namespace BrasaVan.Sustainability.Services
{
    public class InstanceMaterialOverrideService
    {
        private readonly string _filePath;
        /// <summary>
        /// Load replaces this reference as a whole, and all reads and writes of it happen under
        /// _lock.
        /// </summary>
        private InstanceMaterialOverrideStore _store;
        /// <summary>
        /// Holds the keys seen by the latest RebuildFromElements. It is null until the first
        /// rebuild, which IsInModel treats as every key being present.
        /// </summary>
        private HashSet<string> _inModel;
        private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();

        public InstanceMaterialOverrideService(string filePath = null)
        {
            _filePath = filePath ?? Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "BrasaVan", "carbon_instance_overrides.json");
            _store = new InstanceMaterialOverrideStore();
        }

        public int Count
        {
            get { _lock.EnterReadLock(); try { return _store.Overrides.Count; } finally { _lock.ExitReadLock(); } }
        }

        public void Load()
        {
            // A missing file leaves the current store untouched, so a first run starts empty.
            if (!File.Exists(_filePath)) return;
            try
            {
                var json = File.ReadAllText(_filePath);
                // Deserialization runs outside the lock, and only the swap of the store reference
                // takes the write lock. If deserialization yields null, an empty store is used so
                // later calls never see a null field.
                var loaded = JsonConvert.DeserializeObject<InstanceMaterialOverrideStore>(json);
                _lock.EnterWriteLock();
                try { _store = loaded ?? new InstanceMaterialOverrideStore(); }
                finally { _lock.ExitWriteLock(); }
            }
            catch
            {
                // An unreadable file keeps the current store; a copy of it is kept beside it so
                // a later Save does not erase its contents.
                try { File.Copy(_filePath, _filePath + ".corrupt", true); }
                catch { }
            }
        }

        public void Save()
        {
            try
            {
                string json;
                // A write lock rather than a read lock is needed because LastSaved is assigned on
                // the shared store.
                _lock.EnterWriteLock();
                try
                {
                    // The live store object is stamped, not a copy, so this timestamp also shows in
                    // memory.
                    _store.LastSaved = DateTime.UtcNow;
                    json = JsonConvert.SerializeObject(_store, Formatting.Indented);
                }
                finally { _lock.ExitWriteLock(); }

                // File work happens after the lock is released, so a slow disk write does not
                // block lookups. Any failure here or in serialization is swallowed, and the
                // in-memory store stays as it is.
                var dir = Path.GetDirectoryName(_filePath);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(_filePath, json);
            }
            catch { }
        }

        /// <summary>
        /// Returns the override matching family+type+instanceMaterial, or null.
        /// </summary>
        public InstanceMaterialOverride FindOverride(string familyName, string typeName, string instanceMaterial)
        {
            // A null or empty instance material never matches, so no key is built for it.
            if (string.IsNullOrEmpty(instanceMaterial)) return null;
            var key = InstanceMaterialOverride.BuildKey(familyName, typeName, instanceMaterial);
            _lock.EnterReadLock();
            try
            {
                return _store.Overrides.TryGetValue(key, out var result) ? result : null;
            }
            finally { _lock.ExitReadLock(); }
        }

        public void UpsertOverride(InstanceMaterialOverride mapping)
        {
            if (mapping == null) return;
            // The caller's own object is stamped and stored, so later changes the caller makes to
            // it also appear in the store. An existing entry with the same family, type and
            // instance material is replaced.
            mapping.MappedAt = DateTime.UtcNow;
            var key = InstanceMaterialOverride.BuildKey(
                mapping.FamilyName,mapping.FamilyTypeName,mapping.InstanceMaterialName);

            _lock.EnterWriteLock();
            try
            {
                _store.Overrides[key] = mapping;
            }
            finally { _lock.ExitWriteLock(); }
        }

        /// <summary>
        /// Expects a key in the form BuildKey produces; an unknown key leaves the store unchanged.
        /// </summary>
        public void DeleteOverride(string key)
        {
            _lock.EnterWriteLock();
            try
            {
                _store.Overrides.Remove(key);
            }
            finally { _lock.ExitWriteLock(); }
        }

        public List<InstanceMaterialOverride> GetAllOverrides()
        {
            _lock.EnterReadLock();
            // The list is new, so callers cannot alter the dictionary through it, but its items
            // are the stored override objects themselves.
            try { return _store.Overrides.Values.ToList(); }
            finally { _lock.ExitReadLock(); }
        }

        /// <summary>
        /// Mutates elements in place: for each element with a matching instance-material
        /// override, sets EmbodiedCarbon to the override value and marks the element so
        /// downstream displays know the value came from an instance-specific override.
        /// Element.MaterialName is left untouched so the actual material is still visible.
        /// </summary>
        public void ApplyOverridesToElements(IEnumerable<ElementData> elements)
        {
            if (elements == null) return;
            foreach (var e in elements)
            {
                if (string.IsNullOrEmpty(e.InstanceMaterialName)) continue;
                var ov = FindOverride(e.FamilyName, e.FamilyTypeName, e.InstanceMaterialName);
                // An override with zero or negative carbon counts as not set, so that element
                // keeps its existing values and is not flagged.
                if (ov == null || ov.EmbodiedCarbonKgCo2eM3 <= 0) continue;
                e.EmbodiedCarbon = ov.EmbodiedCarbonKgCo2eM3;
                e.CarbonUnit = ov.CarbonUnit ?? "kgCO2e/m3";
                e.CarbonRecordNameOverride = MatchedRecordSummary.FromMapping(ov.MaterialDataName, new[] { ov.InstanceMaterialName, e.MaterialName });
                // The database source is cleared whenever no record summary was produced, which
                // keeps the two fields paired.
                e.CarbonDatabaseSourceOverride = e.CarbonRecordNameOverride != null ? ov.DatabaseSource : null;
                e.HasInstanceCarbonOverride = true;
                e.EciChosenBy = CarbonMaterialMapping.ChosenBy(ov.CarbonScoreBasis, ov.Source);
                e.EpdStage = ov.EpdStage ?? "Unknown";
                e.EciRecordDensity = ov.Density > 0 ? ov.Density : 0;
                // With CostOverridden set and a cost of 0, MaterialCost becomes 0, but
                // CostEurM3Override keeps whatever it already held.
                if (ov.CostOverridden) e.MaterialCost = ov.CostEurM3;
                if (ov.CostOverridden && ov.CostEurM3 > 0) e.CostEurM3Override = ov.CostEurM3;
            }
        }

        /// <summary>
        /// Ensures an override entry exists for every unique (family, type,
        /// instance material) present in the model and recounts instances and volumes.
        /// </summary>
        public void RebuildFromElements(IEnumerable<ElementData> elements, CarbonMappingService typeMappingService = null)
        {
            if (elements == null) return;

            // The element sequence is enumerated here and again in the loop below, so it must
            // yield the same elements both times.
            var currentKeys = new HashSet<string>(
                elements
                    .Where(e => !string.IsNullOrEmpty(e.InstanceMaterialName))
                    .Select(e => InstanceMaterialOverride.BuildKey(e.FamilyName, e.FamilyTypeName, e.InstanceMaterialName))
                    .Distinct());

            // Tracks the keys already reset in this run, so totals are recounted from zero rather
            // than added to the previous rebuild's figures.
            var seenThisRun = new HashSet<string>();

            _lock.EnterWriteLock();
            try
            {
                foreach (var e in elements.Where(e => !string.IsNullOrEmpty(e.InstanceMaterialName)))
                {
                    var key = InstanceMaterialOverride.BuildKey(e.FamilyName, e.FamilyTypeName, e.InstanceMaterialName);
                    var typeMapping = typeMappingService?.FindMapping(e.FamilyName, e.FamilyTypeName);
                    var typeMaterialClass = typeMapping?.MaterialClass;
                    if (string.IsNullOrWhiteSpace(typeMaterialClass))
                        typeMaterialClass = e.MaterialClass;

                    // A new entry starts with the default source and no carbon value. Existing
                    // entries, including those now absent from the model, are never removed here.
                    if (!_store.Overrides.ContainsKey(key))
                    {
                        _store.Overrides[key] = new InstanceMaterialOverride
                        {
                            FamilyName = e.FamilyName,
                            FamilyTypeName = e.FamilyTypeName,
                            InstanceMaterialName = e.InstanceMaterialName,
                            Category = e.Category,
                            MaterialClass = typeMaterialClass,
                            Source = MappingSource.Default
                        };
                    }
                    var ov = _store.Overrides[key];
                    if (!string.IsNullOrWhiteSpace(e.Category))
                        ov.Category = e.Category;
                    // A class already on the override is kept. The type mapping's class, or
                    // failing that the element's own class, only fills a blank one.
                    if (string.IsNullOrWhiteSpace(ov.MaterialClass) && !string.IsNullOrWhiteSpace(typeMaterialClass))
                        ov.MaterialClass = typeMaterialClass;

                    // For example, three elements sharing a key with volumes 1.0, 2.0 and 0.5 end
                    // with InstanceCount 3 and TotalVolumeM3 3.5, whatever was stored before. Keys
                    // missing from this run keep their old totals.
                    if (seenThisRun.Add(key))
                    {
                        ov.InstanceCount = 0;
                        ov.TotalVolumeM3 = 0.0;
                    }
                    ov.InstanceCount++;
                    ov.TotalVolumeM3 += e.Volume;
                }

                // Replacing the set marks keys from earlier models as absent without deleting
                // their overrides.
                _inModel = currentKeys;
            }
            finally { _lock.ExitWriteLock(); }
        }

        public bool IsInModel(string key)
        {
            _lock.EnterReadLock();
            // Before any rebuild has run, every key is reported as present.
            try { return _inModel == null || _inModel.Contains(key); }
            finally { _lock.ExitReadLock(); }
        }
    }
}
