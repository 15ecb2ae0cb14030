/*
 * Integration tests for the Revit add-in's external-event handlers and services, run on an example
 * model opened through RevitToolsTests.OpenExample, which each test calls at its start. Each
 * handler is given its data through its SetData-style method, raised, and run within the same
 * call, so the assertions see its effects straight away. Colouring tests read back view overrides
 * and parameter tests read back bound shared parameters. The structural tests pass models and
 * results through AnalysisSessionCache, keyed by the document's path. The class is in the Revit
 * xUnit collection, so its tests run one at a time and never share the model concurrently.
 */
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using BrasaVan.Revit.Events;
using BrasaVan.Revit.Services;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Session;
using BrasaVan.StructuralAnalysis.Integrations;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Services;
using Xunit;

namespace BrasaVan.Tests
{
    /// <summary>
    /// The dashboard's external-event handlers on the stand-in's example model, behind the licence gate: each is set up
    /// as the dashboard does, raised, and run as Revit runs raised events.
    /// </summary>
    [Collection(RevitCollection.Name)]
    public class RevitHandlerTests
    {
        /// <summary>
        /// Raises the handler's event and then runs everything raised, the same two steps Revit
        /// takes. The handler has therefore finished by the time Run returns, and the data given to
        /// it just before is what it acts on.
        /// </summary>
        private static void Run(UIApplication uiApp, IExternalEventHandler handler)
        {
            ExternalEvent.Create(handler).Raise();
            ExternalEvent.RunRaised(uiApp);
        }

        private static string SharedParameterFile(Document doc)
        {
            // Points the application at a new empty shared-parameter file in a fresh temp
            // directory. Handlers that bind shared parameters then create them there and not in a
            // file already in use on the machine.
            doc.Application.SharedParametersFilename = Path.Combine(Directory.CreateTempSubdirectory("brasavan-sp").FullName, "shared.txt");
            File.WriteAllText(doc.Application.SharedParametersFilename, string.Empty);
            return doc.Application.SharedParametersFilename;
        }

        /// <summary>
        /// Returns the first framing instance of the given type name. First throws if the example
        /// has none, so a changed model fails loudly. The default type is the concrete beam.
        /// </summary>
        private static Element Beam(Document doc, string type = "300 x 500mm") =>
            new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralFraming).WhereElementIsNotElementType().First(e => e.Name == type);

        /// <summary>
        /// Returns the first instance of the category; tests use it where any element of that
        /// category will do.
        /// </summary>
        private static Element OfCategory(Document doc, BuiltInCategory category) =>
            new FilteredElementCollector(doc).OfCategory(category).WhereElementIsNotElementType().First();

        [Fact]
        public async Task Scanner_reads_the_model_into_elements_with_layers_and_quantities()
        {
            RevitToolsTests.OpenExample(out var doc);

            var elements = await new ElementScanner(doc).ScanAsync();

            // The example scans into 31 elements, 15 of them framing and 6 foundations; later
            // tests rely on those foundations by index.
            Assert.Equal(31, elements.Count);
            Assert.Equal(15, elements.Count(e => e.Category == "Structural Framing"));
            Assert.Equal(6, elements.Count(e => e.Category == "Structural Foundations"));
            var wall = elements.Single(e => e.FamilyTypeName == "Concrete 200mm");
            Assert.Equal(17.5, wall.AreaM2!.Value, 6);   // 5 m long, one storey of 3.5 m
            // Volume is 17.5 m2 × 0.2 m layer = 3.5 m3, which agrees with the single 0.2 m
            // structural layer checked next.
            Assert.Equal(3.5, wall.Volume, 6);
            var layer = Assert.Single(wall.Layers);
            Assert.Equal(("Concrete C30/37", 0.2, true), (layer.MaterialName, Math.Round(layer.ThicknessM, 6), layer.IsStructural));
            var slab = elements.First(e => e.Category == "Floors");
            // The slab's 12 m3 over 60 m2 implies a 0.2 m thickness.
            Assert.Equal((60.0, 12.0), (Math.Round(slab.AreaM2!.Value, 6), Math.Round(slab.Volume, 6)));
            var steel = elements.Single(e => e.FamilyTypeName == "IPE 300");
            // Steel members are classed as Metal and carry the S355 density of 7850.
            Assert.Equal(("Steel I-Beam", "Steel S355", "Metal", "Level 2"), (steel.FamilyName, steel.MaterialName, steel.MaterialClass, steel.Level));
            Assert.Equal(7850, steel.MaterialDensity, 6);
            // The scanned UniqueId must be the document's own, because the selection handlers look
            // elements up by it.
            Assert.Equal(doc.GetElement(new ElementId(steel.ElementId)).UniqueId, steel.UniqueId);
        }

