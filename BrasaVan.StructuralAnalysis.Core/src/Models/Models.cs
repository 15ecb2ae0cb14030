using System;
using System.Collections.Generic;
using System.Linq;

namespace BrasaVan.StructuralAnalysis.Core.Models
{
    /// <summary>
    /// Nullable properties distinguish a value that was not supplied from a genuine zero.
    /// </summary>
    public class SectionRow
    {
        public string SectionName { get; set; } = string.Empty;
        public double Area { get; set; }
        public double Iy { get; set; }
        public double Iz { get; set; }
        public string Class { get; set; } = string.Empty;
        public string TypeLabel { get; set; } = string.Empty;
        public string Region { get; set; } = string.Empty;
        public double? Wply { get; set; }
        public double? Wplz { get; set; }
        public double? Wely { get; set; }
        public double? Welz { get; set; }
        public double? AvY { get; set; }
        public double? AvZ { get; set; }
        public double? J { get; set; }
        public double? EffectiveDepthMm { get; set; }
        public double? WebWidthMm { get; set; }
        public double? HeightMm { get; set; }
        public string? LinkedMaterialGrade { get; set; }
    }

    public class LoadRow
    {
        public string LoadId { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string SlabElementName { get; set; } = string.Empty;
        public string LoadGroup { get; set; } = "DL";
        public string Notes { get; set; } = string.Empty;
        public double AreaLoadKnPerSqm { get; set; }
    }

    // =====================================================================
    // Placed-member model. A placed member is parameterised by its TYPE
    // (and where relevant its elevation): column, wall/core wall, beam, slab,
    // foundation, stair, lift core. It carries a CENTRELINE point plus the
    // type's defining dimension (column bx/by, beam b_w/D, wall thickness,
    // slab thickness). Coordinates are in metres.
    // =====================================================================

    /// <summary>A plain double coordinate triple (no System.Numerics dependency).</summary>
    public class Vec3
    {
        public Vec3() { }
        public Vec3(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
    }

    /// <summary>
    /// Vec3 is a mutable class, so copying properties by hand shares point instances between
    /// members. Use Clone for an independent copy.
    /// </summary>
    public class PlacedMember
    {
        /// <summary>
        /// Deep copy: every Vec3 in Start, End, Outline and Holes is a new instance, so editing the
        /// clone's geometry never moves the source member. A null Start or End stays null, and a
        /// null Outline or Holes list becomes empty. Null hole entries are dropped, so the clone
        /// may have fewer holes than the source. Strings are shared, which is harmless because they
        /// are immutable.
        /// </summary>
        public PlacedMember Clone()
        {
            return new PlacedMember
            {
                Type = Type,
                Start = Start == null ? null : new Vec3(Start.X, Start.Y, Start.Z),
                End = End == null ? null : new Vec3(End.X, End.Y, End.Z),
                WidthM = WidthM,
                DepthM = DepthM,
                SizeM = SizeM,
                Outline = (Outline ?? new System.Collections.Generic.List<Vec3>()).Select(p => new Vec3(p.X, p.Y, p.Z)).ToList(),
                Holes = (Holes ?? new System.Collections.Generic.List<System.Collections.Generic.List<Vec3>>())
                        .Where(h => h != null)
                        .Select(h => h.Select(p => new Vec3(p.X, p.Y, p.Z)).ToList()).ToList(),
                ThicknessM = ThicknessM, 
                ElevationZ = ElevationZ, 
                RecessM = RecessM, 
                OnGrade = OnGrade, 
                Material = Material,
                Tag = Tag, 
                Reason = Reason, 
                ColumnTag = ColumnTag, 
                RotationDeg = RotationDeg
            };
        }
        public PlacedMemberType Type { get; set; }

        /// <summary>Centreline start (metres). Columns/walls/beams.</summary>
        public Vec3? Start { get; set; }
        /// <summary>Centreline end (metres). Columns/walls/beams.</summary>
        public Vec3? End { get; set; }

        /// <summary>Plan width bx (columns/walls/stairs/core) or 0 for beams.</summary>
        public double WidthM { get; set; } = 0.3;
        /// <summary>Plan depth by (columns) or beam overall depth D (beams).</summary>
        public double DepthM { get; set; } = 0.5;
        /// <summary>Foundation plan side (footings/pads), metres.</summary>
        public double SizeM { get; set; } = 0.4;

        /// <summary>Slab plan boundary points (metres, in the horizontal plane).</summary>
        public List<Vec3> Outline { get; set; } = new List<Vec3>();

        /// <summary>Optional slab openings (for example staircase voids).</summary>
        public List<List<Vec3>> Holes { get; set; } = new List<List<Vec3>>();

        /// <summary>Slab/wall thickness t, metres.</summary>
        public double ThicknessM { get; set; } = 0.25;
        /// <summary>Elevation Z of slabs/footings (metres).</summary>
        public double ElevationZ { get; set; }
        /// <summary>Foundation recess below foundation level (metres).</summary>
        public double RecessM { get; set; }
        /// <summary>True for slabs on grade rather than suspended floors.</summary>
        public bool OnGrade { get; set; }
        /// <summary>Material name (e.g. concrete grade).</summary>
        public string Material { get; set; } = "concrete";

