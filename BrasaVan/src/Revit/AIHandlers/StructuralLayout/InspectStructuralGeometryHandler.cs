/*
 * Answers inspect_structural_geometry in one of two modes, chosen by spacing_only. The spacing
 * mode returns only the column spacing to suggest and whether the user set it this session, and it
 * reads nothing but the session cache. The full mode collects geometry from the host and its
 * loaded links through StructuralGeometryReader, all readers sharing one notes list. It then adds
 * readiness findings from a model snapshot and design constraints built from the spacing, and
 * serialises everything as one JSON object. Prepare sets the mode and clears the result, Execute
 * runs through Revit's external event, and its finally releases the semaphore so WaitAsync callers
 * wake even on errors.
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
using BrasaVan.Revit.AIHandlers.ModelReaders;
using BrasaVan.StructuralAnalysis.Core.Layout;
using BrasaVan.StructuralAnalysis.Core.Session;
using BrasaVan.Sustainability.Contracts.Api.V2;

namespace BrasaVan.Revit.AIHandlers.StructuralLayout
{
    /// <summary>
    /// Reads the REAL structural geometry of the host model — walls (start/end + base/top), the TRUE floor outlines
    /// (polygons, not bounding boxes), columns, levels, rooms, openings and stairs — in metres, converting linked models'
    /// coordinates into host coordinates. This is what lets the agent LAY OUT a building as a structural engineer does
    /// (beams on the gridlines and along the walls), instead of guessing coordinates.
    /// </summary>
    public class InspectStructuralGeometryHandler : IRevitAICommand, IExternalEventHandler
    {
        public string CommandName => "inspect_structural_geometry";
        public string Description => "Returns the real model geometry with exact coordinates (walls as start/end + base/top, TRUE floor outline polygons, columns, levels, rooms, openings) in metres (X east, Y north, Z up), from the host model and any loaded Revit links. Use this to design a structural layout from the actual geometry, then place it with preview/create_structural_members.";

        /// <summary>
        /// Because the property is expression-bodied, the JSON is parsed again and a new JObject is
        /// returned on every read.
        /// </summary>
        public JObject ToolDefinition => JObject.Parse(@"{
            ""name"": ""inspect_structural_geometry"",
            ""description"": ""Returns the building's real structural geometry with EXACT coordinates so you can lay out a system as a structural engineer would, COORDINATED with the architecture. Reads the host model AND every loaded Revit link (linked coordinates converted to host coordinates). Units: metres; axes X=east, Y=north, Z=up; values are exact to 0.1 mm. Includes: walls [{start,end,height_m,base_z,top_z,thickness_m,structural,source}] — use base_z/top_z for member elevations, never assume 0; floors [{outline,holes,outline_is_exact,elevation_z,thickness_m,area_m2}] where 'outline' is the TRUE slab polygon (an L-shaped plate gives an L-shaped outline, NOT a rectangle) — design slab panels and edge beams against 'outline', and if outline_is_exact is false say so and treat it as approximate; columns [{base,top_z,width_m,depth_m,rotation_deg}]; levels [{name,elevation_z}]; rooms [{name,usage,area_m2,level_z,boundary,holes}]; openings [{type:door|window,host_wall_id,center,width_m,height_m,sill_height_m}]; stairs [{id,corners:[4 plan points],base_z,top_z,landings:[{outline,top_z}],runs:[{outline,base_z,top_z,path}],source}] — structural openings: frame them and support their corners and landings as design_constraints explains; each landing's top_z is its own walking level and runs give each flight's footprint, levels and walking line, so the slab opening only needs to clear the flights and the landings below the slab, not a landing at the slab's own level; overall bounds; a 'sources' list naming what was read; and 'notes' flagging anything approximated or truncated. If it returns success=false there is no readable geometry — report its message and do NOT invent coordinates. Every beam/column endpoint you later pass to preview_structural_members must be taken from THESE numbers, not estimated from the plan."",
            ""input_schema"": { ""type"": ""object"", ""properties"": {
                ""spacing_only"": { ""type"": ""boolean"", ""description"": ""true = return ONLY the column spacing — the values to suggest and whether the user already set them in this session — without reading the model. Use it to ask the spacing question before the full inspect, which then runs once, after the answer."" }
            } }
        }");

        private bool _spacingOnly;

        public void Prepare(JObject input, UnifiedAnalysisResponse context)
        {
            _resultJson = "{}";
            // A null input, a missing key, or a null or false value all leave the handler in
            // full-inspect mode.
            _spacingOnly = input is not null && (bool?)input["spacing_only"] == true;
        }
        public string GetResultJson() => _resultJson;
        public Task WaitAsync(CancellationToken ct) => _done.WaitAsync(ct);

        public string GetName() => "BrasaVan AI: Inspect Structural Geometry";

        public void Execute(UIApplication uiapp)
        {
            try
            {
                var doc = uiapp.ActiveUIDocument?.Document;
                // With no document the result is an error, and in spacing mode the model is never
                // read.
                _resultJson = doc == null ? Err("No active Revit document.") : _spacingOnly ? Spacing(doc) : Inspect(doc);
            }
            catch (Exception ex) { _resultJson = Err(ex.Message); }
            finally { _done.Release(); }
        }

        /// <summary>
        /// The two answers needed before <c>layout_mode: custom</c> can run, without reading the model: whether the
        /// user has already set the spacing this session, and the values to suggest when they have not.
        /// </summary>
        private static string Spacing(Document doc)
        {
            // This is the same cache key expression the layout handler uses, so spacing state set
            // in one handler is visible to the other.
            var cache = AnalysisSessionCache.ForDocument(doc.PathName ?? "Unsaved");
            // No requested values are passed, so the pair reflects only what Resolve derives from
            // the cache.
            var (suggestedMin, suggestedMax) = ColumnSpacingConfig.Resolve(cache, (null, null));
            var set = ColumnSpacingConfig.SetByUser(cache);
            return JsonConvert.SerializeObject(new
            {
                success = true,
                spacing_only = true,
                suggested_min_m = suggestedMin,
                suggested_max_m = suggestedMax,
                already_set_this_session = set,
                instruction = set ? "The user already set the column spacing in this session: no question — call inspect_structural_geometry now and carry on."
                                  : "Ask the user now, in one short question in their language, for the minimum and maximum column spacing"
                                    + (suggestedMin > 0 && suggestedMax > 0 ? $" (suggest {suggestedMin:0.###} m and {suggestedMax:0.###} m)" : "")
                                    + ", and stop — the full inspect_structural_geometry comes after their answer."
            });
        }

        /// <summary>
        /// Sources are resolved first, and every reader after that takes them together with the
        /// shared notes list. Any reader can therefore add notes about approximated or truncated
        /// data, and those notes end up in the result or in the no-geometry message.
        /// </summary>
        private static string Inspect(Document doc)
        {
            var notes = new List<string>();
            var sources = StructuralGeometryReader.Sources(doc, notes);
            var walls = StructuralGeometryReader.Walls(sources, notes);
            var floors = StructuralGeometryReader.Floors(sources, notes);
            var columns = StructuralGeometryReader.Columns(sources, notes);
            // Levels are read from the host document alone, not from the linked sources.
            var levels = StructuralGeometryReader.Levels(doc);
            var rooms = StructuralGeometryReader.Rooms(sources, notes);
            var openings = StructuralGeometryReader.Openings(sources, notes);
            var stairs = StructuralGeometryReader.Stairs(sources, notes);
            // The bounds come only from walls and floors, so columns, rooms, openings and stairs
            // do not widen them.
            var bounds = StructuralGeometryReader.Bounds(walls, floors);

            // Rooms, openings or stairs alone do not count as geometry, and at least one wall,
            // floor or column is needed to go on.
            if (walls.Count == 0 && floors.Count == 0 && columns.Count == 0)
                return Err(NoGeometryMessage(sources, notes));

            // The user's column spacing, surfaced so the model designs the layout against it instead of guessing a
            // count of columns.
            var spacingCache = AnalysisSessionCache.ForDocument(doc.PathName ?? "Unsaved");
            // The preferred spacing is resolved with no request values, the same way the
            // spacing-only mode does it.
            var (preferredMin, preferredMax) = ColumnSpacingConfig.Resolve(spacingCache, (null, null));

            // Readiness is computed only after the geometry check passes, so a model with no
            // readable geometry never builds a snapshot for it.
            var (readiness, readinessReference) = Readiness(doc);

            // The summary counts are taken from the same lists that are serialised below, so they
            // always match the arrays.
            return JsonConvert.SerializeObject(new
            {
                success = true,
                readiness,
                readiness_reference = readinessReference,
                units = "metres; X=east, Y=north, Z=up; values exact to 0.1 mm",
                sources = sources.Select(s => s.Name).ToList(),
                design_constraints = StructuralDesignBrief.Constraints(preferredMin, preferredMax, ColumnSpacingConfig.SetByUser(spacingCache)),
                notes,
                system_evidence = StructuralDesignBrief.SystemEvidence(walls, columns),
                walls_not_covered_by_floor = StructuralGeometryReader.WallsNotCoveredByFloor(doc),
                summary = new { walls = walls.Count, floors = floors.Count, columns = columns.Count,
                                levels = levels.Count, rooms = rooms.Count, openings = openings.Count, stairs = stairs.Count },
                bounds,
                walls, floors, columns, levels, rooms, openings, stairs
            });
        }

        /// <summary>
        /// What in the model changes the structural result, read so the facts do not depend on the chat model: the agent
        /// generates anyway and mentions the warnings in its final reply. The check reads the ARCHITECTURE the result is
        /// designed against.
        /// </summary>
        private static (object readiness, string reference) Readiness(Document doc)
        {
            // Any failure here is caught, and the result carries the exception message with empty
            // findings and a null reference. A failed readiness check therefore never turns a
            // successful inspect into an error.
            try
            {
                var architecture = ModelSnapshotReader.Read(doc);
                // The recess settings come from layout options resolved from a null input, not
                // from anything in this request.
                var findings = ModelReadiness.Check(architecture, StructuralLayoutOptions.Resolve(null).Recesses)
                    .ConvertAll(f => new { f.Code, f.Severity, f.Count, f.Message });
                var structural = architecture.ForStructure();
                // The slab levels come from the structural view of the snapshot, while
                // architecture_levels_m lists every level from that same view.
                var levels = structural.SlabLevels();
                // The architecture levels are rounded to three decimals, so 3.04999 is sent as
                // 3.05. The second item in the tuple is the reference returned by saving the
                // snapshot, and the result exposes it as readiness_reference.
                return (new
                {
                    instruction = "What in the model changes the structural result, read before generating. Generate anyway "
                                  + "— never stop to ask — and mention the WARNINGS in one or two short, plain lines in "
                                  + "their language in your FINAL reply, not now (tool rounds are silent). INFO items "
                                  + "need no mention unless asked.",
                    findings,
                    architecture_levels_m = structural.Levels.Select(z => Math.Round(z, 3)).ToList(),
                    slab_levels_m = levels,
                    slab_levels_note = "The levels that have a structural floor or roof (site, landscape and finish floors "
                                       + "left out), the ground floor included — it is built as a slab on grade. Send "
                                       + "exactly these as slab_levels — never a level guessed from wall tops; any of "
                                       + "them left out is added by the engine anyway."
                }, ModelSnapshotReader.Save(architecture));
            }
            catch (Exception ex) { return ((object)new { instruction = "The readiness check could not run: " + ex.Message, findings = new object[0] }, null); }
        }

        /// <summary>
        /// Names EVERY source that was searched, so when nothing could be read the user can see what to check instead of
        /// being told the model has no geometry — which is false the moment there are links loaded.
        /// </summary>
        private static string NoGeometryMessage(List<StructuralGeometryReader.GeometrySource> sources, List<string> notes)
        {
            // A single source is taken to mean the host alone, with no links loaded, which adds
            // the sentence about modelling the architecture in this file. For example, one host
            // source yields "Searched: <host name>. This model has no loaded Revit links…". The
            // accumulated notes are appended at the end.
            return "No walls, floors or columns could be read, so there is no geometry to design a structural layout from. "
                 + "Searched: " + string.Join(", ", sources.Select(s => s.Name)) + ". "
                 + (sources.Count == 1 ? "This model has no loaded Revit links, so the architecture must be modelled in this file. " : "")
                 + "Check that the architectural model is open or linked and loaded, that the elements are not hidden or "
                 + "on a closed workset, and that you are in the right document. " + string.Join(" ", notes);
        }

        private static string Err(string msg) => JsonConvert.SerializeObject(new { success = false, error = msg });

        /// <summary>
        /// The semaphore allows at most one count, and Execute releases it once per run, in its
        /// finally block.
        /// </summary>
        private readonly SemaphoreSlim _done = new SemaphoreSlim(0, 1);
        private string _resultJson = "{}";
    }
}
