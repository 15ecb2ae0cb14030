/*
 * Checks StructuralLayoutValidator's rules on small hand-built layouts: column spacing, beam ends
 * that must land on a support, slab opening edges that need a beam close along them, and columns
 * above the lowest level with nothing beneath them. A final test checks how SpatialHashGrid merges
 * nodes. The helpers place 0.3 m square columns 3 m tall on the X axis and 0.3 × 0.9 m beams at
 * height 3. Codes runs the validator with fixed limits and keeps only the codes of its findings.
 */
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Geometry;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Validation;
using Xunit;

namespace BrasaVan.StructuralAnalysis.Core.Tests;

public class LayoutRuleTests
{
    private static PlacedMember Column(double x, string tag) =>
        new() { Type = PlacedMemberType.Column, Tag = tag, Start = new Vec3(x, 0, 0), End = new Vec3(x, 0, 3), WidthM = 0.3, DepthM = 0.3, Reason = "test" };

    private static PlacedMember Beam(double x0, double x1, double y = 0) =>
        new() { Type = PlacedMemberType.Beam, Tag = "B1", Start = new Vec3(x0, y, 3), End = new Vec3(x1, y, 3), WidthM = 0.3, DepthM = 0.9, Reason = "test" };

    /// <summary>
    /// With these arguments, columns 1 m apart are too close, 9 m apart span too far, and 5 m apart
    /// pass, as the theory below checks.
    /// </summary>
    private static List<string> Codes(params PlacedMember[] members) =>
        StructuralLayoutValidator.Validate(members, null, 0.05, 3.0, 7.0).Select(v => v.Code).ToList();

    [Theory]
    [InlineData(1.0, "columns_too_close")]
    [InlineData(9.0, "column_span_too_long")]
    public void ColumnSpacing_OutsideTheLimitsIsAnError(double apart, string code)
    {
        // The beam joins both columns, so the spacing rule is the only one being tested and an
        // unsupported end plays no part.
        Assert.Contains(code, Codes(Column(0, "C1"), Column(apart, "C2"), Beam(0, apart)));
        Assert.DoesNotContain(code, Codes(Column(0, "C1"), Column(5, "C2"), Beam(0, 5)));
    }

    [Theory]
    [InlineData(5.0, 0, false)]    // lands on the column
    [InlineData(6.0, 0, true)]     // runs 1 m past it
    [InlineData(5.0, 2, true)]     // beside the columns, on nothing
    public void BeamEnds_MustLandOnASupport(double endX, double y, bool flagged)
    {
        // For y = 2 the beam starts at x = 1, away from the line of columns, so neither end
        // touches a column.
        var codes = Codes(Column(0, "C1"), Column(5, "C2"), Beam(y == 0 ? 0 : 1, endX, y));
        Assert.Equal(flagged, codes.Contains("unsupported_beam_end"));
    }

    [Theory]
    [InlineData(4.8, 3.0, false)]  // 0.8 m back from the edge, at the slab's level: the slab rests on it as a ledge
    [InlineData(7.0, 3.0, true)]   // 3 m back: too far to carry the edge
    [InlineData(4.8, 6.0, true)]   // a storey up
    public void OpeningEdge_RestsAsALedgeOnlyOnABeamCloseAlongItAtTheSlabsLevel(double x, double z, bool flagged)
    {
        // An L-shaped opening whose edge x = 4 (y 4..6) starts at the inner corner (4, 4).
        List<Vec3> P(params double[] xy) => Enumerable.Range(0, xy.Length / 2).Select(i => new Vec3(xy[2 * i], xy[2 * i + 1], 3)).ToList();
        var slab = new PlacedMember { Type = PlacedMemberType.Slab, Tag = "S1", ElevationZ = 3, ThicknessM = 0.2, Reason = "test",
            Outline = P(0, 0, 10, 0, 10, 10, 0, 10), Holes = { P(2, 2, 6, 2, 6, 4, 4, 4, 4, 6, 2, 6) } };
        // The beam runs from y 3.5 to 6.5 and covers the whole edge; only its x and z change
        // between the cases.
        var beam = new PlacedMember { Type = PlacedMemberType.Beam, Tag = "B1", Start = new Vec3(x, 3.5, z), End = new Vec3(x, 6.5, z), WidthM = 0.3, DepthM = 0.5, Reason = "test" };

        var found = StructuralLayoutValidator.Validate(new[] { slab, beam });

        // Only the finding for this one edge counts; the hole's other edges have no beam and may
        // be flagged in every case.
        Assert.Equal(flagged, found.Any(v => v.Code == "opening_edge_unframed" && v.Message.Contains("from (4, 4) to (4, 6)")));
    }

    [Fact]
    public void LoadPath_ColumnsStandingOnNothingAboveTheLowestLevelAreReported()
    {
        // A basement level at -3 with no column in it: the ground-floor frame stands on nothing.
        var found = StructuralLayoutValidator.Validate(new[] { Column(0, "C1"), Column(5, "C2"), Beam(0, 5) },
            levelElevationsM: new List<double> { -3, 0, 3 });

        Assert.Contains(found, v => v.Code == "load_path_broken");
    }

    [Fact]
    public void NodeMerging_JoinsPointsWithinTheToleranceOnly()
    {
        // With a tolerance of 0.025, a point 0.02 from the first joins its node, while one 0.03
        // away gets a node of its own, which leaves two nodes.
        var grid = new SpatialHashGrid(0.025);
        var first = grid.Insert(1, 0, 0, 0);

        Assert.Same(first, grid.Insert(2, 0.02, 0, 0));
        Assert.NotSame(first, grid.Insert(3, 0.03, 0, 0));
        Assert.Equal(2, grid.GetAllNodes().Count);
    }
}