        /// <summary>Human-readable tag, e.g. "C-12,5-3" (column 12.5 at gridline 3).</summary>
        public string? Tag { get; set; }
        /// <summary>Why the member was placed there.</summary>
        public string? Reason { get; set; }

        /// <summary>For beams: the tag of the column the beam connects to.</summary>
        public string? ColumnTag { get; set; }

        /// <summary>Element-local-x rotation (degrees, about its own long axis).</summary>
        public double RotationDeg { get; set; }
    }

    /// <summary>
    /// A bay is the rectangle between gridlines A0–A1 and B0–B1. Spans take the absolute
    /// difference, so gridline order and sign do not matter.
    /// </summary>
    public class Bay
    {
        public double A0 { get; set; }
        public double B0 { get; set; }
        public double A1 { get; set; }
        public double B1 { get; set; }

        // Plan dimensions of the bay (absolute value for signed gridlines)
        public double SpanA => Math.Abs(A1 - A0);
        /// <summary>
        /// For example, A0 = 6 and A1 = 0 give SpanA = 6. Equal gridlines give a zero span and a
        /// zero area.
        /// </summary>
        public double SpanB => Math.Abs(B1 - B0);

        /// <summary>
        /// With spans 6 and 4, ShortSpan is 4 and LongSpan is 6.
        /// </summary>
        public double ShortSpan => Math.Min(SpanA, SpanB);
        public double LongSpan => Math.Max(SpanA, SpanB);

        public double AreaM2 => SpanA * SpanB;
    }

    /// <summary>
    /// The caller fills in this summary. Apart from MaxSpan nothing here is computed, so the lists
    /// and figures agree only if whoever fills them keeps them in step.
    /// </summary>
    public class StructuralGrid
    {
        // Plan grid lines (A = horizontal coordinates, B = vertical coordinates)
        public List<double> GridLinesA { get; set; } = new List<double>();
        public List<double> GridLinesB { get; set; } = new List<double>();

        // Spans derived from grid lines
        public List<double> SpansA { get; set; } = new List<double>();
        public List<double> SpansB { get; set; } = new List<double>();

        // Derived bays
        public List<Bay> Bays { get; set; } = new List<Bay>();

        // Presence flags derived from the model
        public bool HasColumns { get; set; }
        public int ColumnCount { get; set; }
        public int WallCount { get; set; }
        public int FloorCount { get; set; }

        // Level elevations (Z values)
        public List<double> LevelElevations { get; set; } = new List<double>();

        // Per-level footprint boundaries (plan coordinates of slabs grouped by level)
        // Key = level elevation Z; Value = list of rectangular footprint tuples (MinX, MinY, MaxX, MaxY), plan X and Y
        public Dictionary<double, List<(double MinX, double MinY, double MaxX, double MaxY)>> FloorPlatesByLevel { get; set; }
            = new Dictionary<double, List<(double, double, double, double)>>();

        // Storey heights derived from level elevations
        public List<double> StoreyHeights { get; set; } = new List<double>();

        // Derived densities and summaries
        public double MaxSpanA { get; set; }
        public double MaxSpanB { get; set; }
        // Convenience: the larger of the two principal spans.
        public double MaxSpan => Math.Max(MaxSpanA, MaxSpanB);
        // Mean spans and a simple ratio indicating how regular A-direction bays are (max/mean).
        public double MeanSpanA { get; set; }
        public double MeanSpanB { get; set; }
        /// <summary>
        /// For A spans of 6, 6 and 9 the mean is 7, giving 9 / 7 ≈ 1.29.
        /// </summary>
        public double SpanRegularity { get; set; } // ratio = MaxSpanA / MeanSpanA  (1.0 == equal spans)
        public bool GridIsRegular { get; set; }

        // Vertical datum summaries
        public int NumStoreys { get; set; }
        public double TypicalStoreyHeight { get; set; }

        // Structural support context (how the building is supported).
        // Default = Unknown.
        public SupportMode SupportMode { get; set; } = SupportMode.Unknown;

        // Footprint dimensions (bounding box in plan) and area
        public double FootprintMinA { get; set; }
        public double FootprintMaxA { get; set; }
        public double FootprintMinB { get; set; }
        public double FootprintMaxB { get; set; }
        /// <summary>
        /// These widths are stored rather than computed, so they are not updated when the min or
        /// max values change.
        /// </summary>
        public double FootprintWidthA { get; set; }  // FootprintMaxA - FootprintMinA
        public double FootprintWidthB { get; set; }  // FootprintMaxB - FootprintMinB
        /// <summary>
        /// The area is also stored independently of the widths, so it can disagree with
        /// FootprintWidthA × FootprintWidthB.
        /// </summary>
        public double FootprintAreaM2 { get; set; }

        // Notes and diagnostics produced during analysis
        public List<string> Notes { get; set; } = new List<string>();
    }
}
