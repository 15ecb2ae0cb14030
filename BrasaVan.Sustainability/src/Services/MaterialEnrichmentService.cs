using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Contracts.Units;
using BrasaVan.Sustainability.Factories;
using BrasaVan.Sustainability.Interfaces;
using BrasaVan.Sustainability.Matching;

namespace BrasaVan.Sustainability.Services
{
    /// <summary>
    /// Fills each element (and each layer of a layered element) with an embodied-carbon record and a
    /// price: the record from the material database and, in auto mode, the region's EPD sources scored
    /// by <see cref="MatchScorer"/>; the price from <see cref="CostDataService"/>. Results are cached
    /// per material for the run (L1), so repeated materials are matched once.
    /// </summary>
    public class MaterialEnrichmentService
    {
        private readonly CalculationLogger _logger;
        private readonly CostDataService _costService;
        private readonly string _cacheDirectory;
        private readonly MatchingVersion _matching;
        private readonly Dictionary<string, CachedMaterialData> _cache = new Dictionary<string, CachedMaterialData>(StringComparer.OrdinalIgnoreCase);
        private readonly List<MatchTrace> _traces = new List<MatchTrace>();

        /// <summary>Maximum records asked of a source per search term.</summary>
        private const int CandidatesPerTerm = 15;

        public MaterialEnrichmentService(CalculationLogger logger, CostDataService costService, string cacheDirectory = null,
            MatchingVersion matching = MatchingVersion.V2)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _costService = costService ?? new CostDataService(null);
            _cacheDirectory = cacheDirectory;
            _matching = matching;
        }

        /// <summary>Settled by an AI pick among the scorer's shortlist when set and matching is <see cref="MatchingVersion.Ai"/>.</summary>
        public AiShortlistPicker AiPicker { get; set; }
        /// <summary>Translates model-language names for the searches, when set.</summary>
        public TermTranslator Translator { get; set; }
        /// <summary>The model's language (for the translator); null = as written.</summary>
        public string ModelLanguage { get; set; }
        /// <summary>The matches of the last run the engine questioned.</summary>
        public List<MappingReviewItem> MappingReview { get; private set; } = new List<MappingReviewItem>();
        public IReadOnlyList<MatchTrace> MatchTraces => _traces;
        public string MatchingVersionLabel => _matching == MatchingVersion.V1 ? "v1" : _matching == MatchingVersion.Ai ? "ai" : "v2";

