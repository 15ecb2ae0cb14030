/*
 * Reports the active view's name, type and detail level, together with every level in the document
 * sorted by elevation and converted to metres. The result is JSON, read once WaitAsync returns.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BrasaVan.AI.Commands;
using BrasaVan.Sustainability.Contracts.Api.V2;

namespace BrasaVan.Revit.AIHandlers.Queries
{
    public class GetViewInfoHandler : IRevitAICommand, IExternalEventHandler
    {
        public string CommandName => "get_view_info";
        public string Description =>
            "Returns the name and type of the currently active Revit view, plus all model levels with their elevations. Useful before calling select_by_level.";

        public JObject ToolDefinition => JObject.Parse(@"{
            ""name"": ""get_view_info"",
            ""description"": ""Returns the active Revit view name, type, detail level, and a list of all model levels with elevations."",
            ""input_schema"": { ""type"": ""object"", ""properties"": {} }
        }");

        /// <summary>
        /// Takes no input and ignores the context; it only clears any earlier result.
        /// </summary>
        public void Prepare(JObject input, UnifiedAnalysisResponse context)
        {
            _resultJson = "{}";
        }

        public string GetResultJson() => _resultJson;
        public Task WaitAsync(CancellationToken ct) => _done.WaitAsync(ct);
        private readonly SemaphoreSlim _done = new SemaphoreSlim(0, 1);
        private string _resultJson = "{}";

        public string GetName() => "BrasaVan AI: Get View Info";

        public void Execute(UIApplication uiapp)
        {
            try
            {
                // If no document is open, or it has no active view, these reads or the later
                // view.Name throw, and the catch reports the exception message.
                var doc  = uiapp.ActiveUIDocument.Document;
                var view = doc.ActiveView;

                // All Level elements in the document are collected, regardless of the active view.
                // They are ordered from lowest to highest, so negative elevations come first.
                // Example: 10 ft becomes 3.048 m and is rounded to 3.05.
                var levels = new FilteredElementCollector(doc)
                    .OfClass(typeof(Level))
                    .Cast<Level>()
                    .OrderBy(l => l.Elevation)
                    .Select(l => new
                    {
                        name      = l.Name,
                        // Levels are stored in decimal feet (Revit internal); convert to metres.
                        elevation = System.Math.Round(l.Elevation * 0.3048, 2)
                    })
                    .ToList();

                _resultJson = JsonConvert.SerializeObject(new
                {
                    success      = true,
                    active_view  = view.Name,
                    view_type    = view.ViewType.ToString(),
                    detail_level = view.DetailLevel.ToString(),
                    levels_count = levels.Count,
                    levels       = levels
                });
            }
            catch (System.Exception ex)
            {
                _resultJson = JsonConvert.SerializeObject(new { success = false, error = ex.Message });
            }
            finally
            {
                // Released in finally so that the caller's wait ends even when reading the view
                // fails.
                _done.Release();
            }
        }
    }
}
