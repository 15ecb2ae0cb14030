using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using BrasaVan.Sustainability.Contracts.Domain;

namespace BrasaVan.Sustainability.Services
{
    /// <summary>
    /// Model-wide per-layer-row material overrides owned by the Carbon view.
    /// They are kept in a per-user JSON file
    /// (%APPDATA%\BrasaVan\carbon_layer_overrides.json), so they survive
    /// snapshot re-extraction. Rows are keyed by familyName|typeName|layerIndex.
    /// </summary>
    public class LayerMaterialOverrideService
    {
        private readonly string _filePath;
        private LayerMaterialOverrideStore _store;

        /// <summary>
        /// Instance keys present in the last rebuilt snapshot
        /// (familyName|typeName|layerIndex), for the "in model" badge: an
        /// override row persists after its key leaves the model, so the view
        /// draws it greyed when the key is absent. Null until a rebuild has run.
        /// </summary>
        private HashSet<string> _inModel;

        private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();

        public LayerMaterialOverrideService(string filePath = null)
        {
            // The default is the per-user roaming AppData folder; a filePath argument replaces it.
            _filePath = filePath ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "BrasaVan", "carbon_layer_overrides.json");
            _store = new LayerMaterialOverrideStore();
        }

        public int Count
        {
            get
            {
                _lock.EnterReadLock();
                try { return _store.Overrides.Count; }
                finally { _lock.ExitReadLock(); }
            }
        }

        public void Load()
        {
            // A missing file leaves the current store in place, which is empty on a fresh
            // instance.
            if (!File.Exists(_filePath)) return;
            try
            {
                string json = File.ReadAllText(_filePath);
                // JSON of null deserializes to null and is replaced by an empty store. A read or
                // parse failure keeps the current store through the catch.
                var loaded = JsonConvert.DeserializeObject<LayerMaterialOverrideStore>(json);
                _lock.EnterWriteLock();
                try
                {
                    _store = loaded ?? new LayerMaterialOverrideStore();
                }
                finally { _lock.ExitWriteLock(); }
            }
            catch
            {
                // corrupt/unreadable file => keep the current store, and keep a copy of the
                // file beside it so a later Save does not erase its contents
                try { File.Copy(_filePath, _filePath + ".corrupt", true); }
                catch { }
            }
        }

        public void Save()
        {
            try
            {
                string json;
                _lock.EnterWriteLock();
                // The stamp and serialization act on the live store object, so both run under
                // the lock.
                try
                {
                    _store.LastSaved = DateTime.UtcNow;
                    json = JsonConvert.SerializeObject(_store, Formatting.Indented);
                }
                finally { _lock.ExitWriteLock(); }

                string dir = Path.GetDirectoryName(_filePath);
                // Failures here and in the write are swallowed, and the caller gets no error.
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(_filePath, json);
            }
            catch
            {
                // best effort
            }
        }

        /// <summary>The saved override for one instance key, or null.</summary>
        public LayerMaterialOverride FindOverride(string familyName, string typeName, int layerIndex)
        {
            string key = LayerMaterialOverride.BuildKey(familyName, typeName, layerIndex);
            _lock.EnterReadLock();
            try
            {
                return _store.Overrides.TryGetValue(key, out var mapping) ? mapping : null;
            }
            finally { _lock.ExitReadLock(); }
        }

        /// <summary>Add/replace one instance row. Stamps MappedAt.</summary>
        public void UpsertOverride(LayerMaterialOverride mapping)
        {
            if (mapping == null) return;
            // The passed object itself is stamped and stored, so later changes the caller makes to
            // it show in the store.
            mapping.MappedAt = DateTime.UtcNow;
            // Uses the same key builder as FindOverride, so lookups match the stored key.
            string key = LayerMaterialOverride.BuildKey(mapping.FamilyName, mapping.FamilyTypeName, mapping.LayerIndex);
            _lock.EnterWriteLock();
            try
            {
                _store.Overrides[key] = mapping;
            }
            finally { _lock.ExitWriteLock(); }
        }

        /// <summary>Delete one saved row (reverts that instance to the snapshot baseline).</summary>
        public void DeleteOverride(string key)
        {
            _lock.EnterWriteLock();
            try
            {
                // Removing a key that is not present does nothing.
                _store.Overrides.Remove(key);
            }
            finally { _lock.ExitWriteLock(); }
        }