        /// <summary>Auto mode: the database first, then the region's sources, each material scored.</summary>
        public async Task<EnrichmentResult> EnrichElementsAsync(List<ElementData> elements, string region, MaterialDatabase db, double carbonTax)
        {
            Reset();
            var result = new EnrichmentResult();
            IMaterialDatabaseClient client = null;
            // The translator teaches the lexicon the names' English readings, which the scoring and SearchTermsFor read.
            if (Translator != null && !string.IsNullOrWhiteSpace(ModelLanguage))
                await Translator.PrepareAsync(elements.Where(e => e != null).SelectMany(e => (e.Layers ?? new List<MaterialLayer>())
                    .Where(l => l != null).Select(l => l.MaterialName).Append(e.MaterialName)), ModelLanguage, _logger, default);
            async Task<CachedMaterialData> Find(string cls, string name, string category, string scope)
            {
                string key = cls + "|" + name + "|" + region;
                if (_cache.TryGetValue(key, out var hit)) { result.CacheHits++; return hit; }
                result.CacheMisses++;
                var query = new MatchQuery { MaterialClass = cls, MaterialName = name, Category = category, Market = region };
                var pool = db.GetAllMaterials().Where(m => !IsClassEstimate(m)).ToList();
                var best = _matching == MatchingVersion.V1 ? null : MatchScorer.Best(MatchScorer.ScoreAll(query, AnalysisView(pool, query)));
                if (best == null && _matching != MatchingVersion.V1 && !string.IsNullOrWhiteSpace(region))
                {
                    try
                    {
                        client ??= MaterialDatabaseFactory.GetClientForRegion(region, _logger, _cacheDirectory);
                        foreach (var term in SearchTermsFor(cls, name, category, region))
                            pool.AddRange(await client.SearchMaterialAsync(term, null, CandidatesPerTerm) ?? new List<MaterialData>());
                        best = MatchScorer.Best(MatchScorer.ScoreAll(query, AnalysisView(pool, query)));
                        if (best != null) { result.ApiFetched++; db.UpsertMaterial(best.Candidate); }
                    }
                    catch (Exception ex) { _logger.LogWarning($"Search for '{name}' failed: {ex.Message}"); }
                }
                if (best != null && _matching == MatchingVersion.Ai && AiPicker != null)
                {
                    var shortlist = MatchScorer.Shortlist(new[] { query }, pool, 10);
                    var judged = await AiPicker.JudgeAsync(new[] { new AiPickItem { Query = query, Shortlist = shortlist } }, _logger, default);
                    // The model's best-fitting shortlist record, refereed by the matching checks.
                    if (judged.TryGetValue(0, out var ai) && ai.Fits.Count > 0)
                    {
                        var pick = shortlist[ai.Fits.OrderByDescending(f => f.Value).First().Key];
                        best = new ScoredCandidate { Candidate = MatchScorer.Referee(query, pick, pool, out _), Score = best.Score };
                    }
                }
                MaterialData chosen = best?.Candidate;
                string basis = best != null ? "rank-" + MatchingVersionLabel : "class estimate";
                if (chosen == null) { chosen = db.FindMaterial(cls, name, category); if (chosen != null) result.ExcelFallback++; }
                var found = chosen == null ? null : ToCached(cls, name, category, chosen, basis);
                _cache[key] = found;
                Trace(scope, name, cls, query.MaterialName, pool.Count, chosen, best?.Score ?? 0, basis);
                if (best != null) Review(query, chosen, pool, scope, category);
                return found;
            }

            foreach (var e in elements.Where(e => e != null))
            {
                if (e.Layers is { Count: > 0 })
                    foreach (var layer in e.Layers.Where(l => l != null))
                        ApplyToLayer(layer, e, layer.EmbodiedCarbonKgCo2eM3Override > 0 ? null
                            : await Find(layer.MaterialClass, layer.MaterialName, e.Category, "layer"));
                else if (!e.HasInstanceCarbonOverride)
                    ApplyToElement(e, await Find(e.MaterialClass, e.MaterialName, e.Category, "element"));
                else e.TotalCarbon = ElementCarbon(e, e.EmbodiedCarbon, e.CarbonUnit);
                Totals(e, carbonTax);
                result.ElementsEnriched++;
            }
            return result;
        }

        /// <summary>Manual mode: each material class is looked up once in the database (the mapping table).</summary>
        public EnrichmentResult EnrichElementsManual(List<ElementData> elements, MaterialDatabase db, double carbonTax)
        {
            Reset();
            var result = new EnrichmentResult();
            CachedMaterialData Find(string cls, string name, string category, string scope)
            {
                string key = cls + "|" + name;
                if (_cache.TryGetValue(key, out var hit)) { result.CacheHits++; return hit; }
                result.CacheMisses++;
                var chosen = db.FindMaterial(cls, name, category);
                if (chosen != null) result.ExcelFallback++;
                var found = chosen == null ? null : ToCached(cls, name, category, chosen, "mapping table");
                _cache[key] = found;
                Trace(scope, name, cls, name, chosen == null ? 0 : 1, chosen, 0, "mapping table");
                return found;
            }

            foreach (var e in elements.Where(e => e != null))
            {
                if (e.Layers is { Count: > 0 })
                    foreach (var layer in e.Layers.Where(l => l != null))
                        ApplyToLayer(layer, e, layer.EmbodiedCarbonKgCo2eM3Override > 0 ? null
                            : Find(layer.MaterialClass, layer.MaterialName, e.Category, "class"));
                else if (!e.HasInstanceCarbonOverride)
                    ApplyToElement(e, Find(e.MaterialClass, e.MaterialName, e.Category, "class"));
                else e.TotalCarbon = ElementCarbon(e, e.EmbodiedCarbon, e.CarbonUnit);
                Totals(e, carbonTax);
                result.ElementsEnriched++;
            }
            return result;
        }

        private void Reset()
        {
            _cache.Clear();
            _traces.Clear();
            MappingReview = new List<MappingReviewItem>();
        }

        private static bool IsClassEstimate(MaterialData m) => string.Equals(m.Source, "Class estimate", StringComparison.OrdinalIgnoreCase);