        [Fact]
        public async Task Heatmap_colours_the_analysed_elements_by_carbon_greys_the_rest_and_clears()
        {
            var uiApp = RevitToolsTests.OpenExample(out var doc);
            var view = doc.ActiveView;
            // Foundations are left out of the analysed list so that the test can check how
            // elements outside it are shown.
            var elements = (await new ElementScanner(doc).ScanAsync()).Where(e => e.Category != "Structural Foundations").ToList();
            // Carbon is volume × 300, so the carbon ranking equals the volume ranking and the
            // extremes are known in advance.
            foreach (var e in elements) e.TotalCarbon = e.Volume * 300;

            // The handler's apply path also builds the legend, which holds WPF brushes; the colouring it runs is this.
            Assert.Equal(elements.Count, new HeatmapService(doc, view).ApplyHeatmap(elements, HeatmapType.Carbon, false));

            // Reads the surface pattern colour that the heatmap sets on an element in the active
            // view.
            Color Shown(long id) => view.GetElementOverrides(new ElementId(id)).SurfaceForegroundPatternColor;
            var most = elements.OrderBy(e => e.TotalCarbon).Last();
            var least = elements.OrderBy(e => e.TotalCarbon).First();
            // The largest and smallest carbon totals take the two ends of the scale.
            Assert.Equal("#B71C1C", Shown(most.ElementId).ToString());
            Assert.Equal("#2196F3", Shown(least.ElementId).ToString());
            var footing = OfCategory(doc, BuiltInCategory.OST_StructuralFoundation);
            // The footing is not in the list and gets the fixed "#A0A0A0" colour rather than
            // staying unchanged.
            Assert.Equal("#A0A0A0", Shown(footing.Id.Value).ToString());

            var handler = new HeatmapHandler();
            // Given data for clearing, the handler removes the colours it set: it reports the same
            // count, and the element's colour is no longer valid.
            handler.SetDataForClear(doc, view, elements);
            Run(uiApp, handler);

            Assert.Null(handler.Error);
            Assert.Equal(elements.Count, handler.ColoredCount);
            Assert.False(Shown(most.ElementId).IsValid);
        }

        [Fact]
        public void Capacity_heatmap_paints_by_fixed_bands_and_elements_without_a_ratio_grey()
        {
            RevitToolsTests.OpenExample(out var doc);
            var beam = Beam(doc);
            var column = OfCategory(doc, BuiltInCategory.OST_StructuralColumns);
            var elements = new List<ElementData>
            {
                new() { ElementId = beam.Id.Value, CapacityRatio = 2.4 },
                new() { ElementId = column.Id.Value },
            };

            // Both elements count as handled, including the column that has no ratio.
            Assert.Equal(2, new HeatmapService(doc, doc.ActiveView).ApplyHeatmap(elements, HeatmapType.CapacityUtilization, false));

            var bands = ViewFilterHeatmapService.CapacityRatioBands;
            // A ratio of 2.4 lies past every band, so it takes the last band's colour.
            Assert.Equal(bands[^1].Color.ToString(), doc.ActiveView.GetElementOverrides(beam.Id).SurfaceForegroundPatternColor.ToString());
            // The column without a ratio gets the same "#A0A0A0" as elements left out of an
            // analysis.
            Assert.Equal("#A0A0A0", doc.ActiveView.GetElementOverrides(column.Id).SurfaceForegroundPatternColor.ToString());
        }