        public List<LayerMaterialOverride> GetAllOverrides()
        {
            _lock.EnterReadLock();
            try
            {
                // The list is new, but its rows are the stored objects.
                return _store.Overrides.Values.ToList();
            }
            finally { _lock.ExitReadLock(); }
        }

        /// <summary>
        /// Applies the stored rows to the elements. A saved user stack first
        /// replaces the type's layers; then every layer whose instance row
        /// carries a positive carbon value gets that row's EPD, carbon unit,
        /// attribution and, when explicitly set, cost.
        /// </summary>
        public void ApplyOverridesToElements(IEnumerable<ElementData> elements)
        {
            if (elements == null) return;

            foreach (var elem in elements)
            {
                // A saved user stack replaces the type's extracted layers.
                ApplyStack(elem);
                // ApplyStack runs first, so the lookups below see the stack's renumbered layers.
                if (elem.Layers == null || elem.Layers.Count == 0) continue;

                foreach (var layer in elem.Layers)
                {
                    var mapping = FindOverride(elem.FamilyName, elem.FamilyTypeName, layer.LayerIndex);
                    // Rows with zero or negative carbon change nothing here, not even cost. This
                    // covers freshly seeded rows and stack layers without carbon.
                    if (mapping == null || mapping.EmbodiedCarbonKgCo2eM3 <= 0) continue;

                    layer.EmbodiedCarbonKgCo2eM3Override = mapping.EmbodiedCarbonKgCo2eM3;
                    // A row without a unit is taken as per cubic metre.
                    layer.CarbonUnitOverride = mapping.CarbonUnit ?? "kgCO2e/m3";
                    layer.RecordNameOverride = MatchedRecordSummary.FromMapping(
                        mapping.MaterialDataName, new[] { layer.MaterialName });
                    // The database source is carried only when a record summary was produced.
                    layer.DatabaseSourceOverride = layer.RecordNameOverride != null
                        ? mapping.DatabaseSource : null;
                    layer.EciChosenBy = CarbonMaterialMapping.ChosenBy(
                        mapping.CarbonScoreBasis, mapping.Source);
                    // A non-positive density is recorded as 0.
                    layer.EciRecordDensity = mapping.Density > 0 ? mapping.Density : 0;

                    // Only an explicitly set cost wins over the price tiers.
                    if (mapping.CostOverridden)
                        layer.CostEurM3Override = mapping.CostEurM3;
                }
            }
        }

        // ------------------------------------------------------------------
        // User stacks: a user-added stack is ONE instance row per saved layer,
        // flagged UserAdded, packed with LayerIndex as its identity. A stack
        // is a type-level unit: its rows replace the type's extracted layers.
        // ------------------------------------------------------------------

        private static string TypeKey(string family, string type)
            => $"{family?.Trim()}|{type?.Trim()}";

        /// <summary>Distinct family|type keys carrying a saved user stack.</summary>
        private HashSet<string> StackTypeKeys()
        {
            _lock.EnterReadLock();
            try
            {
                // Keys are trimmed and compared case-insensitively, so "Wall | Brick" and
                // "wall|brick" count as one type.
                return new HashSet<string>(
                    _store.Overrides.Values
                        .Where(o => o.UserAdded)
                        .Select(o => TypeKey(o.FamilyName, o.FamilyTypeName)),
                    StringComparer.OrdinalIgnoreCase);
            }
            finally { _lock.ExitReadLock(); }
        }

        /// <summary>True when the type (ANY instance of it — stacks are type-level) carries a saved user stack.</summary>
        public bool HasStack(string familyName, string typeName)
            => StackTypeKeys().Contains(TypeKey(familyName, typeName));

        /// <summary>The type's saved stack rows in layer (packing) order; empty when none.</summary>
        public List<LayerMaterialOverride> StackOf(string familyName, string typeName)
        {
            string key = TypeKey(familyName, typeName);
            _lock.EnterReadLock();
            try
            {
                // Sorting by LayerIndex gives packing order.
                return _store.Overrides.Values
                    .Where(o => o.UserAdded
                                && string.Equals(TypeKey(o.FamilyName, o.FamilyTypeName), key,
                                                 StringComparison.OrdinalIgnoreCase))
                    .OrderBy(o => o.LayerIndex)
                    .ToList();
            }
            finally { _lock.ExitReadLock(); }
        }