        private CachedMaterialData ToCached(string cls, string name, string category, MaterialData m, string basis) => new CachedMaterialData
        {
            MaterialClass = cls, MaterialName = name, Category = category,
            EmbodiedCarbon = m.EmbodiedCarbon, CarbonUnit = m.CarbonUnit ?? "kgCO2e/m3", Density = m.Density,
            Confidence = m.Confidence, Source = m.Source, SourceDate = m.SourceDate, Notes = m.Notes,
            EpdStage = m.EpdStage ?? "Unknown", GwpFossil = m.GwpFossil, GwpBiogenic = m.GwpBiogenic, GwpLuluc = m.GwpLuluc,
            MatchedRecordName = m.Name, MatchedRecordId = m.RecordIdentifier, MatchBasis = basis,
        };

        private void Trace(string scope, string subject, string cls, string query, int candidates, MaterialData chosen, double score, string basis)
            => _traces.Add(new MatchTrace
            {
                Scope = scope, Subject = subject, MaterialClass = cls, Query = query, Candidates = candidates,
                ChosenRecord = chosen?.Name, ChosenSource = chosen?.Source, Score = score, Basis = basis,
                Note = chosen == null ? "no record" : null,
            });

        private void Review(MatchQuery query, MaterialData chosen, List<MaterialData> pool, string scope, string category)
        {
            var review = MatchReview.Evaluate(query, chosen, pool);
            if (!review.NeedsReview) return;
            MappingReview.Add(new MappingReviewItem
            {
                Category = category, MaterialName = query.MaterialName, Scope = scope, ChosenBy = "engine",
                EngineRecordName = chosen.Name, EngineRecordSource = chosen.Source, EngineRecordId = chosen.RecordIdentifier,
                EngineFactor = chosen.EmbodiedCarbon, EngineUnit = chosen.CarbonUnit, EngineEpdStage = chosen.EpdStage,
                EngineDensity = chosen.Density, EngineScore = review.Score, EngineScoreBasis = review.Basis, Note = review.Reason,
            });
        }

        /// <summary>Record quantity for a factor: m3 as modelled, kg through the density, m2 through the area.</summary>
        private static double Carbon(double factor, string unit, double volume, double density, double area, double length, string cls)
        {
            if (CarbonUnits.IsPerM2(unit)) return factor * area;
            if (CarbonUnits.IsPerM(unit)) return factor * length;
            if (string.Equals((unit ?? "").Split('/').Last().Trim(), "tonne", StringComparison.OrdinalIgnoreCase)) { factor /= 1000.0; unit = CarbonUnits.PerKg; }
            return CarbonUnits.TryToPerM3(factor, unit, density, cls, out var perM3) ? perM3 * volume : 0;
        }

        private void ApplyToElement(ElementData e, CachedMaterialData m)
        {
            if (m == null || NonMaterial.Reason(e.MaterialClass, e.MaterialName) != null) { e.EmbodiedCarbon = 0; e.TotalCarbon = 0; return; }
            e.EmbodiedCarbon = m.EmbodiedCarbon;
            e.CarbonUnit = m.CarbonUnit;
            e.EpdStage = m.EpdStage;
            e.Confidence = m.Confidence;
            e.DataSource = m.Source;
            e.SourceDate = m.SourceDate;
            e.MatchedRecordName = m.MatchedRecordName;
            e.MatchedRecordId = m.MatchedRecordId;
            e.MatchBasis = m.MatchBasis;
            e.EciRecordDensity = m.Density;
            e.GwpBiogenic = m.GwpBiogenic;
            if (e.MaterialDensity <= 0 && m.Density > 0) e.MaterialDensity = m.Density;
            e.TotalCarbon = ElementCarbon(e, m.EmbodiedCarbon, m.CarbonUnit);
            e.BiogenicCarbonKg = double.IsNaN(m.GwpBiogenic) ? double.NaN : ElementCarbon(e, m.GwpBiogenic, m.CarbonUnit);
        }

        /// <summary>An element's carbon at a factor: through its volume, density, area or length, as the unit asks.</summary>
        private static double ElementCarbon(ElementData e, double factor, string unit)
            => Carbon(factor, unit, e.Volume, e.MaterialDensity, e.AreaM2 ?? e.Area, e.LengthM ?? 0, e.MaterialClass);