        [Fact]
        public void Opening_a_document_clears_a_stale_heatmap_and_keeps_the_users_own_overrides()
        {
            RevitToolsTests.OpenExample(out var doc);
            var (view, beam, wall) = (doc.ActiveView, Beam(doc), OfCategory(doc, BuiltInCategory.OST_Walls));
            new HeatmapService(doc, view).ApplyHeatmap(new List<ElementData> { new() { ElementId = beam.Id.Value, CapacityRatio = 0.7 } }, HeatmapType.CapacityUtilization, false);
            // A projection-line colour set by the user on the wall, which the open handling must
            // not touch.
            using (var t = new Transaction(doc, "User override")) { t.Start(); view.SetElementOverrides(wall.Id, new OverrideGraphicSettings().SetProjectionLineColor(new Color(255, 0, 0))); t.Commit(); }

            // Revit raises DocumentOpened with the document as it was saved, overrides and all.
            var opened = Activator.CreateInstance(typeof(Autodesk.Revit.DB.Events.DocumentOpenedEventArgs), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, new object[] { doc }, null);
            // OnDocumentOpened is private and static, so it is invoked by reflection with a null
            // sender, as if Revit had raised it.
            typeof(BrasaVan.Revit.App).GetMethod("OnDocumentOpened", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.Invoke(null, new[] { null, opened });

            // The heatmap's surface colour on the beam is gone, while the wall keeps the exact
            // line colour the user set.
            Assert.False(view.GetElementOverrides(beam.Id).SurfaceForegroundPatternColor.IsValid);
            Assert.Equal("#FF0000", view.GetElementOverrides(wall.Id).ProjectionLineColor.ToString());
        }

        [Fact]
        public void Total_cost_heatmap_adds_carbon_cost_only_when_asked_and_with_nothing_analysed_changes_no_element()
        {
            RevitToolsTests.OpenExample(out var doc);
            var beam = Beam(doc);
            var wall = OfCategory(doc, BuiltInCategory.OST_Walls);
            var elements = new List<ElementData>
            {
                new() { ElementId = beam.Id.Value, TotalCost = 100, CarbonCost = 1000 },
                new() { ElementId = wall.Id.Value, TotalCost = 500, OperationalEnergyCost = 50 },
            };
            string Shown(Element e) => doc.ActiveView.GetElementOverrides(e.Id).SurfaceForegroundPatternColor.ToString();
            var service = new HeatmapService(doc, doc.ActiveView);

            // With carbon cost included, the beam's 100 + 1000 outranks the wall, so the two take
            // opposite ends of the scale.
            service.ApplyHeatmap(elements, HeatmapType.TotalCost, true);
            Assert.Equal(("#F44336", "#2E7D32"), (Shown(beam), Shown(wall)));
            // Without carbon cost, the beam's 100 falls below the wall's 500, so the colours swap.
            service.ApplyHeatmap(elements, HeatmapType.TotalCost, false);
            Assert.Equal(("#2E7D32", "#F44336"), (Shown(beam), Shown(wall)));

            // A freshly opened example has no overrides from the runs above.
            RevitToolsTests.OpenExample(out doc);
            // The element has no carbon value, so nothing is coloured and no other element is
            // greyed either: the return is 0 and no overrides remain.
            Assert.Equal(0, new HeatmapService(doc, doc.ActiveView).ApplyHeatmap(new List<ElementData> { new() { ElementId = beam.Id.Value } }, HeatmapType.Carbon, true));
            Assert.Empty(doc.ActiveView.OverriddenElementIds);
        }

        [Fact]
        public void Write_capacity_ratios_binds_the_number_parameter_and_writes_the_elements_with_a_ratio()
        {
            var uiApp = RevitToolsTests.OpenExample(out var doc);
            // A shared-parameter file is needed so the handler can bind its number parameter.
            SharedParameterFile(doc);
            var beam = Beam(doc);
            var column = OfCategory(doc, BuiltInCategory.OST_StructuralColumns);

            var handler = new WriteCapacityRatiosHandler();
            handler.SetData(doc, new List<ElementData>
            {
                new() { ElementId = beam.Id.Value, CapacityRatio = 0.72 },
                new() { ElementId = column.Id.Value },
            });
            Run(uiApp, handler);

            Assert.Null(handler.Error);
            // Only the beam has a ratio, so one element is eligible and one is written. The column
            // gets the bound parameter but no value.
            Assert.Equal((1, 1), (handler.EligibleCount, handler.WrittenCount));
            Assert.Equal(0.72, beam.LookupParameter(RevitParameterService.CapacityRatioParameterName).AsDouble());
            Assert.False(column.LookupParameter(RevitParameterService.CapacityRatioParameterName).HasValue);

            // Without any ratio nothing is bound or written, and the caller is told to run the analysis.
            handler.SetData(doc, new List<ElementData> { new() { ElementId = column.Id.Value } });
            Run(uiApp, handler);
            Assert.Contains("structural analysis", handler.Error.Message);
        }

        [Fact]
        public void Select_mapping_elements_selects_and_shows_in_the_model()
        {
            var uiApp = RevitToolsTests.OpenExample(out var doc);
            var uidoc = uiApp.ActiveUIDocument;
            var beam = Beam(doc);
            var wall = OfCategory(doc, BuiltInCategory.OST_Walls);

            var handler = new SelectMappingElementsHandler();
            // SetData selects the given elements; unlike the show runs, it reports no outcome.
            handler.SetData(uidoc, new long[] { beam.Id.Value, wall.Id.Value });
            Run(uiApp, handler);
            Assert.Equal(new[] { beam.Id, wall.Id }, uidoc.Selection.GetElementIds());

            var outcomes = new List<ShowInModelOutcome>();
            // The show run replaces the selection with the wall alone and zooms the single open
            // view. Each show run adds one outcome through the callback.
            handler.SetShowData(uidoc, new long[] { wall.Id.Value }, outcomes.Add);
            Run(uiApp, handler);
            Assert.Equal(new[] { wall.Id }, uidoc.Selection.GetElementIds());
            Assert.NotNull(uidoc.GetOpenUIViews().Single().Zoom);

            // An element deleted since the list was built is reported as such.
            using (var t = new Transaction(doc, "Delete beam")) { t.Start(); doc.Delete(beam.Id); t.Commit(); }
            // The beam was deleted after its id was taken, so this run reports Deleted.
            handler.SetShowData(uidoc, new long[] { beam.Id.Value }, outcomes.Add);
            Run(uiApp, handler);
            // An empty id list clears the selection and reports Cleared.
            handler.SetShowData(uidoc, Array.Empty<long>(), outcomes.Add);
            Run(uiApp, handler);

            Assert.Equal(new[] { ShowInModelOutcome.Shown, ShowInModelOutcome.Deleted, ShowInModelOutcome.Cleared }, outcomes);
            Assert.Empty(uidoc.Selection.GetElementIds());
        }

        [Fact]
        public void Color_by_instance_material_isolates_those_elements_and_the_next_run_restores_the_view()
        {
            var uiApp = RevitToolsTests.OpenExample(out var doc);
            var beam = Beam(doc);
            var elements = new List<ElementData>
            {
                new() { ElementId = beam.Id.Value, InstanceMaterialName = "Steel S355" },
                new() { ElementId = OfCategory(doc, BuiltInCategory.OST_Walls).Id.Value },
            };

            var handler = new ColorByInstanceMaterialHandler();
            // Only the beam carries an instance material, so only the beam is temporarily
            // isolated.
            handler.SetData(doc, doc.ActiveView, elements);
            Run(uiApp, handler);
            Assert.Null(handler.Error);
            Assert.Equal(new[] { beam.Id }, doc.ActiveView.TemporarilyIsolated);

            // Running again with the same data undoes the isolation, so the handler works as a
            // toggle on the view.
            handler.SetData(doc, doc.ActiveView, elements);
            Run(uiApp, handler);
            Assert.Null(doc.ActiveView.TemporarilyIsolated);
        }

        [Fact]
        public void Apply_carbon_mappings_writes_the_record_and_its_factor_per_m3_onto_the_mapped_types()
        {
            var uiApp = RevitToolsTests.OpenExample(out var doc);
            // A shared-parameter file is needed to bind the mapping name and factor parameters on
            // the types.
            SharedParameterFile(doc);
            var wall = OfCategory(doc, BuiltInCategory.OST_Walls);
            var beam = (FamilyInstance)Beam(doc, "IPE 300");
            // Mappings are keyed by family and type as the scanner names them: a system family by its category.
            var mappings = new List<CarbonMaterialMapping>
            {
                new() { FamilyName = "Walls", FamilyTypeName = doc.GetElement(wall.GetTypeId()).Name, MaterialDataName = "Concrete C30/37 EPD", DatabaseSource = "ICE", EmbodiedCarbonKgCo2eM3 = 300 },
                new() { FamilyName = "Steel I-Beam", FamilyTypeName = "IPE 300", MaterialDataName = "Steel section", EmbodiedCarbonKgCo2eM3 = 1.5, CarbonUnit = "kgCO2e/kg", Density = 7850 },
                new() { FamilyName = "Concrete-Rectangular Beam", FamilyTypeName = "300 x 500mm", MaterialDataName = "Unknown", EmbodiedCarbonKgCo2eM3 = 2, CarbonUnit = "kgCO2e/kg", MaterialClass = "Mystery" },
            };

            var handler = new ApplyEciMappingsHandler();
            (int Written, Exception Error)? done = null;
            // Completed receives the number of types written and any exception once the handler
            // finishes.
            handler.Completed = (n, ex) => done = (n, ex);
            handler.SetData(doc, mappings);
            Run(uiApp, handler);

            // All three types are written, including the one whose factor could not be converted,
            // which is counted separately as without carbon.
            Assert.Equal((3, (Exception)null), done);
            Assert.Equal(1, handler.WithoutCarbonCount);
            var wallType = doc.GetElement(wall.GetTypeId());
            // With a database source, the written name is the record followed by the source in
            // parentheses.
            Assert.Equal("Concrete C30/37 EPD (ICE)", wallType.LookupParameter(ApplyEciMappingsHandler.MappingParameterName).AsString());
            Assert.Equal(300, wallType.LookupParameter(ApplyEciMappingsHandler.EciParameterName).AsDouble());
            // With no source, the record name is written alone.
            Assert.Equal("Steel section", beam.Symbol.LookupParameter(ApplyEciMappingsHandler.MappingParameterName).AsString());
            // A per-kg factor is turned into per m3: 1.5 kgCO2e/kg × 7850 kg/m3 = 11775.
            Assert.Equal(1.5 * 7850, beam.Symbol.LookupParameter(ApplyEciMappingsHandler.EciParameterName).AsDouble(), 6);
        }

        [Fact]
        public void Apply_instance_overrides_writes_the_override_onto_the_elements_carrying_that_instance_material()
        {
            var uiApp = RevitToolsTests.OpenExample(out var doc);
            SharedParameterFile(doc);
            var beams = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralFraming).WhereElementIsNotElementType()
                .Where(e => e.Name == "300 x 500mm").Take(2).ToList();
            var overrides = new InstanceMaterialOverrideService(Path.Combine(Directory.CreateTempSubdirectory("brasavan-ov").FullName, "ov.json"));
            // The override is keyed by family, type and instance material, so it applies only to
            // elements carrying C50/60.
            overrides.UpsertOverride(new InstanceMaterialOverride
            {
                FamilyName = "Concrete-Rectangular Beam", FamilyTypeName = "300 x 500mm", InstanceMaterialName = "Concrete C50/60",
                MaterialDataName = "C50/60 ready-mix", DatabaseSource = "EPD Norge", EmbodiedCarbonKgCo2eM3 = 410,
            });
            var elements = beams.Select((b, i) => new ElementData
            {
                ElementId = b.Id.Value, FamilyName = "Concrete-Rectangular Beam", FamilyTypeName = "300 x 500mm",
                InstanceMaterialName = i == 0 ? "Concrete C50/60" : "Concrete C30/37",
            }).ToList();

            var handler = new ApplyInstanceOverridesHandler();
            (int Written, Exception Error)? done = null;
            handler.Completed = (n, ex) => done = (n, ex);
            handler.SetData(doc, elements, overrides);
            Run(uiApp, handler);

            // Only the first beam carries C50/60, so one element is written and the second beam's
            // parameter stays without a value.
            Assert.Equal((1, (Exception)null), done);
            Assert.Equal("C50/60 ready-mix (EPD Norge)", beams[0].LookupParameter(ApplyInstanceOverridesHandler.OverrideParameterName).AsString());
            Assert.Equal(410, beams[0].LookupParameter(ApplyInstanceOverridesHandler.EciParameterName).AsDouble());
            Assert.False(beams[1].LookupParameter(ApplyInstanceOverridesHandler.OverrideParameterName).HasValue);
        }