        /// <summary>
        /// Replace the type's saved rows with the authored layers (packing
        /// order). Every existing row of the type is dropped first.
        /// </summary>
        public void ReplaceWithStack(string familyName, string typeName, string category,
            IList<AssemblyLayer> layers, string assemblyName)
        {
            string key = TypeKey(familyName, typeName);
            _lock.EnterWriteLock();
            try
            {
                // Unlike ClearStack, this drops every row of the type, extracted rows included, so
                // earlier per-layer overrides of the type are gone after a stack save.
                var stale = _store.Overrides
                    .Where(kv => string.Equals(TypeKey(kv.Value.FamilyName, kv.Value.FamilyTypeName),
                                               key, StringComparison.OrdinalIgnoreCase))
                    .Select(kv => kv.Key)
                    .ToList();
                foreach (string k in stale) _store.Overrides.Remove(k);

                // A null layer list leaves the type with no rows at all.
                for (int i = 0; i < (layers?.Count ?? 0); i++)
                {
                    var l = layers[i];
                    // Thickness arrives in mm and is stored in m (200 mm becomes 0.2 m). Source is
                    // UserSelected only for a positive carbon value.
                    var row = new LayerMaterialOverride
                    {
                        FamilyName = familyName,
                        FamilyTypeName = typeName,
                        LayerIndex = i,
                        Category = category,
                        MaterialClass = l.MaterialClass,
                        OriginalLayerMaterialName = l.MaterialName,
                        MaterialDataName = string.IsNullOrWhiteSpace(l.RecordName) ? l.MaterialName : l.RecordName,
                        DatabaseSource = l.DatabaseSource,
                        EmbodiedCarbonKgCo2eM3 = l.EmbodiedCarbon,
                        CarbonUnit = l.CarbonUnit,
                        EpdStage = l.EpdStage,
                        Density = l.Density,
                        CostEurM3 = l.CostEurM3,
                        CostSource = l.CostSource,
                        CostOverridden = l.CostEurM3 > 0, // explicit non-zero per layer; 0 = defer to tiers
                        ThicknessM = l.ThicknessMm / 1000.0,
                        Source = l.EmbodiedCarbon > 0 ? MappingSource.UserOverride : MappingSource.Default,
                        MappedAt = DateTime.UtcNow,
                        UserAdded = true,
                        AssemblyName = assemblyName,
                    };
                    _store.Overrides[row.MappingKey] = row; // packing position == i
                }
                // No Save() here: the write lock is not reentrant and Save()
                // takes the write lock; callers save after this returns.
            }
            finally { _lock.ExitWriteLock(); }
        }

        /// <summary>Drop every saved user-stack row of the type.</summary>
        public void ClearStack(string familyName, string typeName)
        {
            string key = TypeKey(familyName, typeName);
            _lock.EnterWriteLock();
            try
            {
                var stale = _store.Overrides
                    .Where(kv => kv.Value.UserAdded
                                 && string.Equals(TypeKey(kv.Value.FamilyName, kv.Value.FamilyTypeName),
                                                  key, StringComparison.OrdinalIgnoreCase))
                    .Select(kv => kv.Key)
                    .ToList();
                foreach (string k in stale) _store.Overrides.Remove(k);
            }
            finally { _lock.ExitWriteLock(); }
        }

        /// <summary>Keys of the saved stack rows whose type occurs among the elements.</summary>
        private IEnumerable<string> StackRowsInModel(List<ElementData> elements, HashSet<string> stackTypes)
        {
            // With no saved stacks, no stack row can be present, so building the type set is
            // skipped.
            if (stackTypes.Count == 0) return Enumerable.Empty<string>();

            // The type set is compared case-insensitively, matching StackTypeKeys.
            var present = new HashSet<string>(
                elements.Select(e => TypeKey(e.FamilyName, e.FamilyTypeName)),
                StringComparer.OrdinalIgnoreCase);
            _lock.EnterReadLock();
            try
            {
                return _store.Overrides
                    .Where(kv => kv.Value.UserAdded
                                 && present.Contains(TypeKey(kv.Value.FamilyName, kv.Value.FamilyTypeName)))
                    .Select(kv => kv.Key)
                    .ToList();
            }
            finally { _lock.ExitReadLock(); }
        }

