/*
 * Replaces the current Revit selection with the element instances on a level that an AI request
 * names. Prepare stores the level name. Execute runs through Revit's external event, finds the
 * level by name and either selects its elements or reports the level names that exist. A caller
 * awaits WaitAsync until Execute releases the semaphore in its finally block, then reads
 * GetResultJson.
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

namespace BrasaVan.Revit.AIHandlers.ViewActions;

public class SelectByLevelHandler : IRevitAICommand, IExternalEventHandler
{
    private readonly SemaphoreSlim _done = new(0, 1);
    private string _resultJson = "{}";
    private string _levelName = "";

    public string CommandName => "select_by_level";

    public string Description =>
        "Selects all elements assigned to a specific Revit level. " +
        "If the level name is not found, returns a list of all available levels.";

    public JObject ToolDefinition => JObject.Parse("""
        {
            "name": "select_by_level",
            "description": "Selects all elements on a specific Revit level (storey). If the level is not found, returns available level names.",
            "input_schema": {
                "type": "object",
                "properties": {
                    "level_name": {
                        "type": "string",
                        "description": "Exact name of the Revit level, e.g. \"Level 1\" or \"Ground Floor\"."
                    }
                },
                "required": ["level_name"]
            }
        }
        """);

    public void Prepare(JObject input, UnifiedAnalysisResponse? context)
    {
        // A missing level_name becomes an empty string, which goes through the same lookup and
        // not-found path.
        _levelName = input["level_name"]?.ToString() ?? "";
        _resultJson = "{}";
    }

    public string GetResultJson() => _resultJson;

    public Task WaitAsync(CancellationToken ct) => _done.WaitAsync(ct);

    public string GetName() => "BrasaVan AI: Select By Level";

    public void Execute(UIApplication uiapp)
    {
        try
        {
            var uidoc = uiapp.ActiveUIDocument;
            var doc = uidoc.Document;

            // The name match ignores case but must cover the whole name. If two levels share a
            // name in different case, the first one the collector returns wins.
            var level = new FilteredElementCollector(doc)
                .OfClass(typeof(Level)).Cast<Level>()
                .FirstOrDefault(l => string.Equals(l.Name, _levelName, StringComparison.OrdinalIgnoreCase));

            if (level is null)
            {
                // Return available levels so AI can retry with correct name
                var available = new FilteredElementCollector(doc)
                    .OfClass(typeof(Level)).Cast<Level>()
                    .OrderBy(l => l.Elevation)
                    .Select(l => l.Name)
                    .ToList();

                _resultJson = JsonConvert.SerializeObject(new
                {
                    success = false,
                    message = $"Level \"{_levelName}\" not found.",
                    available_levels = available
                });
                return;
            }

            // Only instances whose LevelId equals the found level are kept, and uncategorised
            // elements are dropped.
            var ids = new FilteredElementCollector(doc)
                .WhereElementIsNotElementType()
                .Where(e => e.LevelId == level.Id && e.Category != null)
                .Select(e => e.Id)
                .ToList();

            // This replaces the selection rather than adding to it. A level with no matching
            // elements still counts as success with a count of zero and leaves nothing selected.
            uidoc.Selection.SetElementIds(ids);

            _resultJson = JsonConvert.SerializeObject(new
            {
                success = true,
                message = $"Selected {ids.Count} elements on \"{level.Name}\".",
                level = level.Name,
                count = ids.Count
            });
        }
        catch (Exception ex)
        {
            _resultJson = JsonConvert.SerializeObject(new { success = false, message = ex.Message });
        }
        finally
        {
            _done.Release();
        }
    }
}