        private static async Task<StrExtractHandler> Extract(UIApplication uiApp)
        {
            // Prepare must come before Run, since it sets up the task that WaitAsync returns.
            var handler = new StrExtractHandler();
            handler.Prepare();
            Run(uiApp, handler);
            // Extraction completes asynchronously. The 30-second timeout makes a hung extraction
            // fail with a TimeoutException instead of blocking the test run.
            await handler.WaitAsync().WaitAsync(TimeSpan.FromSeconds(30));
            return handler;
        }

        [Fact]
        public async Task Structural_extract_caches_the_model_and_its_capacity_database()
        {
            var uiApp = RevitToolsTests.OpenExample(out var doc);

            var handler = await Extract(uiApp);

            Assert.Null(handler.Error);
            // The extraction stores its result in the session cache for this document's path,
            // which is where later structural steps read it.
            var cache = AnalysisSessionCache.ForDocument(doc.PathName);
            Assert.Equal(cache.PhysicalModel.LinearMembers.Count, handler.MemberCount);
            Assert.Equal(3, handler.PlateCount);
            // One element is left out as non-structural. The model is marked dirty, so the
            // analysis has to run again on it.
            Assert.Equal(1, handler.NonStructuralExcludedCount);
            Assert.True(cache.IsModelDirty);
            // The capacity database holds one entry per extracted member and per plate.
            Assert.Equal(handler.MemberCount + handler.PlateCount, cache.CapacityDatabase.Members.Count);
            Assert.Contains(cache.CapacityDatabase.Materials.Values, m => m.Name == "Steel S355");
        }

