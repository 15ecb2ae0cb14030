/*
 * Summarises the analysed model's materials. Context elements are optionally filtered by category
 * and then grouped by material class. Each group gets totals for volume, carbon and cost, a carbon
 * intensity and a share of all carbon, and the groups are then sorted. All of this runs in
 * Prepare, which writes the JSON result directly. Execute does no Revit work; it only releases the
 * semaphore, so an awaiting caller finds the result Prepare already stored.
 */
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BrasaVan.AI.Commands;
using BrasaVan.Sustainability.Contracts.Api.V2;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BrasaVan.Revit.AIHandlers.Optimization
{
    public class GetAvailableMaterialsHandler : IRevitAICommand, IExternalEventHandler
    {
        /// <summary>
        /// Starts at zero with a maximum of one; only Execute releases it, so WaitAsync waits for
        /// the external event even though the result is already computed.
        /// </summary>
        private readonly SemaphoreSlim _done = new(0, 1);
        private string _resultJson = "{}";

        public string CommandName => "get_available_materials";
        public string Description =>
            "Returns all material classes used in the project with their total volume, " +
            "embodied carbon, cost, and carbon intensity (kg CO₂/m³). " +
            "Use this to identify high-impact materials and suggest substitutions.";

        public JObject ToolDefinition => JObject.Parse(@"{
            ""name"": ""get_available_materials"",
            ""description"": ""Lists all material classes in the analysed model with aggregated volume, embodied carbon (kg CO2e), material cost (EUR), and carbon intensity (kg CO2/m3). Use this to find substitution candidates."",
            ""input_schema"": {
                ""type"": ""object"",
                ""properties"": {
                    ""category"": {
                        ""type"": ""string"",
                        ""description"": ""Optional Revit category filter, e.g. \""Structural Framing\"". Returns only materials used in that category.""
                    },
                    ""sort_by"": {
                        ""type"": ""string"",
                        ""enum"": [""carbon"", ""cost"", ""volume"", ""intensity""],
                        ""description"": ""Sort order for the returned list. Default: carbon (highest embodied carbon first).""
                    }
                }
            }
        }");

        /// <summary>
        /// Every path, including the exception path, assigns _resultJson, so no result from an
        /// earlier call survives.
        /// </summary>
        public void Prepare(JObject input, UnifiedAnalysisResponse context)
        {
            try
            {
                // An empty or missing context ends the call before any input is read.
                if (context?.Elements == null || context.Elements.Count == 0)
                {
                    _resultJson = JsonConvert.SerializeObject(new { success = false, error = "No analysis data available. Run an BrasaVan analysis first." });
                    return;
                }

                // The category filter matches as a case-insensitive substring, so "framing"
                // matches "Structural Framing". Elements with no category never match a non-empty
                // filter.
                string categoryFilter = input["category"]?.ToString() ?? "";
                string sortBy         = input["sort_by"]?.ToString() ?? "carbon";

                // Filter elements
                var elements = string.IsNullOrEmpty(categoryFilter)
                    ? context.Elements
                    : context.Elements.Where(e => (e.Category ?? "").IndexOf(categoryFilter, StringComparison.OrdinalIgnoreCase) >= 0).ToList();

                // Without a filter this is the whole non-empty context, so this error only follows
                // a filter that matched nothing.
                if (elements.Count == 0)
                {
                    _resultJson = JsonConvert.SerializeObject(new { success = false, error = $"No elements found for category filter '{categoryFilter}'." });
                    return;
                }

                // Group by material class
                var grouped = elements
                    .Where(e => !string.IsNullOrEmpty(e.MaterialClass) && e.Sustainability != null)
                    .GroupBy(e => e.MaterialClass!)
                    .Select(g => new
                    {
                        material_class        = g.Key,
                        element_count         = g.Count(),
                        total_volume_m3       = Math.Round(g.Sum(e => e.VolumeM3), 2),
                        total_carbon_kg_co2e  = Math.Round(g.Sum(e => e.Sustainability!.CarbonKgCo2eq), 1),
                        total_cost_eur        = Math.Round(g.Sum(e => e.Sustainability!.MaterialCostEur), 0),
                        carbon_intensity_kg_m3 = g.Sum(e => e.VolumeM3) > 0
                                                  ? Math.Round(g.Sum(e => e.Sustainability!.CarbonKgCo2eq) / g.Sum(e => e.VolumeM3), 1)
                                                  : 0,
                        pct_of_total_carbon   = 0.0  // filled in below
                    })
                    .ToList();

                // Grouping skips elements with no material class or no sustainability data. Each
                // total is rounded on its own. Intensity divides unrounded carbon by unrounded
                // volume, so 3600 kg over 12 m³ gives 300.0, and zero volume gives 0. grandCarbon
                // adds the already-rounded carbon totals.
                double grandCarbon = grouped.Sum(m => m.total_carbon_kg_co2e);
                // Anonymous objects are immutable, so a second projection copies each entry and
                // adds its share. Totals of 300.0 and 100.0 kg give 75.0 and 25.0 percent; a zero
                // grand total makes every share 0.
                var withPct = grouped.Select(m => new
                {
                    m.material_class, m.element_count, m.total_volume_m3,
                    m.total_carbon_kg_co2e, m.total_cost_eur, m.carbon_intensity_kg_m3,
                    pct_of_total_carbon = grandCarbon > 0 ? Math.Round(m.total_carbon_kg_co2e / grandCarbon * 100, 1) : 0.0
                });

                // An unrecognised sort_by falls back to carbon order, yet the requested string is
                // still echoed back. Each ordering is descending and stable, so ties keep the
                // groups' first-appearance order.
                var sorted = sortBy switch
                {
                    "cost"      => withPct.OrderByDescending(m => m.total_cost_eur),
                    "volume"    => withPct.OrderByDescending(m => m.total_volume_m3),
                    "intensity" => withPct.OrderByDescending(m => m.carbon_intensity_kg_m3),
                    _           => withPct.OrderByDescending(m => m.total_carbon_kg_co2e)
                };

                // total_elements counts every filtered element, including those dropped from
                // grouping, so it can exceed the sum of element_count values.
                _resultJson = JsonConvert.SerializeObject(new
                {
                    success    = true,
                    total_elements = elements.Count,
                    material_classes = grouped.Count,
                    sort_by    = sortBy,
                    materials  = sorted.ToList()
                });
            }
            catch (Exception ex)
            {
                _resultJson = JsonConvert.SerializeObject(new { success = false, error = ex.Message });
            }
        }

        public string GetResultJson() => _resultJson;
        public Task WaitAsync(CancellationToken ct) => _done.WaitAsync(ct);

        public string GetName() => "BrasaVan AI: Get Available Materials";

        /// <summary>
        /// Only wakes the waiter; the result was fixed in Prepare.
        /// </summary>
        public void Execute(UIApplication uiapp) => _done.Release();
    }
}
