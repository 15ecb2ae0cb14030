using System;
using System.Collections.Generic;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Geometry
{
    /// <summary>
    /// Settings for wall pier creation. Lengths and elevations are in metres.
    /// </summary>
    public class WallPierOptions
    {
        /// <summary>
        /// On by default.
        /// </summary>
        public bool Enabled { get; set; } = true;

        /// <summary>A mesh segment shorter than this (m) falls through to plain plates.</summary>
        public double MinSegmentLengthM { get; set; } = 0.3;

        /// <summary>Minimum pier segment height (m).</summary>
        public double MinSegmentHeightM { get; set; } = 0.3;

        /// <summary>Radius (m) within which a wall edge is welded to its parent.</summary>
        public double WeldRadiusM { get; set; } = 10.0;

        /// <summary>Each storey's floor elevations (m).</summary>
        public IReadOnlyList<double> FloorElevationsM { get; set; } = Array.Empty<double>();

        /// <summary>Default depth-to-height ratio; 0 means "no leeway".</summary>
        public double MaxDepthToHeightRatio { get; set; } = 0.0;

        /// <summary>When true, additionally subdivides a wall's segment along its horizontal
        /// length, not just its height. Off by default.</summary>
        public bool SegmentAlongLength { get; set; } = false;

        /// <summary>Radius (m) within which a bottom/top weld attaches to a longitudinal mesh node
        /// (see <see cref="SegmentAlongLength"/>).</summary>
        public double SegmentWeldRadiusM { get; set; } = 1.0;

        /// <summary>When true, drops internal edges that nothing else still uses. Off by default.</summary>
        public bool PruneRedundant { get; set; } = false;
    }

    /// <summary>
    /// Counts gathered by one wall pier run.
    /// </summary>
    public class WallPierReport
    {
        public int WallsConsidered { get; set; }
        public int PiersCreated { get; set; }
        public int WallsSkippedTooSmall { get; set; }
        public int WallsSkippedDegenerate { get; set; }
        public int BottomsWelded { get; set; }
        public int TopsWelded { get; set; }
        public int PiersDepthCapped { get; set; }
        public int WallsSegmented { get; set; }

        /// <summary>
        /// Derived from PiersCreated, so it is true exactly when at least one pier was created.
        /// </summary>
        public bool AnyPiersCreated => PiersCreated > 0;
    }
}
