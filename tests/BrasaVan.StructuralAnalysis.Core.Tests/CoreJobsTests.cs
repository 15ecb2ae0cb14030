/*
 * Checks the structural core on a two-storey test building: layout generation and validation,
 * building the analytical model from a layout proposal, editing and parsing member input, healing
 * and checking analytical geometry, merging coplanar slabs, readiness findings, system ranking and
 * config loading. Most tests start from LayoutGenerator with the (4.0, 7.0) pair and the
 * solid_slab system, so one kind of layout feeds several checks. The only shared state the tests
 * touch is the process-wide culture, which one test changes and restores, and the config file that
 * ConfigLoader writes.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Config;
using BrasaVan.StructuralAnalysis.Core.Geometry;
using BrasaVan.StructuralAnalysis.Core.Layout;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Systems;
using BrasaVan.StructuralAnalysis.Core.Validation;
using BrasaVan.StructuralAnalysis.Integrations;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrasaVan.StructuralAnalysis.Core.Tests;

public class CoreJobsTests
{
    [Fact]
    public void LayoutGeneration_PlacesColumnsBeamsSlabsAndFoundations()
    {
        // Generate returns both the placed members and the engine that validates them, so later
        // tests can validate altered member lists against the same rules.
        var result = LayoutGenerator.Generate(TestBuilding.TwoStoreys(), (4.0, 7.0), "solid_slab");

        var byType = result.Members.GroupBy(m => m.Type).ToDictionary(g => g.Key, g => g.ToList());
        Assert.All(new[] { PlacedMemberType.Column, PlacedMemberType.Beam, PlacedMemberType.Slab, PlacedMemberType.Foundation },
            t => Assert.True(byType.ContainsKey(t), t + " missing"));
        // Every column start must lie between -0.5 and 12.5 along X.
        Assert.All(byType[PlacedMemberType.Column], c => Assert.InRange(c.Start!.X, -0.5, 12.5));
        // At least one slab must sit at exactly 3.0; the comparison is exact equality, not within
        // a tolerance.
        Assert.Contains(byType[PlacedMemberType.Slab], s => s.ElevationZ == 3.0);
    }

    [Fact]
    public void LayoutValidation_FlagsABeamNothingCarries()
    {
        var result = LayoutGenerator.Generate(TestBuilding.TwoStoreys(), (4.0, 7.0), "solid_slab");
        var members = result.Members.ToList();
        // A 2 m beam at height 4.5, from x 2 to 4 along y 3; the test expects neither end to rest
        // on a member of the generated layout.
        members.Add(new PlacedMember { Type = PlacedMemberType.Beam, Tag = "LOOSE", Start = new Vec3(2, 3, 4.5), End = new Vec3(4, 3, 4.5), Reason = "test" });

        var found = result.Engine.Validate(members);

        Assert.Contains(found, v => v.Code == "unsupported_beam_end" && v.Member == "LOOSE" && v.Severity == "error");
        // The generated layout on its own must raise no such error, so the finding above comes
        // from LOOSE.
        Assert.DoesNotContain(result.Engine.Validate(result.Members), v => v.Code == "unsupported_beam_end");
    }

    [Fact]
    public void AnalyticalModel_IsBuiltFromTheLayoutsPhysicalModel()
    {
        var proposal = LayoutGenerator.Propose(TestBuilding.TwoStoreys(), (4.0, 7.0), "solid_slab");
        var physical = LayoutPhysicalModel.From(proposal, yUp: true);

        var skyCiv = new AnalyticalGenerator().TransformPhysicalToSkyCiv(physical);

        Assert.NotEmpty(skyCiv.Nodes);
        Assert.NotEmpty(skyCiv.Members);
        Assert.NotEmpty(skyCiv.Plates!);
        Assert.NotEmpty(skyCiv.Supports);
        Assert.NotEmpty(skyCiv.Sections);
        Assert.NotEmpty(skyCiv.Materials);
        // Each member's end node ids, turned into strings, must be keys of Nodes, so no member
        // refers to a node that was never created.
        Assert.All(skyCiv.Members.Values, m => Assert.True(skyCiv.Nodes.ContainsKey(m.NodeA.ToString()) && skyCiv.Nodes.ContainsKey(m.NodeB.ToString())));
    }

    [Fact]
    public void AnalyticalModel_KeepsEachBeamOfASharedTagOnItsOwnLine()
    {
        // Both beams share the tag B1 but sit on different storeys and lines; if linear members
        // were keyed by tag alone, one beam would replace the other.
        LayoutProposal.ProposedMember Beam(double y, double z) => new()
            { Type = "beam", Tag = "B1", Start = new Vec3(0, y, z), End = new Vec3(5, y, z), WidthM = 0.3, DepthM = 0.5 };
        var proposal = new LayoutProposal();
        proposal.Storeys.Add(new LayoutProposal.Storey { LevelZ = 3, Members = { Beam(0, 3) } });
        proposal.Storeys.Add(new LayoutProposal.Storey { LevelZ = 6, Members = { Beam(4, 6) } });

        // With yUp false the proposal's height stays in Z, which the assert on StartPoint.Z == 6
        // relies on.
        var physical = LayoutPhysicalModel.From(proposal, yUp: false);

        Assert.Contains(physical.LinearMembers.Values, l => l.StartPoint.Y == 4 && l.EndPoint.Y == 4 && l.StartPoint.Z == 6);
    }

    [Fact]
    public void LayoutEdit_MovesASlabToItsNewLevel()
    {
        var slab = new PlacedMember { Type = PlacedMemberType.Slab, Tag = "S1", ElevationZ = 3, ThicknessM = 0.2, Reason = "floor" };

        // A move edit is a list of [tag, elevation] pairs; here S1 goes from 3 to 3.2, and the out
        // value is discarded.
        var edited = MemberInput.ApplyEdits(new[] { slab }, JObject.Parse("{\"edits\": {\"move\": [[\"S1\", 3.2]]}}"), new List<string>(), out _);

        Assert.Equal(3.2, edited.Single(m => m.Tag == "S1").ElevationZ);
    }

    [Fact]
    public void LayoutInput_ReadsDecimalsAlikeUnderACommaCulture()
    {
        var culture = CultureInfo.CurrentCulture;
        // Under de-DE the comma is the decimal separator and the dot groups thousands, so reading
        // "1.5" through the current culture would give 15.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            // One column given as four numbers; its first number must become Start.X.
            var members = MemberInput.ParseInput(JObject.Parse("{\"columns\": [[1.5, 2, 0, 3]]}"), out _);

            Assert.Equal(1.5, members[0].Start!.X);
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public void GeometryHealer_JoinsAFrameLeftOpenByAFewMillimetres()
    {
        var model = new SkyCivModel();
        model.Nodes["1"] = new SkyCivNode { X = 0, Y = 0, Z = 0 };
        model.Nodes["2"] = new SkyCivNode { X = 0, Y = 3, Z = 0 };
        model.Nodes["3"] = new SkyCivNode { X = 0.01, Y = 3, Z = 0 };   // the beam starts 10 mm off the column top
        model.Nodes["4"] = new SkyCivNode { X = 5, Y = 3, Z = 0 };
        model.Members["1"] = new SkyCivMember { NodeA = 1, NodeB = 2 };
        model.Members["2"] = new SkyCivMember { NodeA = 3, NodeB = 4 };

        // With the default tolerances, node 3 must merge into node 2. That joins the two members
        // into one component and leaves three nodes.
        var report = new GeometryHealer().Heal(model, HealingTolerances.Default, "test");

        Assert.Equal(2, report.ConnectedComponentsBefore);
        Assert.Equal(1, report.ConnectedComponentsAfter);
        Assert.Equal(3, model.Nodes.Count);
    }

    [Fact]
    public void AnalyticalModel_GivesATimberFrameWithoutDensityTheTimberDensity()
    {
        var physical = LayoutPhysicalModel.From(LayoutGenerator.Propose(TestBuilding.TwoStoreys(), (4.0, 7.0), "solid_slab"), yUp: true);
        // Every material becomes wood with zero density, so the generator has to supply a density
        // itself.
        foreach (var material in physical.Materials.Values) { material.Class = "wood"; material.Density = 0; }

        var skyCiv = new AnalyticalGenerator().TransformPhysicalToSkyCiv(physical);

        // 500 is the density each wood material without one must receive.
        Assert.All(skyCiv.Materials.Values, m => Assert.Equal(500, m.Density));
    }

    [Fact]
    public void GeometryRepairLog_LabelsTheBinsWithTheEdgesMeasured()
    {
        var log = new GeometryRepairLog();
        // The nearest-neighbour distances are 0.2, 0.2 and 4.8 m, binned at 0.5 and 1.0 m; that
        // gives two below 500 mm, none between 500 and 1000 mm, and one at 1000 mm or more.
        log.MeasureNearestNeighbours(new List<(double, double, double)> { (0, 0, 0), (0.2, 0, 0), (5, 0, 0) }, new[] { 0.5, 1.0 });

        Assert.EndsWith("(mm): <500:2 <1000:0 >=1000:1", log.Format());
    }

    [Fact]
    public void CoplanarPlateMerger_KeepsTheSlopeOfTwoAbuttingSlopedSlabs()
    {
        // Two 4 m x 5 m slabs side by side at 3 m, falling 2 % along X.
        Point3D P(double x, double z) => new Point3D(x, 3 - 0.02 * x, z);
        // Here Y is the height and each vertex sits at 3 − 0.02·x, so both plates lie on one plane
        // and meet along x = 4.
        var plates = new Dictionary<string, PlateElement>
        {
            ["1"] = new PlateElement { Id = "1", Thickness = 0.2, Vertices = new List<Point3D> { P(0, 0), P(4, 0), P(4, 5), P(0, 5) } },
            ["2"] = new PlateElement { Id = "2", Thickness = 0.2, Vertices = new List<Point3D> { P(4, 0), P(8, 0), P(8, 5), P(4, 5) } },
        };

        var merged = Assert.Single(CoplanarPlateMerger.Merge(plates).Plates.Values);

        // The merged plate must span 8 m along X, and every vertex must stay on the slope; at x =
        // 8, Y must be 3 − 0.16 = 2.84, to 6 decimals.
        Assert.Equal(8, merged.Vertices.Max(v => v.X) - merged.Vertices.Min(v => v.X), 6);
        Assert.All(merged.Vertices, v => Assert.Equal(3 - 0.02 * v.X, v.Y, 6));
    }

    [Fact]
    public void CoplanarPlateMerger_LeavesSlabsOnDifferentLevelsApart()
    {
        // A basement slab 3 m below ground beside a floor slab 3 m above it.
        var plates = new Dictionary<string, PlateElement>
        {
            ["1"] = new PlateElement { Id = "1", Thickness = 0.2, Vertices = new List<Point3D> { new(0, -3, 0), new(4, -3, 0), new(4, -3, 5), new(0, -3, 5) } },
            ["2"] = new PlateElement { Id = "2", Thickness = 0.2, Vertices = new List<Point3D> { new(4, 3, 0), new(8, 3, 0), new(8, 3, 5), new(4, 3, 5) } },
        };

        // Both slabs are flat, but they lie 6 m apart in Y, so neither merges with the other.
        var result = CoplanarPlateMerger.Merge(plates);

        Assert.Equal(0, result.MergedAwayCount);
        Assert.Equal(2, result.Plates.Count);
    }

    [Fact]
    public void DirtyGeometryDetector_WalksAFinelyMeshedBeamLine()
    {
        // One beam line cut into 100 000 short members.
        var model = new SkyCivModel();
        // Member i joins nodes i and i + 1, which makes one unbroken chain; the Nodes map stays
        // empty.
        for (int i = 1; i <= 100_000; i++)
            model.Members[i.ToString()] = new SkyCivMember { NodeA = i, NodeB = i + 1 };

        // A clean chain must report no issues, however many members it has.
        Assert.Empty(new DirtyGeometryDetector().DetectIssues(model));
    }

    [Fact]
    public void ModelReadiness_ReportsAMissingFoundationLevel()
    {
        // The test building has no foundation level, so readiness must report it.
        var findings = ModelReadiness.Check(TestBuilding.TwoStoreys());

        Assert.Contains(findings, f => f.Code == "no_foundation_level");
    }

    [Fact]
    public void SystemRecommendation_RanksFeasibleSystemsForTheGrid()
    {
        // The grid is analysed from the physical model of the same kind of proposal used above.
        var grid = StructuralGridAnalyzer.Analyze(LayoutPhysicalModel.From(
            LayoutGenerator.Propose(TestBuilding.TwoStoreys(), (4.0, 7.0), "solid_slab"), yUp: true));

        var ranked = SystemRecommender.Rank(grid, MaterialRates.Defaults());

        Assert.NotEmpty(ranked);
        Assert.True(SystemRecommender.GoverningSpan(grid) > 0);
        // SkipWhile over an empty list also passes, which is why the NotEmpty check above is
        // needed to give this one meaning.
        Assert.True(ranked.SkipWhile(r => r.Feasible).All(r => !r.Feasible));   // feasible systems come first
    }

    [Fact]
    public void ConfigLoader_WritesAndReadsTheDefaults()
    {
        // After Load, config.json must exist under ApplicationData/BrasaVan, and both of its
        // sections must be filled.
        var settings = ConfigLoader.Load();

        Assert.True(File.Exists(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "BrasaVan", "config.json")));
        Assert.NotNull(settings.StructuralLayout);
        Assert.NotNull(settings.SkyCiv);
    }
}