        /// <summary>
        /// Recomputes the quantity totals of every saved stack row from the
        /// instances of its type: count, area, length, volume (area x layer
        /// thickness) and mass (volume x density).
        /// </summary>
        private void RefreshStackTotals(List<ElementData> elements, HashSet<string> stackTypes)
        {
            if (stackTypes.Count == 0) return;
            _lock.EnterWriteLock();
            try
            {
                // Every user-added row is refreshed whether or not its type is present. A type
                // with no instances drops to zero count, area, length, volume and mass.
                foreach (var row in _store.Overrides.Values.Where(o => o.UserAdded))
                {
                    var instances = elements
                        .Where(e => string.Equals(TypeKey(e.FamilyName, e.FamilyTypeName),
                                                  TypeKey(row.FamilyName, row.FamilyTypeName),
                                                  StringComparison.OrdinalIgnoreCase))
                        .ToList();
                    row.InstanceCount = instances.Count;
                    row.TotalAreaM2 = instances.Sum(e => e.AreaM2 ?? e.Area);
                    row.TotalLengthM = instances.Sum(e => e.LengthM ?? 0);
                    // Volume and mass follow from the stored thickness and density. Example: 40 m²
                    // of instances with a 0.2 m layer give 8 m³, which is 19,200 kg at 2400 kg/m³.
                    row.TotalVolumeM3 = row.TotalAreaM2 * row.ThicknessM;
                    row.TotalMassKg = row.TotalVolumeM3 * row.Density;
                    // Category is taken from the first matching instance only when that category
                    // is non-blank; otherwise the stored one stays.
                    if (instances.Count > 0 && !string.IsNullOrWhiteSpace(instances[0].Category))
                        row.Category = instances[0].Category;
                }
            }
            finally { _lock.ExitWriteLock(); }
        }

        /// <summary>
        /// Fold the type's saved stack onto one element: its Layers are
        /// REPLACED by the stack (element area x layer thickness) and Volume
        /// is set to the stack total. Elements without a positive area keep
        /// their layers.
        /// </summary>
        private void ApplyStack(ElementData elem)
        {
            var stack = StackOf(elem.FamilyName, elem.FamilyTypeName);
            if (stack.Count == 0) return;
            double area = elem.AreaM2 ?? elem.Area;
            // The negated test also returns on a NaN area. Example: a 15 m² wall with a 0.1 m
            // stack layer gets 1.5 m³ for that layer.
            if (!(area > 0)) return; // no area => stacks do not size
            // LayerIndex is renumbered 0..n-1 in packing order, so the lookups in
            // ApplyOverridesToElements find each stack row by the index ReplaceWithStack stored.
            elem.Layers = stack.Select((o, k) => new MaterialLayer
            {
                MaterialName = o.OriginalLayerMaterialName,
                MaterialClass = o.MaterialClass,
                ThicknessM = o.ThicknessM,
                VolumeM3 = area * o.ThicknessM,
                DensityKgM3 = o.Density,
                LayerIndex = k,
            }).ToList();
            // The extracted volume is discarded and replaced by the stack sum.
            elem.Volume = elem.Layers.Sum(l => l.VolumeM3);
        }

