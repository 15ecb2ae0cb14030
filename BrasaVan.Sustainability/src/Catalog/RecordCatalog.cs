using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Contracts.Units;
using BrasaVan.Sustainability.Factories;
using BrasaVan.Sustainability.Matching;
using BrasaVan.Sustainability.Services;

namespace BrasaVan.Sustainability.Catalog
{
    /// <summary>
    /// One record, with what a reader needs in order to act on it: the
    /// canonical name the dropdown shows and the class the checker gates on.
    /// </summary>
    public sealed class CatalogEntry
    {
        public MaterialData Record { get; set; }

        /// <summary>The effective class, by the same rules as the checker.</summary>
        public string MaterialClass { get; set; }

        /// <summary>Product forms the record's name identifies.</summary>
        public ProductForm Forms { get; set; }

        /// <summary>Section, hollow or plate, for steel.</summary>
        public SteelForm SteelForm { get; set; }

        /// <summary>Concrete grade, steel grade or timber class, the record's own.</summary>
        public string Grade { get; set; }

        /// <summary>The record's own unit, normalised.</summary>
        public string Unit { get; set; }

        public double DensityKgM3 { get; set; }

        /// <summary>Thickness, when the record's name states one.</summary>
        public double? ThicknessMm { get; set; }

        /// <summary>The name that tells a reader what the record is.</summary>
        public string CanonicalName { get; set; }
    }

    /// <summary>
    /// Keys the catalogue to the checker's vocabulary, and gives each
    /// record a name a reader can act on.
    /// </summary>
    /// <remarks>
    /// An id alone means nothing to a reader. The matching is done once,
    /// here, so the result and the catalogue agree about what each record is.
    /// </remarks>
    public static class RecordKeys
    {
        /// <summary>Builds the catalogue entry for one record.</summary>
        public static CatalogEntry Key(MaterialData record)
        {
            var attrs = MaterialAttributeParser.ParseRecord(record.Name);
            var cls = MaterialClassInference.Effective(record.Category, record.Name, null);
            // Concrete grade wins over steel grade, which wins over timber class.
            var grade = attrs.ConcreteGrade ?? attrs.SteelGrade ?? attrs.TimberClass;
            double? thickness = RecordThickness.ReferenceMm(record.Name);
            return new CatalogEntry
            {
                Record = record,
                MaterialClass = cls,
                Forms = attrs.Forms,
                SteelForm = attrs.SteelForm,
                Grade = grade,
                Unit = CarbonUnits.Normalize(record.CarbonUnit),
                DensityKgM3 = record.Density,
                ThicknessMm = thickness,
                CanonicalName = CanonicalName(cls, attrs.Forms, attrs.SteelForm,
                    grade, thickness, attrs.DensityKgM3, attrs.LambdaWmK),
            };
        }


        /// <summary>
        /// The name that tells a reader what the record is, built only from
        /// what it states about itself.
        /// </summary>
        public static string CanonicalName(string materialClass, ProductForm forms,
            SteelForm steelForm, string grade, double? thicknessMm,
            double? densityKgM3, double? lambda)
        {
            var parts = new List<string>();
            // A blank class still gives the name a first part, so a name is never empty.
            parts.Add(string.IsNullOrWhiteSpace(materialClass) ? "Unclassified" : materialClass);

            var form = FormWord(forms, steelForm);
            if (form != null) parts.Add(form);

            if (!string.IsNullOrEmpty(grade)) parts.Add(grade);

            // Only one size part is added: thickness first, then density, then λ. Thickness 12.34
            // reads "12.3 mm", and density 35.6 reads "36 kg/m3". An insulation board of 120 mm
            // becomes "Insulation · Board · 120 mm".
            if (thicknessMm.HasValue) parts.Add(thicknessMm.Value.ToString("0.#") + " mm");
            else if (densityKgM3.HasValue) parts.Add(densityKgM3.Value.ToString("0") + " kg/m3");
            else if (lambda.HasValue) parts.Add("λ " + lambda.Value.ToString("0.###"));

            return string.Join(" · ", parts);
        }