        private void ApplyToLayer(MaterialLayer layer, ElementData e, CachedMaterialData m)
        {
            if (layer.EmbodiedCarbonKgCo2eM3Override > 0)
            {
                layer.EmbodiedCarbonFactor = layer.EmbodiedCarbonKgCo2eM3Override.Value;
                layer.CarbonUnit = layer.CarbonUnitOverride ?? "kgCO2e/m3";
                layer.MatchedRecordName = layer.RecordNameOverride ?? layer.MatchedRecordName;
                layer.DataSource = layer.DatabaseSourceOverride ?? layer.DataSource;
            }
            else if (m != null && NonMaterial.Reason(layer.MaterialClass, layer.MaterialName) == null)
            {
                layer.EmbodiedCarbonFactor = m.EmbodiedCarbon;
                layer.CarbonUnit = m.CarbonUnit;
                layer.DataSource = m.Source;
                layer.MatchedRecordName = m.MatchedRecordName;
                layer.EciRecordDensity = m.Density;
                if (layer.DensityKgM3 <= 0 && m.Density > 0) layer.DensityKgM3 = m.Density;
            }
            else { layer.EmbodiedCarbonFactor = 0; layer.TotalCarbon = 0; return; }
            double area = layer.ThicknessM > 0 ? layer.VolumeM3 / layer.ThicknessM : 0;
            layer.TotalCarbon = Carbon(layer.EmbodiedCarbonFactor, layer.CarbonUnit, layer.VolumeM3, layer.DensityKgM3, area, 0, layer.MaterialClass);
            layer.BiogenicCarbonKg = m == null || double.IsNaN(m.GwpBiogenic) ? double.NaN
                : Carbon(m.GwpBiogenic, m.CarbonUnit, layer.VolumeM3, layer.DensityKgM3, area, 0, layer.MaterialClass);
        }

        /// <summary>Element totals: layer carbon summed, price per m3 from the user's override or else the cost service, carbon priced at the tax.</summary>
        private void Totals(ElementData e, double carbonTax)
        {
            if (e.Layers is { Count: > 0 })
            {
                e.TotalCarbon = e.Layers.Where(l => l != null).Sum(l => l.TotalCarbon);
                double volume = e.Layers.Where(l => l != null).Sum(l => l.VolumeM3);
                double cost = e.Layers.Where(l => l != null).Sum(l => l.VolumeM3 * (l.CostEurM3Override ?? _costService.GetPriceOrZero(l.MaterialClass)));
                e.MaterialCost = e.CostEurM3Override ?? (volume > 0 ? cost / volume : 0);
            }
            else
            {
                e.MaterialCost = e.CostEurM3Override ?? _costService.GetPriceOrZero(
                    MaterialClassInference.CostClass(e.MaterialClass, e.MaterialName, e.Category));
            }
            e.CostSource = _costService.GetCostReference(e.MaterialClass);
            e.CarbonCost = e.TotalCarbon / 1000.0 * carbonTax;
            e.TotalCost = e.Volume * e.MaterialCost + e.CarbonCost;
        }

        /// <summary>The records worth scoring for a material: with a positive figure, inside the plausibility bands, not project-specific and not naming another material. The whole pool when none is.</summary>
        public static List<MaterialData> AnalysisView(IEnumerable<MaterialData> pool, MatchQuery query)
        {
            var all = (pool ?? Enumerable.Empty<MaterialData>()).Where(c => c != null).ToList();
            var relevant = RelevantFor(all, query).ToList();
            return relevant.Count > 0 ? relevant : all;
        }

        public static IEnumerable<MaterialData> RelevantFor(IEnumerable<MaterialData> pool, MatchQuery query)
        {
            string cls = MaterialClassInference.Effective(query?.MaterialClass, query?.MaterialName, query?.Category);
            return (pool ?? Enumerable.Empty<MaterialData>()).Where(c => c != null
                && c.EmbodiedCarbon > 0
                && PlausibilityBands.Violation(c) == null
                && !QualityLadder.IsProjectSpecific(c)
                && QualityLadder.ClassConflict(cls, c) == null);
        }

        /// <summary>The density a layer name states ("… 2400 kg/m3"); null when none.</summary>
        public static double? DensityStatedInLayerName(string layerName) =>
            string.IsNullOrWhiteSpace(layerName) ? null : MaterialAttributeParser.Parse(layerName).DensityKgM3;

