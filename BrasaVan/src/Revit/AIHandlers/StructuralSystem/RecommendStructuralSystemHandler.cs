/*
 * Ranks gravity floor systems for the active Revit document and hands the ranking back as JSON to
 * an asynchronous caller. Prepare stores the parsed arguments and the analysis context on the
 * instance. Revit then calls Execute through the external event. Execute reads the per-document
 * session cache, derives the grid if only a physical model is cached, builds material rates and
 * serialises the ranked list into _resultJson. The caller awaits WaitAsync, which completes when
 * Execute's finally block releases the semaphore, and then reads GetResultJson, so calls must run
 * in the order Prepare, Execute, then wait and read.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BrasaVan.AI.Commands;
using BrasaVan.Sustainability.Contracts.Api.V2;
using BrasaVan.StructuralAnalysis.Core.Geometry;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Session;
using BrasaVan.StructuralAnalysis.Core.Systems;

namespace BrasaVan.Revit.AIHandlers.StructuralSystem
{
    /// <summary>
    /// AI tool: recommend the best gravity floor system for the current model.
    /// Uses StructuralGridAnalyzer + SystemRecommender.
    /// </summary>
    public class RecommendStructuralSystemHandler : IRevitAICommand, IExternalEventHandler
    {
        /// <summary>
        /// Starts at zero so WaitAsync blocks until Execute releases it in its finally block. The
        /// maximum of 1 holds because Prepare takes back a release that no wait consumed and
        /// Execute releases only when none is left.
        /// </summary>
        private readonly SemaphoreSlim _done = new SemaphoreSlim(0, 1);
        /// <summary>
        /// Prepare resets this to an empty object, so a read before Execute has finished never
        /// returns the previous command's result.
        /// </summary>
        private string _resultJson = "{}";
        /// <summary>
        /// Execute may overwrite TargetSpanM on this object, so each Prepare builds a fresh
        /// instance rather than reusing it.
        /// </summary>
        private RecommendationInputs _inputs = new RecommendationInputs();
        /// <summary>
        /// May be null or have no elements, in which case BuildRates falls back to the engine
        /// defaults.
        /// </summary>
        private UnifiedAnalysisResponse _context;

        public string CommandName => "recommend_structural_system";
        public string Description => "Recommends the best gravity floor system (flat slab, beam-and-slab, waffle, ribbed, composite steel deck, or wall-bearing slab) for the building's geometry. Returns a ranked, scored shortlist (lifecycle €/m², lower is better) with rationale. Requires read_structural_geometry to have run first. Ask the user for imposed load, occupancy and material preference before calling.";

        private const string Definition = @"{
            ""name"": ""recommend_structural_system"",
            ""description"": ""Ranks gravity floor systems for the current model and returns a scored shortlist. Score is lifecycle €/m² (material cost + monetised carbon, the SSD philosophy); lower is better. Each candidate reports feasibility, governing span, estimated depth, concrete m³/m², steel kg/m², cost/m², carbon/m², rationale and warnings. Call read_structural_geometry first. For a wall-bearing model, set allow_add_columns=true only if the user agreed to introduce a column grid."",
            ""input_schema"": {
                ""type"": ""object"",
                ""properties"": {
                    ""target_span_m"": { ""type"": ""number"", ""description"": ""Override the governing span in metres (e.g. a desired column-free zone). Defaults to the grid's governing span."" },
                    ""preferred_material"": { ""type"": ""string"", ""enum"": [""concrete"", ""steel""], ""description"": ""Restrict to one material. Omit for no preference."" },
                    ""allow_add_columns"": { ""type"": ""boolean"", ""description"": ""Wall-bearing models only: include systems that need a new column grid. Default false."" },
                    ""imposed_load_kpa"": { ""type"": ""number"", ""description"": ""{imposed_load}"" },
                    ""occupancy"": { ""type"": ""string"", ""description"": ""Occupancy / use, e.g. \""office\"", \""residential\"", \""retail\"" — recorded in the rationale."" }
                }
            }
        }";

        /// <summary>
        /// The placeholder is substituted and parsed on every read, so each caller gets its own
        /// JObject that it can modify.
        /// </summary>
        public JObject ToolDefinition => JObject.Parse(Definition.Replace(
            "{imposed_load}",
            "Imposed (live) load q_k in kN/m2, recorded in the rationale. Take it from the " +
            "building-type presets in Settings (EN 1991-1-1 Table 6.2 recommended values: " +
            "residential 2.0, office 3.0 ...) and cite that table; do not call it your own " +
            "assumption. National Annex may differ."));

        public void Prepare(JObject input, UnifiedAnalysisResponse context)
        {
            _context = context;
            // A missing key yields null through the null-conditional operator. A present value
            // that cannot convert throws from Prepare itself, before Execute's catch can turn it
            // into an error result.
            _inputs = new RecommendationInputs
            {
                TargetSpanM = input["target_span_m"]?.Value<double>(),
                PreferredMaterial = input["preferred_material"]?.ToString(),
                AllowAddColumns = input["allow_add_columns"]?.Value<bool>() ?? false,
                ImposedLoadKpa = input["imposed_load_kpa"]?.Value<double>(),
                Occupancy = input["occupancy"]?.ToString()
            };
            // An empty or whitespace material is treated like an omitted one, meaning no material
            // restriction.
            if (string.IsNullOrWhiteSpace(_inputs.PreferredMaterial)) _inputs.PreferredMaterial = null;
            _resultJson = "{}";
            // Takes back a permit left by an earlier call whose wait ended first, so the next wait blocks.
            _done.Wait(0);
        }

        public string GetResultJson() => _resultJson;
        /// <summary>
        /// Completes when Execute releases the permit or when the token is cancelled.
        /// </summary>
        public Task WaitAsync(CancellationToken ct) => _done.WaitAsync(ct);
        public string GetName() => "BrasaVan AI: Recommend Structural System";

        public void Execute(UIApplication uiapp)
        {
            try
            {
                var doc = uiapp.ActiveUIDocument?.Document;
                if (doc == null) { _resultJson = JsonConvert.SerializeObject(new { success = false, error = "No active Revit document." }); return; }

                // The cache is keyed by path, so every unsaved document shares the single
                // "Unsaved" entry.
                string path = doc.PathName ?? "Unsaved";
                var cache = AnalysisSessionCache.ForDocument(path);
                // The derived grid is stored back on the cache, so later commands reuse it instead
                // of analysing again.
                if (cache.StructuralGrid == null && cache.PhysicalModel != null) cache.StructuralGrid = StructuralGridAnalyzer.Analyze(cache.PhysicalModel, 0.3);
                var grid = cache.StructuralGrid;
                if (grid == null) { _resultJson = JsonConvert.SerializeObject(new { success = false, error = "No structural geometry cached. Call read_structural_geometry first." }); return; }

                // Capped only when columns may be added and no span was given. For example, a
                // governing span of 11.2 m becomes a target of 8.0 m, while 6.5 m stays 6.5 m.
                if (_inputs.AllowAddColumns && !_inputs.TargetSpanM.HasValue)
                {
                    var gov = SystemRecommender.GoverningSpan(grid);
                    _inputs.TargetSpanM = gov > 8.0 ? 8.0 : gov;
                }

                var rates = BuildRates(_context);
                var ranked = SystemRecommender.Rank(grid, rates, _inputs, null);
                // The output keeps infeasible candidates. The top pick is the first feasible one
                // in Rank's order and is null if none is feasible.
                var feasible = ranked.Where(r => r.Feasible).ToList();
                var top = feasible.FirstOrDefault();

                // governingSpanM reports the grid's own span, not the target span override that
                // was passed to Rank.
                _resultJson = JsonConvert.SerializeObject(new
                {
                    success = true,
                    supportMode = grid.SupportMode.ToString(),
                    governingSpanM = System.Math.Round(SystemRecommender.GoverningSpan(grid), 2),
                    rateBasis = new { concreteFromModel = rates.ConcreteFromModel, steelFromModel = rates.SteelFromModel },
                    topPick = top?.Type.ToString(),
                    ranked = ranked.Select(ToDto).ToList()
                }, Formatting.None);
            }
            catch (Exception ex)
            {
                // Any exception, including one from Rank, becomes an error result, so the caller
                // always receives JSON.
                _resultJson = JsonConvert.SerializeObject(new { success = false, error = ex.Message });
            }
            finally { if (_done.CurrentCount == 0) _done.Release(); }
        }

        /// <summary>
        /// Flattens a recommendation into an anonymous object whose property names become the JSON
        /// keys the model reads.
        /// </summary>
        private static object ToDto(SystemRecommendation r) => new
        {
            system = r.Type.ToString(),
            name = r.DisplayName,
            material = r.MaterialClass,
            feasible = r.Feasible,
            score = r.Score,
            governingSpanM = r.GoverningSpanM,
            estimatedDepthM = r.EstimatedDepthM,
            concreteM3PerM2 = r.EstimatedConcreteM3PerM2,
            steelKgPerM2 = r.EstimatedSteelKgPerM2,
            costPerM2 = r.EstimatedCostPerM2,
            carbonPerM2 = r.EstimatedCarbonPerM2,
            rationale = r.Rationale,
            warnings = r.Warnings,
            layoutMode = r.LayoutMode,
            layoutSlabSystem = r.LayoutSlabSystem
        };

        /// <summary>
        /// Material rates (EUR/m3, kgCO2/m3, EUR carbon/m3) from the model's own element
        /// estimates when present, else the engine defaults.
        /// </summary>
        private static MaterialRates BuildRates(UnifiedAnalysisResponse ctx)
        {
            var r = MaterialRates.Defaults();
            // Without element estimates, the defaults are returned with both FromModel flags left
            // as they are.
            if (ctx?.Elements == null || ctx.Elements.Count == 0) return r;

            // concrete
            Accumulate(ctx, "concrete", out var cVol, out var cCost, out var cCo2, out var cCarbCost);
            // Rates are totals divided by volume. For example, 10 m³ of concrete costing 1500 €
            // gives 150 €/m³. The 1e-6 guard keeps a zero volume from dividing by zero and leaves
            // that material on its defaults. Concrete and steel are decided independently, so one
            // can come from the model while the other uses defaults.
            if (cVol > 1e-6) { r.ConcreteCostPerM3 = cCost / cVol; r.ConcreteCarbonPerM3 = cCo2 / cVol; r.ConcreteCarbonCostPerM3 = cCarbCost / cVol; r.ConcreteFromModel = true; }

            // steel
            Accumulate(ctx, "steel", out var sVol, out var sCost, out var sCo2, out var sCarbCost);
            if (sVol > 1e-6) { r.SteelCostPerM3 = sCost / sVol; r.SteelCarbonPerM3 = sCo2 / sVol; r.SteelCarbonCostPerM3 = sCarbCost / sVol; r.SteelFromModel = true; }

            return r;
        }

        /// <summary>
        /// Matches by case-insensitive substring, so "Reinforced Concrete" counts as concrete. A
        /// class naming both materials counts toward both totals.
        /// </summary>
        private static void Accumulate(UnifiedAnalysisResponse ctx, string classNeedle,
            out double vol, out double cost, out double carbon, out double carbonCost)
        {
            vol = cost = carbon = carbonCost = 0;
            foreach (var e in ctx.Elements)
            {
                // Elements without sustainability data or with a non-positive volume would skew
                // the per-volume rates, so they are skipped.
                if (e?.Sustainability == null || e.VolumeM3 <= 0) continue;
                // A null class becomes empty, which never contains the needle, so such elements
                // are skipped.
                var cls = e.MaterialClass ?? "";
                if (cls.IndexOf(classNeedle, StringComparison.OrdinalIgnoreCase) < 0) continue;
                vol += e.VolumeM3;
                cost += e.Sustainability.MaterialCostEur;
                carbon += e.Sustainability.CarbonKgCo2eq;
                carbonCost += e.Sustainability.CarbonCostEur;
            }
        }
    }
}