        [Fact]
        public void Structural_visualize_colours_members_by_band_and_leaves_foundations_and_unreliable_results_out()
        {
            var uiApp = RevitToolsTests.OpenExample(out var doc);
            var beam = Beam(doc);
            var column = OfCategory(doc, BuiltInCategory.OST_StructuralColumns);
            var steel = Beam(doc, "IPE 300");
            var footing = OfCategory(doc, BuiltInCategory.OST_StructuralFoundation);
            var cache = AnalysisSessionCache.ForDocument(doc.PathName);
            // The keys are only result ids. Each result points at an element through
            // RevitElementId, and that link is what the handler colours by.
            cache.CapacityResults = new Dictionary<int, MemberCapacityResult>
            {
                [1] = new() { RevitElementId = beam.Id.Value, CombinedRatio = 0.7 },
                [2] = new() { RevitElementId = column.Id.Value, CombinedRatio = 1.3 },
                [3] = new() { RevitElementId = steel.Id.Value, CombinedRatio = 0.2, Reliability = "unreliable" },
                [4] = new() { RevitElementId = footing.Id.Value, CombinedRatio = 0.4 },
            };
            // An empty plate dictionary, so only member results are drawn.
            cache.PlateCapacityResults = new Dictionary<int, PlateCapacityResult>();

            var handler = new StrVisualizeHandler();
            handler.SetData(doc, doc.ActiveView);
            Run(uiApp, handler);

            Assert.Null(handler.Error);
            // The handler finishes within Run, so its task has already completed successfully.
            Assert.True(handler.WaitAsync().IsCompletedSuccessfully);
            // Only the beam and the column count. The unreliable steel result and the footing are
            // not included in MemberCount.
            Assert.Equal(2, handler.MemberCount);
            Color Shown(Element e) => doc.ActiveView.GetElementOverrides(e.Id).ProjectionLineColor;
            Assert.Equal(CapacityColorScale.Hex(0.7), Shown(beam).ToString());
            Assert.Equal(CapacityColorScale.Hex(1.3), Shown(column).ToString());
            // An unreliable result gets the "#A0A0A0" line colour instead of its band colour.
            Assert.Equal("#A0A0A0", Shown(steel).ToString());
            // The foundation gets no override at all, although it has a ratio.
            Assert.False(Shown(footing).IsValid);
        }