        /// <summary>How far the best score leads the runner-up, relative to the best: 1 with a single score, 0 when the best is not positive.</summary>
        public static double RelativeMargin(IList<double> scores)
        {
            var sorted = (scores ?? new List<double>()).OrderByDescending(s => s).ToList();
            if (sorted.Count == 0 || sorted[0] <= 0) return 0;
            if (sorted.Count == 1) return 1;
            return (sorted[0] - sorted[1]) / sorted[0];
        }

        /// <summary>The search terms for a material: its name, the name's English reading, the English words of the name with the class, and the class.</summary>
        public static IEnumerable<string> SearchTermsFor(string materialClass, string name, string category, string regionCode)
        {
            string cls = MaterialClassInference.Effective(materialClass, name, category);
            var terms = new List<string> { name, MaterialTermLexicon.NameTranslation(name) };
            var english = MaterialAttributeParser.Parse(name ?? "").Tokens
                .SelectMany(t => MaterialTermLexicon.ToEnglish(t)).Where(w => !MaterialTermLexicon.StopWords.Contains(w)).Distinct().Take(4).ToList();
            if (english.Count > 0) terms.Add(string.Join(" ", english));
            if (!MaterialClassInference.IsUninformative(cls)) terms.Add(cls);
            return terms.Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
    }

    /// <summary>
    /// Cached record for a material returned by L2.
    /// </summary>
    public class CachedMaterialData
    {
        public string MaterialClass { get; set; }
        public string MaterialName { get; set; }
        public string Category { get; set; }
        /// <summary>
        /// Defaults to 0 when unset, unlike the NaN defaults of the Gwp subtotals, so a zero here
        /// cannot be told apart from a missing value.
        /// </summary>
        public double EmbodiedCarbon { get; set; }

        /// <summary>Canonical unit for EmbodiedCarbon. Defaults to "kgCO2e/m3".</summary>
        public string CarbonUnit { get; set; } = "kgCO2e/m3";

        public double Density { get; set; }
        public double Confidence { get; set; }
        public string Source { get; set; }
        /// <summary>
        /// Not nullable, so an unset date reads as DateTime.MinValue.
        /// </summary>
        public DateTime SourceDate { get; set; }
        public string Notes { get; set; }

        /// <summary>Lifecycle stage qualifier. Defaults to "Unknown".</summary>
        public string EpdStage { get; set; } = "Unknown";

        /// <summary>Fossil subtotal (kgCO2e/declared-unit). NaN if not reported by source.</summary>
        public double GwpFossil { get; set; } = double.NaN;

        /// <summary>Biogenic subtotal (kgCO2e/declared-unit). NaN if not reported by source.</summary>
        public double GwpBiogenic { get; set; } = double.NaN;

        /// <summary>Land use & land-use change subtotal (kgCO2e/declared-unit). NaN if not reported.</summary>
        public double GwpLuluc { get; set; } = double.NaN;

        /// <summary>
        /// Diagnostic only — the record name returned by L2 for this class.
        /// </summary>
        public string MatchedRecordName { get; set; }

        /// <summary>
        /// Diagnostic only — the identifier of the matched L2 record.
        /// </summary>
        public string MatchedRecordId { get; set; }

        /// <summary>
        /// Diagnostic only — the matching method that produced this result.
        /// </summary>
        public string MatchBasis { get; set; }

        /// <summary>
        /// Diagnostic only — the AI match-confidence sentence.
        /// </summary>
        public string AiReason { get; set; }
    }

    /// <summary>
    /// Counters for one enrichment run.
    /// </summary>
    public class EnrichmentResult
    {
        public int CacheHits { get; set; }
        public int CacheMisses { get; set; }
        public int ApiFetched { get; set; }
        public int ExcelFallback { get; set; }
        public int ElementsEnriched { get; set; }

        public override string ToString()
        {
            // CacheMisses is not part of this text. Example: 12 elements from 8 hits, 3 API and 1
            // Excel gives "Enriched 12 elements (Cache: 8, API: 3, Excel: 1)".
            return $"Enriched {ElementsEnriched} elements " +
                   $"(Cache: {CacheHits}, API: {ApiFetched}, Excel: {ExcelFallback})";
        }
    }
}
