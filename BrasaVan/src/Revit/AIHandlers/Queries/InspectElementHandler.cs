/*
 * Answers the inspect_element tool for one Revit element. Prepare stores the requested UniqueId
 * and the analysis response. Revit later calls Execute on its API thread when the external event
 * is raised. Execute reads the element's type, level and a fixed set of parameters, then finds the
 * analysis entry with the same UniqueId. It serializes those values into carbon, cost, structural
 * and energy sections. The finally block releases the semaphore that WaitAsync awaits, so callers
 * run Prepare, raise the event, await WaitAsync, then read GetResultJson.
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
using BrasaVan.Sustainability.Contracts.Units;

namespace BrasaVan.Revit.AIHandlers.Queries
{
    /// <summary>
    /// Deep inspection of a single element — combines Revit's native parameters
    /// with the BrasaVan calculation inputs (material factors, check ratios)
    /// so the AI can explain WHY a value is what it is.
    /// </summary>
    public class InspectElementHandler : IRevitAICommand, IExternalEventHandler
    {
        /// <summary>
        /// Same string as the "name" in ToolDefinition; the two are kept identical.
        /// </summary>
        public string CommandName => "inspect_element";
        public string Description =>
            "Deep-inspects a single Revit element — reads its Revit parameters AND the BrasaVan calculation " +
            "inputs (material carbon factor, cost rate, structural check ratios) so the AI assistant can " +
            "explain WHY it has its carbon/cost/capacity-ratio values. Use when the user asks " +
            "'why does this element have a high CR?', 'why is this column so expensive?', 'explain the carbon " +
            "for this beam', 'what drives this element's values?'.";

        /// <summary>
        /// element_id is optional in the schema. The description tells the model that the first
        /// selected element is used when it is omitted.
        /// </summary>
        public JObject ToolDefinition => JObject.Parse(@"{
            ""name"": ""inspect_element"",
            ""description"": ""Deep-inspects a single Revit element and returns all the calculation inputs that explain its BrasaVan values.\n\nReturns:\n• Revit properties: type, family, category, level, dimensions, volume from Revit\n• Carbon breakdown: volume × carbon factor = total carbon (shows the exact factor used)\n• Cost breakdown: volume × cost rate = total cost\n• Structural breakdown: axial / bending / shear ratios individually, governing check, load combo, status explanation\n• Energy breakdown (if envelope element)\n\nUse when the user asks WHY an element has its values: 'why is this so expensive?', 'explain the CR for this beam', 'what makes this column critical?'.\n\nIf element_id is not supplied, inspects the FIRST currently selected element in Revit."",
            ""input_schema"": {
                ""type"": ""object"",
                ""properties"": {
                    ""element_id"": {
                        ""type"": ""string"",
                        ""description"": ""UniqueId (GUID string) of the element to inspect. If omitted, the first selected element in Revit is used.""
                    }
                }
            }
        }");

        /// <summary>
        /// Both fields carry state from Prepare to the later run, so one instance serves one
        /// request at a time.
        /// </summary>
        private string _targetUniqueId;
        private UnifiedAnalysisResponse _context;

        /// <summary>
        /// Resetting _resultJson keeps a result from an earlier call from being returned for this
        /// one. An absent element_id leaves _targetUniqueId null.
        /// </summary>
        public void Prepare(JObject input, UnifiedAnalysisResponse context)
        {
            // ToString yields the token's text, so a numeric element_id becomes its digits. A
            // missing key gives null through the null-conditional.
            _targetUniqueId = input["element_id"]?.ToString();
            // A null context is allowed: Execute then reports has_analysis false and leaves every
            // breakdown section null.
            _context        = context;
            _resultJson     = "{}";
        }

        public void Execute(UIApplication uiapp)
        {
            // Every exit, including the early return for a missing element and any exception,
            // passes through finally. The waiter therefore always wakes with a JSON object that
            // has a success flag.
            try
            {
                var uiDoc = uiapp.ActiveUIDocument;
                // With no active document uiDoc is null and this throws. The catch turns that into
                // an error result.
                var doc = uiDoc.Document;

                // The named element, else the first selected one.
                var elem = !string.IsNullOrWhiteSpace(_targetUniqueId)
                    ? doc.GetElement(_targetUniqueId)
                    : uiDoc.Selection.GetElementIds().Select(doc.GetElement).FirstOrDefault(e => e != null);
                // An empty or whitespace element_id counts as absent. A given id that does not
                // resolve is reported as not found, with no fallback to the selection. Selected
                // ids that resolve to no element are skipped.
                if (elem == null)
                {
                    _resultJson = JsonConvert.SerializeObject(new
                    {
                        success = false,
                        error = string.IsNullOrWhiteSpace(_targetUniqueId)
                            ? "No element_id given and nothing is selected in Revit."
                            : $"Element '{_targetUniqueId}' was not found in the model."
                    });
                    return;
                }

                // Elements without a type or level give null here through the as-casts, and the
                // family, type and level fields serialize as null.
                var type = doc.GetElement(elem.GetTypeId()) as ElementType;
                var level = doc.GetElement(elem.LevelId) as Level;
                var revitParams = new JObject();
                // Only these six names are looked up. A parameter that is missing or has no value
                // is left out of the parameters object rather than written as null.
                foreach (var name in new[] { "Volume", "Area", "Length", "Width", "Height", "Thickness" })
                {
                    var p = elem.LookupParameter(name);
                    // AsValueString gives the display-unit text. When it is null, the raw double
                    // in Revit's internal units is written with six significant digits, e.g.
                    // 0.123456789 becomes "0.123457".
                    if (p != null && p.HasValue) revitParams[name] = p.AsValueString() ?? p.AsDouble().ToString("G6");
                }

                // The calculation inputs come from the analysis, matched by UniqueId.
                var dto = _context?.Elements?.FirstOrDefault(e => e.ElementId == elem.UniqueId);
                // dto, m and st can each be null. A missing dto makes both null, and each section
                // below checks its own source.
                var m = dto?.Sustainability;
                var st = dto?.Structural;
                // No NullValueHandling is set, so absent sections appear as null instead of being
                // omitted. Values are rounded to 3 places for volume, 1 for carbon and 2 for
                // money. cost_rate is derived as cost over volume, e.g. 1200 / 2.5 = 480.00, and
                // is null when the volume is zero or negative. Energy appears only when a U-value
                // is present.
                _resultJson = JsonConvert.SerializeObject(new
                {
                    success = true,
                    element_id = elem.UniqueId,
                    revit = new
                    {
                        name = elem.Name,
                        category = elem.Category?.Name ?? "Unknown",
                        family = type?.FamilyName,
                        type = type?.Name,
                        level = level?.Name,
                        parameters = revitParams
                    },
                    has_analysis = dto != null,
                    carbon = dto == null ? null : new
                    {
                        volume_m3 = Math.Round(dto.VolumeM3, 3),
                        carbon_factor = dto.CarbonFactor,
                        carbon_unit = dto.CarbonUnit ?? CarbonUnits.PerM3,
                        matched_record = dto.MatchedRecordName,
                        total_kgco2e = m is null ? (double?)null : Math.Round(m.CarbonKgCo2eq, 1),
                        density_kg_m3 = dto.DensityUsedKgM3,
                        density_basis = dto.DensityBasis
                    },
                    cost = m == null ? null : new
                    {
                        material_cost_eur = Math.Round(m.MaterialCostEur, 2),
                        cost_rate_eur_m3 = dto.VolumeM3 > 0 ? Math.Round(m.MaterialCostEur / dto.VolumeM3, 2) : (double?)null,
                        carbon_cost_eur = Math.Round(m.CarbonCostEur, 2),
                        cost_source = dto.CostSource,
                        cost_basis = dto.CostBasis
                    },
                    structural = st == null ? null : new
                    {
                        combined_ratio = st.CombinedRatio,
                        axial_ratio = st.AxialRatio,
                        bending_y_ratio = st.BendingYRatio,
                        bending_z_ratio = st.BendingZRatio,
                        shear_y_ratio = st.ShearYRatio,
                        shear_z_ratio = st.ShearZRatio,
                        governing_check = st.GoverningCheck,
                        governing_load_combo = st.GoverningLoadCombo,
                        status = st.Status
                    },
                    energy = m?.UValueWM2k == null ? null : new
                    {
                        u_value_w_m2k = m.UValueWM2k,
                        heating_load_kwh_yr = m.HeatingLoadKwhYr,
                        annual_energy_kwh = m.AnnualEnergyKwh,
                        energy_cost_eur = m.EnergyCostEur
                    }
                });
            }
            catch (Exception ex)
            {
                // Only the exception message is returned, without type or stack.
                _resultJson = JsonConvert.SerializeObject(new { success = false, error = ex.Message });
            }
            finally
            {
                _done.Release();
            }
        }

        /// <summary>
        /// Before Execute finishes this is the "{}" set in Prepare, which has no success flag.
        /// </summary>
        public string GetResultJson() => _resultJson;
        /// <summary>
        /// Cancelling ct ends only the wait; the Revit-side run still completes and releases.
        /// </summary>
        public Task WaitAsync(CancellationToken ct) => _done.WaitAsync(ct);

        /// <summary>
        /// Starts at 0 with a maximum of 1, so WaitAsync blocks until the handler releases it once.
        /// </summary>
        private readonly SemaphoreSlim _done = new SemaphoreSlim(0, 1);
        private string _resultJson = "{}";

        /// <summary>
        /// Name Revit shows for this external event handler.
        /// </summary>
        public string GetName() => "BrasaVan AI: Inspect Element";
    }
}