        [Fact]
        public void Structural_visualize_with_a_band_filter_and_no_plate_results_leaves_foundations_and_unreliable_results_out()
        {
            var uiApp = RevitToolsTests.OpenExample(out var doc);
            var beam = Beam(doc);
            var steel = Beam(doc, "IPE 300");
            var footing = OfCategory(doc, BuiltInCategory.OST_StructuralFoundation);
            var cache = AnalysisSessionCache.ForDocument(doc.PathName);
            cache.CapacityResults = new Dictionary<int, MemberCapacityResult>
            {
                [1] = new() { RevitElementId = beam.Id.Value, CombinedRatio = 0.7 },
                [2] = new() { RevitElementId = steel.Id.Value, CombinedRatio = 0.2, Reliability = "unreliable" },
                [3] = new() { RevitElementId = footing.Id.Value, CombinedRatio = 0.4 },
            };
            // A null plate dictionary must be handled the same way as an empty one.
            cache.PlateCapacityResults = null;

            // With this band filter, the 0.7 beam is not counted, so no member is coloured.
            var handler = new StrVisualizeHandler { GradeFilter = "Underutilised" };
            handler.SetData(doc, doc.ActiveView);
            Run(uiApp, handler);

            Assert.Null(handler.Error);
            Assert.Equal(0, handler.MemberCount);
            Color Shown(Element e) => doc.ActiveView.GetElementOverrides(e.Id).ProjectionLineColor;
            // The filter leaves the unreliable result greyed and the footing untouched, as without
            // a filter.
            Assert.Equal("#A0A0A0", Shown(steel).ToString());
            Assert.False(Shown(footing).IsValid);
        }