        // Checked in this order: a name can carry more than one word (a
        // sandwich panel names its facing sheet too), and the most specific
        // reading is the one that should win.
        private static readonly (ProductForm Flag, string Word)[] FormWords =
        {
            (ProductForm.Sandwich, "Sandwich panel"),
            (ProductForm.Facade, "Facade system"),
            (ProductForm.Door, "Door"),
            (ProductForm.Window, "Window"),
            (ProductForm.Pile, "Pile"),
            (ProductForm.Pipe, "Pipe"),
            (ProductForm.PrecastElement, "Precast element"),
            (ProductForm.Balcony, "Balcony"),
            (ProductForm.RoofTile, "Roof tile"),
            (ProductForm.Paving, "Paving"),
            (ProductForm.Rebar, "Rebar"),
            (ProductForm.Block, "Block"),
            (ProductForm.Board, "Board"),
            (ProductForm.Sheet, "Sheet"),
            (ProductForm.Membrane, "Membrane"),
            (ProductForm.LooseFill, "Loose fill"),
            (ProductForm.Mortar, "Mortar"),
            (ProductForm.Aggregate, "Aggregate"),
            (ProductForm.CastInPlace, "Ready-mix"),
        };

        private static string FormWord(ProductForm forms, SteelForm steelForm)
        {
            // The first flag set, in table order, gives the word. The steel form is looked at only
            // when no product flag matched.
            foreach (var (flag, word) in FormWords)
                if ((forms & flag) != 0) return word;

            switch (steelForm)
            {
                case SteelForm.Section: return "Section";
                case SteelForm.Hollow: return "Hollow section";
                case SteelForm.Plate: return "Plate";
            }
            // Null adds no form part to the name.
            return null;
        }
    }

    /// <summary>
    /// Every record across the federation, keyed for matching and for
    /// display.
    /// </summary>
    public sealed class RecordCatalog
    {
        /// <summary>The keyed records, in the order they were listed.</summary>
        public IReadOnlyList<CatalogEntry> Entries { get; }

        /// <summary>The records themselves, without their keys.</summary>
        public IEnumerable<MaterialData> Records => Entries.Select(e => e.Record);

        /// <summary>
        /// Keys are the normalised source, "|", and the trimmed identifier or name, compared
        /// without case.
        /// </summary>
        private readonly Dictionary<string, CatalogEntry> _byId;
        private readonly Dictionary<string, CatalogEntry> _byName;
        private RecordCatalog(List<CatalogEntry> entries)
        {
            Entries = entries;
            _byId = new Dictionary<string, CatalogEntry>(StringComparer.OrdinalIgnoreCase);
            _byName = new Dictionary<string, CatalogEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in entries)
            {
                var src = SourceKey(e.Record.Source);
                // The first entry listed keeps a key. Later records with the same source and
                // identifier or name are never reachable through Find.
                if (!string.IsNullOrWhiteSpace(e.Record.RecordIdentifier) && !_byId.ContainsKey(src + "|" + e.Record.RecordIdentifier.Trim()))
                    _byId[src + "|" + e.Record.RecordIdentifier.Trim()] = e;
                if (!string.IsNullOrWhiteSpace(e.Record.Name) && !_byName.ContainsKey(src + "|" + e.Record.Name.Trim()))
                    _byName[src + "|" + e.Record.Name.Trim()] = e;
            }
        }

