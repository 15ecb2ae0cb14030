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
            _targetUniqueId = input["element_id"]?.ToString();
            _context        = context;
            _resultJson     = "{}";
        }

        public string GetResultJson() => _resultJson;
        public Task WaitAsync(CancellationToken ct) => _done.WaitAsync(ct);

        /// <summary>
        /// Starts at 0 with a maximum of 1, so WaitAsync blocks until the handler releases it once.
        /// </summary>
        private readonly SemaphoreSlim _done = new SemaphoreSlim(0, 1);
        private string _resultJson = "{}";

        public string GetName() => "BrasaVan AI: Inspect Element";
    }
}