        [Fact]
        public async Task Structural_create_analytical_model_writes_the_generated_model_into_the_document()
        {
            var uiApp = RevitToolsTests.OpenExample(out var doc);
            // Extraction fills the physical model, which the generator then converts into the
            // model the handler writes.
            await Extract(uiApp);
            var cache = AnalysisSessionCache.ForDocument(doc.PathName);
            cache.SkyCivModel = new AnalyticalGenerator().TransformPhysicalToSkyCiv(cache.PhysicalModel);

            var handler = new StrCreateAmHandler();
            handler.SetData(doc);
            Run(uiApp, handler);
            await handler.WaitAsync();

            Assert.Null(handler.Error);
            // One analytical member is created per generated member, and 3 panels, matching the 3
            // plates from extraction.
            Assert.Equal(cache.SkyCivModel.Members.Count, new FilteredElementCollector(doc).OfClass(typeof(AnalyticalMember)).GetElementCount());
            Assert.Equal(3, new FilteredElementCollector(doc).OfClass(typeof(AnalyticalPanel)).GetElementCount());
        }

        [Fact]
        public void Structural_steps_without_their_input_report_it_and_complete()
        {
            var uiApp = RevitToolsTests.OpenExample(out var doc);

            // No extraction or analysis is run first, so each step finds its input missing in the
            // session cache.
            var create = new StrCreateAmHandler();
            create.SetData(doc);
            Run(uiApp, create);
            var visualize = new StrVisualizeHandler();
            visualize.SetData(doc, doc.ActiveView);
            Run(uiApp, visualize);

            Assert.Equal("No structural model available.", create.Error.Message);
            Assert.Equal("No capacity results to visualize.", visualize.Error.Message);
            // Both steps complete their tasks with false rather than leaving them pending, so a
            // caller awaiting them is not stuck.
            Assert.False(((Task<bool>)create.WaitAsync()).Result || ((Task<bool>)visualize.WaitAsync()).Result);
        }

