/*
 * Drives the five structural commands on a two-storey example frame through a RevitSession, whose
 * Extracted and Generated helpers return a session that has already run the first one or two
 * steps. Each later step reads what the earlier ones stored in the session cache: first the
 * physical model, then the analytical model, then the capacity results. Analysis results arrive
 * later than the command returns, so tests poll for them with RevitSession.Until. The last test
 * runs the steps with nothing before them and checks the failure messages each one returns.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using BrasaVan.AI.Tests;
using BrasaVan.StructuralAnalysis.Commands;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Revit.Extraction;
using Xunit;

namespace BrasaVan.StructuralAnalysis.Tests
{
    /// <summary>The five structural commands, as BrasaVan.addin registers them, on the example two-storey frame.</summary>
    public class StructuralCommandTests : IClassFixture<BackendFixture>
    {
        [Fact]
        public void ExtractPhysicalModel_PutsMembersAndPlatesInTheSessionCache()
        {
            var s = new RevitSession().Extracted();
            var model = s.Cache.PhysicalModel;

            // Six two-storey columns split at Level 1, fifteen beams; two floors and the concrete wall (the
            // non-bearing partition is left out).
            Assert.Equal(27, model.LinearMembers.Count);
            // The twelve columns are the six two-storey columns split at Level 1; with fifteen
            // beams they make 27.
            Assert.Equal(12, model.LinearMembers.Values.Count(m => m.MemberType == "column"));
            // The categories are sorted, so the check does not depend on the order of the
            // dictionary.
            Assert.Equal(new[] { "Floor", "Floor", "Wall" }, model.PlateElements.Values.Select(p => p.Category).OrderBy(c => c));
            Assert.Equal(1, model.Metadata.NonStructuralExcludedCount);
            Assert.Contains(model.Materials.Values, m => m.Class == StructuralMaterialClass.Concrete && Math.Abs(m.Density - 2500) < 1e-6);
            // The capacity database holds 30 members, a different count from the 27 linear members
            // above.
            Assert.Equal(30, s.Cache.CapacityDatabase.Members.Count);
            Assert.Null(s.Cache.LastError);
        }

        [Fact]
        public void ExtractPhysicalModel_CutsAWindowOfItsOwnWidthFromAWallAt45Degrees()
        {
            // Writes a one-wall model to a fresh temporary folder, so the extractor reads it the
            // same way as any other document file.
            var path = Path.Combine(Directory.CreateTempSubdirectory("brasavan-model").FullName, "wall-45.json");
            File.WriteAllText(path, """
                {"levels": [{"name": "Level 0", "elevation": 0}, {"name": "Level 1", "elevation": 3.5}],
                 "materials": [{"name": "Concrete", "class": "Concrete", "density": 2500}],
                 "wallTypes": [{"name": "Concrete 200mm", "layers": [{"function": "Structure", "width": 0.2, "material": "Concrete"}]}],
                 "families": [{"name": "Window", "category": "OST_Windows", "types": [{"name": "1000 x 1200mm", "openingWidth": 1.0, "openingHeight": 1.2}]}],
                 "elements": [
                  {"kind": "wall", "id": "w", "type": "Concrete 200mm", "from": [0, 0], "to": [4, 4], "base": "Level 0", "top": "Level 1", "structural": true},
                  {"kind": "instance", "type": "1000 x 1200mm", "at": [2, 2, 1.0], "level": "Level 0", "host": "w"}]}
                """);

            var model = new RevitExtractor().Extract(new Autodesk.Revit.ApplicationServices.Application().OpenDocumentFile(path));

            // Distance along the wall of the plate corners: the window's edges lie 0.5 m each side of its centre.
            var along = model.PlateElements.Values.SelectMany(p => p.Vertices).Select(v => Math.Round((v.X + v.Z) / Math.Sqrt(2), 3)).Distinct().OrderBy(u => u);
            Assert.Equal(new[] { 0, 2.328, 3.328, 5.657 }, along);
        }

        [Fact]
        public void GenerateAnalyticalModel_StoresTheSkyCivModelAndConnectivityWarnings()
        {
            var s = new RevitSession().Generated();

            // Beams snap to their level, so the steel beam framing into mid-span of the Level 2 girders
            // meets them and splits each in two.
            Assert.Equal(29, s.Cache.SkyCivModel.Members.Count);
            Assert.Equal(3, s.Cache.SkyCivModel.Plates.Count);
            Assert.NotEmpty(s.Cache.SkyCivModel.Supports);
            Assert.DoesNotContain(s.Cache.ConnectivityWarnings, w => w.Contains("disconnected"));
            // Generating leaves the cache marked as not dirty.
            Assert.False(s.Cache.IsModelDirty);
        }

        [Fact]
        public void CreateRevitAnalyticalModel_AddsAnalyticalMembersAndPanelsToTheDocument()
        {
            var s = new RevitSession().Generated();

            Assert.Equal(Result.Succeeded, s.Run<CreateRevitAnalyticalModelCommand>());

            var members = new FilteredElementCollector(s.Doc).OfClass(typeof(AnalyticalMember)).Cast<AnalyticalMember>().ToList();
            // There is one analytical member in the document for each member of the analytical
            // model.
            Assert.Equal(s.Cache.SkyCivModel.Members.Count, members.Count);
            // Both storeys are there: member ends reach 7 m (in feet).
            Assert.Contains(members, m => Math.Abs(m.GetCurve().GetEndPoint(1).Z - 7 / 0.3048) < 1e-6 || Math.Abs(m.GetCurve().GetEndPoint(0).Z - 7 / 0.3048) < 1e-6);
            Assert.Equal(3, new FilteredElementCollector(s.Doc).OfClass(typeof(AnalyticalPanel)).GetElementCount());
        }

        [Fact]
        public void RunAnalysis_KeepsTheCapacityResultsTheServiceComputed()
        {
            var s = new RevitSession().Generated();

            Assert.Equal(Result.Succeeded, s.Run<RunSkyCivAnalysisCommand>());
            // Waits until the analysis either stores an error or caches at least one result.
            RevitSession.Until(() => s.Cache.LastError != null || s.Cache.CapacityResults?.Count > 0);

            Assert.Null(s.Cache.LastError);
            // There is one capacity result per analytical member, so split segments each get their
            // own result.
            Assert.Equal(s.Cache.SkyCivModel.Members.Count, s.Cache.CapacityResults.Count);
            // Each result must have a positive combined ratio and point back to an element that is
            // still in the document.
            Assert.All(s.Cache.CapacityResults.Values, r => Assert.True(r.CombinedRatio > 0 && s.Doc.GetElement(new ElementId(r.RevitElementId)) != null));
            Assert.Equal(3, s.Cache.PlateCapacityResults.Count);
            Assert.Equal("stable", s.Cache.Stability.Status);
        }

        [Fact]
        public void RunAnalysis_KeepsTheReliabilityOfAnAssumedSection_AndItsReasonTagsTheRow()
        {
            var s = new RevitSession().Generated();
            // One section loses its properties, so the service has to assume one for the members on it.
            var section = s.Cache.SkyCivModel.Members.Values.First().SectionId;
            // An empty property dictionary replaces this section's data for every member that uses
            // it.
            s.Cache.SkyCivModel.Sections[section.ToString()] = new Dictionary<string, object>();

            s.Run<RunSkyCivAnalysisCommand>();
            RevitSession.Until(() => s.Cache.LastError != null || s.Cache.CapacityResults?.Count > 0);

            // Member keys are strings while result keys are ints, so the member keys are parsed
            // before they are compared.
            var onIt = s.Cache.SkyCivModel.Members.Where(m => m.Value.SectionId == section).Select(m => int.Parse(m.Key)).ToHashSet();
            // Every member on the emptied section must be reported as assumed_section, and every
            // other member as reliable.
            Assert.All(s.Cache.CapacityResults, r => Assert.Equal(onIt.Contains(r.Key) ? "assumed_section" : "reliable", r.Value.Reliability));
            var row = s.Cache.CapacityResults[onIt.First()];
            // The row's tags must include exactly one labelled assumed section, built from the
            // trace stored under the row's element id.
            var tag = Assert.Single(CalcNoteFormat.RowTags(s.Cache.CapacityTraces[row.RevitElementId], row.Reliability, row.ReliabilityReason, null, row.GoverningCheck),
                t => t.Label == "assumed section");
            Assert.Equal("warning", tag.Tone);
            Assert.Contains("span/15-deep rectangle was assumed", tag.Reason);
        }

        [Fact]
        public void VisualizeResults_ColoursElementsByTheirCapacityBand()
        {
            var s = new RevitSession().Generated();
            s.Run<RunSkyCivAnalysisCommand>();
            RevitSession.Until(() => s.Cache.LastError != null || s.Cache.CapacityResults?.Count > 0);

            Assert.Equal(Result.Succeeded, s.Run<VisualizeResultsCommand>());

            var view = s.Doc.ActiveView;
            Assert.Equal(DisplayStyle.Shading, view.DisplayStyle);
            // A column split into two segments has two results; the segment coloured last wins.
            var lastColour = s.Cache.CapacityResults.Values.GroupBy(r => r.RevitElementId)
                .ToDictionary(g => g.Key, g => CapacityColorScale.Hex(g.Last().CombinedRatio));
            foreach (var (id, hex) in lastColour)
                Assert.Equal(hex, view.GetElementOverrides(new ElementId(id)).ProjectionLineColor.ToString());
            foreach (var plate in s.Cache.PlateCapacityResults.Values)
                Assert.Equal(CapacityColorScale.Hex(plate.VonMisesRatio), view.GetElementOverrides(new ElementId(plate.RevitElementId)).SurfaceForegroundPatternColor.ToString());
        }

        [Fact]
        public void LaterSteps_RefuseToRunBeforeTheStepTheyNeed()
        {
            var s = new RevitSession();

            Assert.Equal(Result.Failed, s.Run<GenerateAnalyticalModelCommand>(out var generate));
            Assert.Equal("No physical model extracted. Run Extract first.", generate);
            Assert.Equal(Result.Failed, s.Run<CreateRevitAnalyticalModelCommand>(out var create));
            Assert.Equal("No analytical model generated. Run Generate first.", create);
            // The analysis also fails when no model has been generated; its message is not
            // checked.
            Assert.Equal(Result.Failed, s.Run<RunSkyCivAnalysisCommand>());
            Assert.Equal(Result.Failed, s.Run<VisualizeResultsCommand>(out var visualize));
            Assert.Equal("No capacity results available. Run analysis first.", visualize);
            // A failing command must leave no colour overrides in the active view.
            Assert.Empty(s.Doc.ActiveView.OverriddenElementIds);
        }
    }
}