        /// <summary>
        /// Rebuilds the stored rows from the current snapshot: a stored row
        /// survives and keeps its metadata, a newly seen instance key seeds a
        /// fresh unclassified row, and the per-instance quantity totals are
        /// recomputed. The keys present in the snapshot are recorded for
        /// <see cref="IsInModel"/>.
        /// </summary>
        public void RebuildFromElements(IEnumerable<ElementData> elements)
        {
            if (elements == null) return;

            // Stacked types get their totals from their stack rows and add no
            // extracted layer rows of their own.
            var stacked = StackTypeKeys();
            var list = elements.ToList();
            // RefreshStackTotals and StackRowsInModel take the lock themselves, so both run before
            // the write lock below is entered. The lock allows no recursion, and nesting them
            // inside it would throw.
            RefreshStackTotals(list, stacked);
            var extracted = list.Where(e => e.Layers != null && e.Layers.Count > 0
                                            && !stacked.Contains(TypeKey(e.FamilyName, e.FamilyTypeName)))
                                .ToList();
            var inModel = new HashSet<string>(
                extracted.SelectMany(e => e.Layers.Select(l =>
                    LayerMaterialOverride.BuildKey(e.FamilyName, e.FamilyTypeName, l.LayerIndex)))
                    .Distinct());
            // Stack rows whose type is still in the model are present too.
            foreach (string k in StackRowsInModel(list, stacked)) inModel.Add(k);

            var stackInstanceKeys = new HashSet<string>();

            _lock.EnterWriteLock();
            try
            {
                foreach (var e in extracted)
                {
                    foreach (var l in e.Layers)
                    {
                        string key = LayerMaterialOverride.BuildKey(
                            e.FamilyName, e.FamilyTypeName, l.LayerIndex);
                        if (!_store.Overrides.TryGetValue(key, out var row))
                        {
                            // New type/layer observed in the model: seed a fresh,
                            // unclassified row ready for assignment.
                            row = new LayerMaterialOverride
                            {
                                FamilyName = e.FamilyName,
                                FamilyTypeName = e.FamilyTypeName,
                                LayerIndex = l.LayerIndex,
                                Category = e.Category,
                                MaterialClass = l.MaterialClass,
                                OriginalLayerMaterialName = l.MaterialName,
                                Source = MappingSource.Default,
                            };
                            _store.Overrides[key] = row;
                        }

                        // Metadata preserve-only-when-present.
                        if (!string.IsNullOrWhiteSpace(e.Category)) row.Category = e.Category;
                        if (string.IsNullOrWhiteSpace(row.MaterialClass)
                            && !string.IsNullOrWhiteSpace(l.MaterialClass))
                            row.MaterialClass = l.MaterialClass;
                        if (string.IsNullOrWhiteSpace(row.OriginalLayerMaterialName))
                            row.OriginalLayerMaterialName = l.MaterialName;

                        // Per-instance quantities rebuilt from the current
                        // extraction: count, volume, area, length and mass.
                        if (stackInstanceKeys.Add(key))
                        {
                            // First instance seen for the key in this rebuild —
                            // reset the accumulators so earlier sums do not leak in.
                            row.InstanceCount = 0;
                            row.TotalVolumeM3 = 0;
                            row.TotalAreaM2 = 0;
                            row.TotalLengthM = 0;
                            row.TotalMassKg = 0;
                        }
                        // Rows whose key is absent from this snapshot are not reset and keep the
                        // totals from their last rebuild.
                        row.InstanceCount += 1;

                        // An auto-corrected layer already carries its clamped
                        // volume; otherwise an implausible thickness is capped
                        // to its class ceiling here.
                        double volume = l.ThicknessAutoCorrected
                            ? l.VolumeM3
                            : LayerThicknessSanitizer.CappedVolumeM3(l.MaterialClass, l.ThicknessM, l.VolumeM3);
                        row.TotalVolumeM3 += volume;
                        // Each layer row adds the whole element area, so every layer row of a type
                        // gets the same area. Example: two 10 m² walls give each of their layer
                        // rows 20 m².
                        row.TotalAreaM2 += e.AreaM2 ?? e.Area;
                        row.TotalLengthM += e.LengthM ?? 0;
                        // mass = volume x density
                        row.TotalMassKg += volume * l.DensityKgM3;
                        // The last instance seen sets the row thickness. For a layer that is not
                        // auto-corrected, this is the uncapped thickness, even when its volume was
                        // capped above.
                        row.ThicknessM = l.ThicknessM;
                    }
                }

                _inModel = inModel;
            }
            finally { _lock.ExitWriteLock(); }
        }

        /// <summary>Instance key present in the last rebuilt model (greyed when not).</summary>
        public bool IsInModel(string key)
        {
            _lock.EnterReadLock();
            // Before any rebuild, every key reports as in the model, so nothing is drawn greyed.
            try { return _inModel == null || _inModel.Contains(key); }
            finally { _lock.ExitReadLock(); }
        }
    }
}