        [Fact]
        public async Task Live_mode_recalculates_once_after_a_burst_of_model_changes_and_ignores_its_own()
        {
            var uiApp = RevitToolsTests.OpenExample(out var doc);
            using var live = new LiveSSDHandler();
            // Subscribes through a controlled application built around the running one, so the
            // handler receives the document-changed events from the edits below.
            live.Subscribe(new UIControlledApplication(new ControlledApplication(uiApp.Application)));
            int recalcs = 0, materialNotices = 0;
            live.RecalculateCallback = () => recalcs++;
            live.ModelMaterialsChanged += () => materialNotices++;
            live.IsLiveModeEnabled = true;
            var footings = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralFoundation).WhereElementIsNotElementType().ToElementIds().ToList();

            void Delete(string name, ElementId id)
            {
                using var t = new Transaction(doc, name);
                t.Start();
                doc.Delete(id);
                t.Commit();
            }

            // The add-in's own edit: after three quiet windows nothing has been raised.
            Delete("BrasaVan: Apply design", footings[0]);
            await Task.Delay(LiveSSDHandler.QuietWindow * 3);
            Assert.Empty(ExternalEvent.RunRaised(uiApp));

            Delete("Delete footing", footings[1]);
            Delete("Delete footing", footings[2]);
            Delete("Delete footing", footings[3]);
            // Three quick deletions raise nothing at once. The recalculation waits for a quiet
            // window after the last change.
            Assert.Empty(ExternalEvent.RunRaised(uiApp));
            await Task.Delay(LiveSSDHandler.QuietWindow * 3);
            // After the burst, exactly one raised event runs, and it is this handler's, giving one
            // recalculation and no material notice.
            Assert.Equal(new[] { live.GetName() }, ExternalEvent.RunRaised(uiApp));
            Assert.Equal((1, 0), (recalcs, materialNotices));

            // A material change is reported whether or not live mode is on.
            live.IsLiveModeEnabled = false;
            var type = doc.GetElement(doc.GetElement(footings[4]).GetTypeId());
            // Renaming a footing's type counts as a material change. With live mode off, no
            // recalculation is raised, but the notice still fires once.
            using (var t = new Transaction(doc, "Rename type")) { t.Start(); type.Name = "Pad 1"; t.Commit(); }
            await Task.Delay(LiveSSDHandler.QuietWindow * 3);
            Assert.Empty(ExternalEvent.RunRaised(uiApp));
            Assert.Equal((1, 1), (recalcs, materialNotices));
        }

        [Fact]
        public void Select_by_unique_id_selects_the_matching_elements_whatever_their_case()
        {
            var uiApp = RevitToolsTests.OpenExample(out var doc);
            var beam = Beam(doc);
            var wall = OfCategory(doc, BuiltInCategory.OST_Walls);

            var handler = new SelectByUniqueIdHandler();
            // The targets are the beam's id in upper case, the wall's id as stored, a blank entry
            // and an unknown id. Only the first two match an element.
            handler.SetTargets(new[] { beam.UniqueId.ToUpperInvariant(), wall.UniqueId, " ", "no-such-id" });
            Run(uiApp, handler);

            // Both id lists are sorted first, since the test checks which elements are selected,
            // not the order.
            Assert.Equal(new[] { beam.Id, wall.Id }.OrderBy(i => i.Value), uiApp.ActiveUIDocument.Selection.GetElementIds().OrderBy(i => i.Value));
        }
    }
}