        /// <summary>The catalogue, cached per cache directory for the calendar month.</summary>
        /// <remarks>
        /// Cached because listing every database and matching each record is
        /// the expensive part. The Environdec stamp is part of the cache key,
        /// so a change there builds a new catalogue.
        /// </remarks>
        public static Task<RecordCatalog> ForAsync(CalculationLogger logger, string cacheDirectory)
        {
            // The month is the UTC month, so the first call in a new month, or after a stamp
            // change, builds a fresh catalogue.
            var key = cacheDirectory + "|" + DateTime.UtcNow.ToString("yyyy-MM") + "|" + "env" + MaterialDatabaseFactory.EnvirondecStamp;
            // Only the stored Lazy is run, so callers racing on one key share a single build.
            var task = Built.GetOrAdd(key, _ => new Lazy<Task<RecordCatalog>>(() => BuildAsync(logger, cacheDirectory))).Value;
            // Catalogues of the same directory under an older month or stamp
            // are dropped; a failed or empty build is dropped so the next
            // call builds again.
            foreach (var stale in Built.Keys.Where(k => !string.Equals(k, key, StringComparison.OrdinalIgnoreCase)
                && k.StartsWith(cacheDirectory + "|", StringComparison.OrdinalIgnoreCase)
                && k.Count(ch => ch == '|') == key.Count(ch => ch == '|')).ToList())
            {
                Built.TryRemove(stale, out _);
            }
            // Callers already holding the task still see its failure or empty result. Only later
            // calls rebuild. t.Result is read only after a successful run.
            task.ContinueWith(t =>
            {
                if (t.Status != TaskStatus.RanToCompletion || t.Result.Entries.Count == 0)
                {
                    Built.TryRemove(key, out _);
                }
            }, TaskScheduler.Default);
            return task;
        }
        private static readonly ConcurrentDictionary<string, Lazy<Task<RecordCatalog>>> Built
            = new ConcurrentDictionary<string, Lazy<Task<RecordCatalog>>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Builds one from records already held, such as a panel's own list.</summary>
        public static RecordCatalog From(IEnumerable<MaterialData> records) =>
            new RecordCatalog(records.Where(r => r != null && !string.IsNullOrWhiteSpace(r.Name))
                .Select(RecordKeys.Key).ToList());

        private static async Task<RecordCatalog> BuildAsync(CalculationLogger logger, string cacheDirectory)
        {
            var records = new List<MaterialData>();
            // Each database is listed in turn. One that throws is logged and skipped, and its
            // records are simply absent. If every one fails, the catalogue is empty and is not
            // kept in the cache.
            foreach (var client in MaterialDatabaseFactory.GetAllApiClients(logger, forceApi: false, cacheDirectory: cacheDirectory))
            {
                try
                {
                    // The call passes no filters and the largest possible count, so each database
                    // lists everything it holds.
                    var all = await client.SearchMaterialAsync(null, null, int.MaxValue);
                    // A null result counts as no records.
                    records.AddRange(all ?? new List<MaterialData>());
                    logger?.LogInfo($"[Catalogue] {client.DatabaseName}: {all?.Count ?? 0} records");
                }
                catch (Exception ex)
                {
                    logger?.LogWarning($"[Catalogue] {client.DatabaseName} could not be listed: {ex.Message}");
                }
            }
            var catalog = From(records);
            logger?.LogInfo($"[Catalogue] {catalog.Entries.Count} records keyed");
            return catalog;
        }

        /// <summary>
        /// The record a saved selection names: by its identifier where it has
        /// one, by its name where it does not. The source is part of both
        /// keys, because every database numbers from one.
        /// </summary>
        public CatalogEntry Find(string source, string recordId, string recordName)
        {
            var src = SourceKey(source);
            // The identifier is tried first. The name is used when the identifier is blank or has
            // no match under this source.
            if (!string.IsNullOrWhiteSpace(recordId) && _byId.TryGetValue(src + "|" + recordId.Trim(), out var e)) return e;
            if (!string.IsNullOrWhiteSpace(recordName) && _byName.TryGetValue(src + "|" + recordName.Trim(), out e)) return e;
            return null;
        }

        /// <summary>
        /// Anything from the first '(' onward is dropped before lowercasing, so "Base (extended)"
        /// and "base" share a key. A '(' at the start is kept, and null becomes an empty key.
        /// </summary>
        private static string SourceKey(string source) =>
            (source ?? "").Trim() switch
            {
                var s when s.IndexOf('(') > 0 => s.Substring(0, s.IndexOf('(')).Trim().ToLowerInvariant(),
                var s => s.ToLowerInvariant(),
            };
    }
}
