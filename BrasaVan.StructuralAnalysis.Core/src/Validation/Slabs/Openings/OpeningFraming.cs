using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Validation.Slabs.Recesses;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrasaVan.StructuralAnalysis.Core.Validation.Slabs.Openings;

/// <summary>
/// Framing of slab openings: verifies that each opening edge sits on a beam or load-bearing wall,
/// describes each edge in plain language, lets the framing beams be moved onto the opening edges
/// (<see cref="OpeningBeamShifter"/>) and builds the summary report.
/// </summary>
public static class OpeningFraming
{
    /// <summary>
    /// Metres, added to a support's half width; an edge just beyond that band is reported off its
    /// support instead.
    /// </summary>
    public const double ToleranceM = 0.03;   // within this of the support band → the edge counts as framed
    public const double MaxShiftM = 0.60;

    /// <summary>
    /// Proves, for every opening, that each of its edges runs along a load-bearing line, to within
    /// the 30 mm tolerance.
    /// </summary>
    public static List<EdgeCheck> Verify(IReadOnlyList<PlacedMember> members, IReadOnlyList<StructuralLayoutValidator.WallLine>? walls)
        => OpeningEdgeVerifier.Verify(members, walls);

    /// <param name="slabs">Every suspended slab, used to tell a recess from an opening.</param>
    /// <param name="beams">Every beam; only those at the slab's level are taken.</param>
    public static List<EdgeCheck> Verify(PlacedMember slab, IReadOnlyList<PlacedMember> slabs, IReadOnlyList<PlacedMember> beams, IReadOnlyList<StructuralLayoutValidator.WallLine>? walls)
        => OpeningEdgeVerifier.Verify(slab, slabs, beams, walls);

    /// <summary>A plain-language line for one edge check.</summary>
    public static string Describe(EdgeCheck e) => OpeningFramingReport.Describe(e);

    /// <summary>
    /// Delegates to OpeningBeamShifter; keep and voids may be left null.
    /// </summary>
    public static List<Action> Resolve(List<PlacedMember> members,
        IReadOnlyList<StructuralLayoutValidator.WallLine>? walls,
        ICollection<PlacedMember>? keep = null, IReadOnlyList<StructuralLayoutValidator.VerticalVoid>? voids = null)
        => OpeningBeamShifter.Resolve(members, walls, keep, voids);

    /// <summary>All three edge sets, with plain-language lines, plus the beams that were moved.</summary>
    public static object Report(IReadOnlyList<PlacedMember> members,
        IReadOnlyList<StructuralLayoutValidator.WallLine>? walls,
        IReadOnlyList<Action> moved)
        => OpeningFramingReport.Build(members, walls, moved);

    /// <summary>
    /// One entry of the report's moved list.
    /// </summary>
    public sealed class Action
    {
        public string Member { get; set; } = "";
        public string What { get; set; } = "";
    }

    /// <summary>
    /// Result for one opening edge. Nx, Ny point away from the opening; CentreM is the support's
    /// signed offset along them and HalfM its half width.
    /// </summary>
    public sealed class EdgeCheck
    {
        public const string OnBeam = "on_beam";
        public const string OffBeam = "off_beam";
        /// <summary>
        /// Every edge starts here and stays here when no parallel support covers enough of it.
        /// </summary>
        public const string Unframed = "unframed";

        public double LengthM { get; set; }
        public PlacedMember? Beam { get; set; }
        /// <summary>
        /// Set only for OffBeam; true when the support centre lies on the opening side of the edge.
        /// </summary>
        public bool IsGap { get; set; }
        /// <summary>
        /// Always zero for OnBeam edges.
        /// </summary>
        public double OffByM { get; set; }
        public double CentreM { get; set; }
        public double HalfM { get; set; }
        public double Nx { get; set; }
        public double Ny { get; set; }
        public PlacedMember Slab { get; set; } = null!;
        public Vec3 A { get; set; } = null!;
        public Vec3 B { get; set; } = null!;
        /// <summary>
        /// Empty only until the classifier sets it to one of the three constants.
        /// </summary>
        public string Status { get; set; } = "";
        public string Support { get; set; } = "";
    }
}
