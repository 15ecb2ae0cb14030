using System;
using System.Collections.Generic;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Validation.Checks;

namespace BrasaVan.StructuralAnalysis.Core.Validation;

/// <summary>
/// Structural-layout checks the per-member Rule Engine and the envelope test cannot do on their
/// own: they reason about the building as a whole — where the floors are and where the voids pierce
/// them.
/// </summary>
public static partial class StructuralLayoutValidator
{
    /// <summary>One floor slab. <see cref="Holes"/> is every side opening pierced through it.</summary>
    public sealed partial record FloorFootprint
    {
        public string? TypeName { get => buk; init => buk = value; }
        public bool IsRoof { get => bul; init => bul = value; }
        public double? ThicknessM { get => bum; init => bum = value; }
        public bool? Structural { get => bun; init => bun = value; }

        /// <summary>
        /// The same-type floors that were fused into this one record at load, their thicknesses
        /// added and the reported height their top. One entry is an ordinary floor.
        /// </summary>
        public List<MergedLayer> Merged { get => buo; init => buo = value; }

        private string? buk = TypeName;
        private bool bul = IsRoof;
        private double? bum = ThicknessM;
        private bool? bun = Structural;
        private List<MergedLayer> buo = Merged;
    }

    /// <summary>
    /// One floor that was fused into another at load. Each keeps its own product type, thickness
    /// and top height.
    /// </summary>
    public sealed record MergedLayer(string? TypeName, double ThicknessM, double TopZ);

    /// <summary>
    /// One vertical void — the shaft a stair climbs. <see cref="Kind"/> names which rule judges it.
    /// <see cref="CutsOnlyTop"/> marks a void reaching <em>only</em> the top floor.
    /// <see cref="Stair"/> is the geometry of the stair in the void; it is <c>null</c> for
    /// non-stair voids.
    /// </summary>
    public sealed record VerticalVoid(
        List<Vec3> Corners, double BaseZ, double TopZ, bool CutsOnlyTop, string Kind,
        StairInfo? Stair = null);

    /// <summary>One side opening in a floor — one hole chopped into one slab's outline.</summary>
    internal sealed record FloorOpening(PlacedMember Slab, List<Vec3> Hole);

    /// <summary>What a stair needs open on the storey below it, and how much of that is open.</summary>
    internal sealed record StairOpeningState(
        List<PlanBox> Need, double NeedAreaM2, double CoveredM2)
    {
        private const double MINIMUM_COVER_M2 = 0.1;

        // Below this much covered area the needed opening counts as not covered at all.
        public bool Covered => CoveredM2 >= MINIMUM_COVER_M2;
        /// <summary>
        /// A need of zero or less counts as fully open, which also keeps the division off zero.
        /// Cover larger than the need is clamped to no share open rather than a negative one.
        /// Example: need 2.0 m², covered 1.6 m² gives (2.0 − 1.6) / 2.0 = 0.2.
        /// </summary>
        public double OpenShare => NeedAreaM2 <= 0
            ? 1
            : Math.Max(0, NeedAreaM2 - CoveredM2) / NeedAreaM2;
        // One-quarter of the needed area left open is the line.
        public bool FloorKeepsItOpen => Covered && OpenShare >= 0.25;

        /// <summary>
        /// True only when the need is covered and under a quarter of it stays open, so an uncovered
        /// need never asks for a cut. In the example above, 0.2 is below 0.25, so this is true.
        /// </summary>
        public bool MustCut => Covered && !FloorKeepsItOpen;
    }

    /// <summary>One stair tread under a slab with too little headroom.</summary>
    internal sealed record HeadroomShort(double ClearM, double StairZ, PlanBox Where);
}
