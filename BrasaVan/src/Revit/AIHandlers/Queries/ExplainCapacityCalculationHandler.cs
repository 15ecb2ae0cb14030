/*
 * Answers an AI tool request to explain how one element's capacity ratio was derived. Prepare
 * records the optional element id and resets the result. Revit then calls Execute through an
 * external event. Execute picks the target element and looks up its trace in the per-document
 * session cache by Revit element id. It serializes either an error object or a payload that joins
 * the trace with geometry from the cached physical model. Execute releases _done on every path, so
 * a caller awaiting WaitAsync resumes once per run and can then read GetResultJson.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BrasaVan.AI.Commands;
using BrasaVan.Sustainability.Contracts.Api.V2;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Session;

namespace BrasaVan.Revit.AIHandlers.Queries
{
    /// <summary>
    /// Returns the structured audit trail for a single element's capacity ratio
    /// — inputs used, formula steps with substitutions, governing clause, and
    /// the numeric values. Reads from <see cref="AnalysisSessionCache.CapacityTraces"/>.
    /// </summary>
    public sealed class ExplainCapacityCalculationHandler : IRevitAICommand, IExternalEventHandler
    {
        public string CommandName => "explain_capacity_calculation";
        public string Description =>
            "Returns the full capacity-ratio audit trail for a selected element, including " +
            "every input, every formula step with substitution, the governing EN clause, and " +
            "any assumed/fallback values.";

        /// <summary>
        /// Parsed anew on every read, so each caller gets its own JObject. The schema lists no
        /// required properties, so an empty input object is valid and leads to the selection
        /// fallback.
        /// </summary>
        public JObject ToolDefinition => JObject.Parse(@"{
            ""name"": ""explain_capacity_calculation"",
            ""description"": ""Call this when the user asks how a structural element's capacity ratio (CR) was calculated — e.g. 'explain the CR for this element', 'how was this capacity ratio computed', 'walk me through the calculation'. Returns the full audit trail: inputs (demand, material, every active user-defined parameter γ_M0/α_cc/γ_C/fallbacks/slenderness limit), formula steps (formula → substitution → numeric result), governing Eurocode clause, and a flag on any input that came from a fallback rather than the model. If no element is selected and no element_id is supplied, uses the first selected element. Returns an error if the Structural Efficiency analysis has not been run yet."",
            ""input_schema"": {
                ""type"": ""object"",
                ""properties"": {
                    ""element_id"": {
                        ""type"": ""string"",
                        ""description"": ""Optional Revit UniqueId of the element to explain. When omitted, the handler uses the first element currently selected in Revit.""
                    }
                }
            }
        }");

        /// <summary>
        /// Must run before Execute, which reads the element id stored here. A null input or a
        /// missing element_id leaves the id null. Resetting the result to "{}" keeps an earlier
        /// run's JSON from being returned before Execute writes a new one.
        /// </summary>
        public void Prepare(JObject input, UnifiedAnalysisResponse context)
        {
            _elementIdInput = input?["element_id"]?.Value<string>();
            _context = context;
            _resultJson = "{}";
        }

        public string GetResultJson() => _resultJson;

        /// <summary>
        /// Completes once Execute releases the semaphore. A cancelled token ends the wait with an
        /// OperationCanceledException, even while Execute may still be running.
        /// </summary>
        public Task WaitAsync(CancellationToken ct) => _done.WaitAsync(ct);

        /// <summary>
        /// Starts at zero, so WaitAsync blocks until Execute finishes. With a maximum of one, a
        /// second Release before a wait has consumed the first throws SemaphoreFullException.
        /// </summary>
        private readonly SemaphoreSlim _done = new SemaphoreSlim(0, 1);
        private string _resultJson = "{}";
        private string _elementIdInput = null;
        private UnifiedAnalysisResponse _context = null;

        public string GetName() => "BrasaVan AI: Explain Capacity Calculation";

        /// <summary>
        /// Every outcome is written to _resultJson as JSON with a success flag rather than thrown,
        /// so the caller always has something to read after the wait.
        /// </summary>
        public void Execute(UIApplication uiapp)
        {
            try
            {
                var uiDoc = uiapp.ActiveUIDocument;
                var doc = uiDoc?.Document;
                // Null when Revit has no document open, in which case the handler returns an error
                // before touching the selection.
                if (doc == null)
                {
                    _resultJson = JsonConvert.SerializeObject(new { success = false, error = "No active Revit document." });
                    return;
                }

                // Resolve target element: prefer explicit element_id; else first selection.
                Element target = ResolveTargetElement(uiDoc, doc);
                // Reached when element_id was absent or matched nothing and the selection is
                // empty.
                if (target == null)
                {
                    _resultJson = JsonConvert.SerializeObject(new
                    {
                        success = false,
                        error = "No element selected. Ask the user to select one element in Revit, then try again."
                    });
                    return;
                }

                // Traces are stored per document path, so analyses of other open documents are not
                // mixed in. A null path maps to the "Unsaved" key.
                var cache = AnalysisSessionCache.ForDocument(doc.PathName ?? "Unsaved");
                var traces = cache?.CapacityTraces;
                // A missing or empty trace map means no analysis has run for this document in the
                // session. This is reported separately from a missing trace for a single element.
                if (traces == null || traces.Count == 0)
                {
                    _resultJson = JsonConvert.SerializeObject(new
                    {
                        success = false,
                        error = "No capacity traces in this session yet. Ask the user to run the Structural Efficiency analysis first.",
                        element_id = target.UniqueId
                    });
                    return;
                }

                // Traces are keyed by the numeric Revit element id, while every response
                // identifies the element by UniqueId.
                long id = target.Id.Value;
                // A stored null trace is handled the same way as a missing key.
                if (!traces.TryGetValue(id, out var trace) || trace == null)
                {
                    _resultJson = JsonConvert.SerializeObject(new
                    {
                        success = false,
                        error = "This element has no capacity trace — it may not be part of the analytical model (non-structural), or the last run skipped it. Tell the user the trace is missing.",
                        element_id = target.UniqueId,
                        element_name = target.Name
                    });
                    return;
                }

                // Ignoring nulls drops absent parts from the JSON. For example, geometry is
                // omitted when no physical model is cached, and an input unit is omitted when it
                // was blank or "—".
                _resultJson = JsonConvert.SerializeObject(BuildTracePayload(target, trace, cache.PhysicalModel, id),
                    new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            }
            catch (Exception ex)
            {
                // Any failure, including one while building the payload, becomes an error result
                // carrying the exception message.
                _resultJson = JsonConvert.SerializeObject(new { success = false, error = ex.Message });
            }
            finally
            {
                // Released in finally so that the early returns above also wake the waiting
                // caller.
                _done.Release();
            }
        }

        /// <summary>
        /// An explicit element_id is looked up as a UniqueId. If it is unknown in this document,
        /// the method falls back silently to the selection instead of failing. With several
        /// elements selected, only the first id in the selection collection is used, so a stale id
        /// plus three selected walls resolves to the first of those walls.
        /// </summary>
        private Element ResolveTargetElement(UIDocument uiDoc, Document doc)
        {
            if (!string.IsNullOrEmpty(_elementIdInput))
            {
                var byId = doc.GetElement(_elementIdInput);
                if (byId != null) return byId;
            }
            ICollection<ElementId> selection;
            selection = uiDoc.Selection.GetElementIds();
            if (selection.Count == 0) return null;
            return doc.GetElement(selection.First());
        }

        /// <summary>
        /// Copies the trace fields into the response shape and appends fixed explanatory notes.
        /// Input units that are empty or "—" become null so they are left out, and is_assumed is
        /// passed through to mark fallback values.
        /// </summary>
        private object BuildTracePayload(Element elem, CapacityTrace trace, PhysicalModel model, long revitElementId) => new
        {
            success                 = true,
            element_id              = elem.UniqueId,
            element_name            = elem.Name,
            category                = elem.Category?.Name,
            element_type            = trace.ElementType,
            check_type              = trace.CheckType,
            code_reference          = trace.CodeReference,
            demand = new
            {
                label = trace.DemandLabel,
                value = trace.DemandValue,
                unit  = trace.DemandUnit
            },
            capacity = new
            {
                label = trace.CapacityLabel,
                value = trace.CapacityValue,
                unit  = trace.CapacityUnit
            },
            ratio                   = trace.Ratio,
            geometry                = BuildGeometryPayload(model, revitElementId),
            inputs                  = trace.Inputs.Select(i => new
            {
                label      = i.Label,
                value      = i.Value,
                unit       = string.IsNullOrEmpty(i.Unit) || i.Unit == "—" ? null : i.Unit,
                is_assumed = i.IsAssumed
            }).ToList(),
            steps                   = trace.Steps.Select(s => new
            {
                formula      = s.Formula,
                substitution = s.Substitution,
                result       = s.Result
            }).ToList(),
            metadata = new[]
            {
                "Demand comes from the structural analysis (FEA solve). Resistance is computed in-house per Eurocode.",
                "Inputs flagged is_assumed=true were substituted from configured fallbacks because the material in the Revit model carried no value for that field.",
                "BrasaVan's STR engine does not consume reinforcement data; concrete checks are plain-concrete only (EN 1992-1-1 §12 for walls; §9.3 screen for slabs).",
                "Coordinates below are in the engine's analytical space (metres, Y-up), not Revit's native coordinate system: use them to compare relative span/position against the model, not as literal Revit coordinates."
            }
        };

        /// <summary>
        /// Compact geometry + material section for the trace. Locates the linear
        /// member (if any) whose <see cref="LinearMember.RevitElementId"/> matches the
        /// traced Revit element id, then resolves its <see cref="Section"/> and
        /// <see cref="Material"/> and exports span end points, length, section
        /// dimensions and the material's class, grade and name.
        ///
        /// When no linear member matches, the plate elements are searched and the
        /// plate's thickness, outline and material are exported instead.
        /// </summary>
        private object BuildGeometryPayload(StructuralAnalysis.Core.Models.PhysicalModel model, long revitElementId)
        {
            // With no cached physical model, the response has no geometry section.
            if (model == null) return null;

            // Check the linear members first, then fall back to the plates.
            var member = model.LinearMembers.Values.FirstOrDefault(
                m => m.RevitElementId == revitElementId);

            // If several linear members carry the same Revit element id, only the first one found
            // is described.
            if (member != null)
            {
                // A failed lookup leaves the section or material null, which omits that block
                // instead of throwing.
                model.Sections.TryGetValue(member.SectionId, out var linSection);
                model.Materials.TryGetValue(member.MaterialId, out var linMaterial);
                // Example of the millimetre conversion below: a section width of 300 is exported
                // as width_m 0.3.
                return new
                {
                    kind              = "member",
                    member_type       = member.MemberType,
                    category          = member.Category,
                    start = new { x = member.StartPoint.X, y = member.StartPoint.Y, z = member.StartPoint.Z },
                    end   = new { x = member.EndPoint.X,   y = member.EndPoint.Y,   z = member.EndPoint.Z   },
                    length_m          = member.Length,
                    // The physical model holds section sizes in mm.
                    section           = linSection == null ? null : new
                    {
                        type              = linSection.SectionType,
                        width_m           = linSection.Width / 1000.0,
                        height_m          = linSection.Height / 1000.0,
                        diameter_m        = linSection.Diameter / 1000.0,
                        thickness_m       = linSection.Thickness / 1000.0,
                        flange_thickness_m= linSection.FlangeThickness / 1000.0,
                    },
                    material = linMaterial == null ? null : new
                    {
                        @class      = linMaterial.Class,
                        grade       = linMaterial.Grade,
                        name        = linMaterial.Name,
                    }
                };
            }

            // Reached only when no linear member matched. As with members, the first plate
            // carrying this Revit element id is taken.
            var plate = model.PlateElements.Values.FirstOrDefault(
                p => p.RevitElementId == revitElementId);
            // Elements that are neither members nor plates get no geometry block.
            if (plate == null) return null;

            model.Materials.TryGetValue(plate.MaterialId, out var plateMaterial);
            // Thickness and vertex coordinates are copied as stored in the physical model, with
            // one outline entry per vertex in model order.
            return new
            {
                kind          = "plate",
                category      = plate.Category,
                thickness_m   = plate.Thickness,
                outline = plate.Vertices
                                .Select(v => new { x = v.X, y = v.Y, z = v.Z })
                                .ToList(),
                material      = plateMaterial == null ? null : new
                {
                    @class    = plateMaterial.Class,
                    grade     = plateMaterial.Grade,
                    name      = plateMaterial.Name,
                }
            };
        }
    }
}
