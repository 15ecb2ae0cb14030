/*
 * Reconciles foundation pads with the columns of a layout and, on request, adds isolated pads
 * under ground-level columns. Resolve first passes over existing foundations: kept ones pass
 * through untouched, orphans and duplicates are dropped, and the rest are re-fitted under their
 * column. If generating, it then builds a pad for each lowest-level or unsupported ground column,
 * skipping invalid pads or those on an already-served footprint. Surviving foundations are
 * appended to the member list only at the end, and each change is reported as an Action. ColumnOf
 * links pad to column for both Resolve and ColumnStartsOnFoundations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Validation
{
    public static class FoundationResolver
    {
        /// <summary>
        /// Each pad side projects this far past the column, so a 0.3 m column gives 0.3 + 2 × 0.5 =
        /// 1.3 m; a 0.15 m column gives 1.15, raised to MinSideM = 1.2.
        /// </summary>
        public const double ProjectionM = 0.5;
        public const double MinSideM = 1.2;
        public const double ThicknessM = 0.5;
        public const double AlignToleranceM = 0.005;
        /// <summary>
        /// Used as the pad-top level whenever no foundationLevelZ is passed.
        /// </summary>
        public const double DefaultFoundationLevelM = -2.0;

        /// <summary>
        /// One reported change: the tag of the member affected and a readable description.
        /// </summary>
        public sealed class Action
        {
            public string Member { get; set; } = "";
            public string What { get; set; } = "";
        }

        public static List<Action> Resolve(
            List<PlacedMember> members,
            IEnumerable<PlacedMember> foundations,
            bool generate,
            ICollection<PlacedMember> keep,
            double? foundationLevelZ = null,
            Func<PlacedMember, bool>? onGround = null)
        {
            var actions = new List<Action>();
            // A null keep means nothing is kept; kept members skip re-fitting and generation.
            bool IsKept(PlacedMember m) => keep != null && keep.Contains(m);
            // The pad top is the lower of the foundation level and the column base: level -2.0
            // with base 0 gives -2.0, with base -3.0 gives -3.0.
            double PadTopZ(PlacedMember c) => Math.Min(foundationLevelZ ?? DefaultFoundationLevelM, Base(c));

            var columns = Columns(members);
            var keptFoundations = new List<PlacedMember>();

            // Enumeration order decides duplicates: the first foundation matched to a column wins
            // and later ones are removed.
            foreach (var f in foundations)
            {
                if (IsKept(f)) { keptFoundations.Add(f); continue; }
                var col = ColumnOf(f, columns);
                if (col == null)
                {
                    actions.Add(new Action { Member = Tag(f), What = "removed: its column " + (f.ColumnTag ?? "(untagged)") + " is no longer in the layout" });
                    continue;
                }
                if (keptFoundations.Any(p => ColumnOf(p, columns) == col))
                {
                    actions.Add(new Action { Member = Tag(f), What = "removed: column " + Tag(col) + " already has a foundation" });
                    continue;
                }
                double topZ = PadTopZ(col);
                // Computed before Fit, which overwrites position and level; every foundation is
                // re-fitted but only a real shift is reported.
                bool moved = Dist(f, col) > AlignToleranceM || Math.Abs(f.ElevationZ - topZ) > AlignToleranceM;
                Fit(f, col, topZ);
                keptFoundations.Add(f);
                if (moved) actions.Add(new Action { Member = Tag(f), What = $"re-centred under column {Tag(col)}, top at z = {R(topZ)}" });
            }

            if (generate && columns.Count > 0)
            {
                // Columns at the lowest level of the layout, or standing on the ground
                // without any other support, get a foundation.
                double groundZ = columns.Min(Base);
                // Within 0.3 m of the lowest column base, or on the ground with no other base
                // support found.
                foreach (var c in columns.Where(c => !IsKept(c) && (Math.Abs(Base(c) - groundZ) <= 0.3 + 1e-6
                    || (onGround != null && onGround(c) && UnsupportedColumns.BaseSupport(c, members) == null))).ToList())
                {
                    if (keptFoundations.Any(p => ColumnOf(p, columns) == c)) continue;
                    // Untagged columns get the next free "C<n>" tag, since the pad tag and
                    // ColumnTag are derived from it.
                    if (string.IsNullOrWhiteSpace(c.Tag)) c.Tag = UniqueTag(members, "C");

                    var f = new PlacedMember
                    {
                        Type = PlacedMemberType.Foundation,
                        Tag = UniqueTag(members.Concat(keptFoundations), "F-" + c.Tag),
                        ColumnTag = c.Tag,
                        Material = "concrete",
                        ThicknessM = ThicknessM,
                        Reason = "isolated foundation under column " + c.Tag
                            + ": a rectangular pad centred on the column at the foundation level, the column extended down to it (added automatically with the first column batch)"
                    };
                    double topZ = PadTopZ(c);
                    Fit(f, c, topZ);

                    // Checked after fitting; a failing pad is reported against the column and not
                    // kept.
                    string? problem = Problem(f, c);
                    if (problem != null)
                    {
                        actions.Add(new Action { Member = Tag(c), What = "no isolated foundation placed: " + problem + " — flagged for review" });
                        continue;
                    }

                    // Two pads merging into one combined footing is reported for review.
                    var partner = keptFoundations.FirstOrDefault(o => Overlap(f, o));
                    bool sameColumn = partner != null
                        && ColumnOf(partner, columns) is PlacedMember pc
                        && StructuralLayoutValidator.ColumnsOverlap(c, c.Start!.X, c.Start!.Y, pc, 1e-6);
                    if (sameColumn)
                    {
                        actions.Add(new Action { Member = Tag(c), What = "no isolated foundation placed: it stands on column " + Tag(ColumnOf(partner!, columns)!) + "'s footprint — the same column twice — flagged for review" });
                        continue;
                    }
                    // A pad under a different column is still added; the merge is only flagged.
                    if (partner != null)
                        actions.Add(new Action { Member = f.Tag, What = "its pad overlaps foundation " + Tag(partner) + ": the two pads form one combined footing under columns " + Tag(c) + " and " + (partner.ColumnTag ?? Tag(partner)) + " — flagged for review" });

                    keptFoundations.Add(f);
                    // Gap between column base and pad top, reported only beyond tolerance: base 0
                    // and top -2.0 give 2 m.
                    double extended = Base(c) - topZ;
                    actions.Add(new Action { Member = f.Tag, What =
                        $"added under column {Tag(c)}: {R(f.WidthM)} x {R(f.DepthM)} x {R(f.ThicknessM)} m, centred at ({R(f.Start!.X)}, {R(f.Start.Y)}), " +
                        $"top at z = {R(topZ)}" + (extended > AlignToleranceM ? $"; column {Tag(c)} extended down {R(extended)} m from z = {R(Base(c))} to meet it" : "") });
                }
            }

            // Removed foundations never reach members; kept and new ones enter here.
            members.AddRange(keptFoundations);
            return actions;
        }

        /// <summary>
        /// Maps each column with a foundation to the lower of pad top and column base; the first
        /// foundation found per column wins.
        /// </summary>
        public static Dictionary<PlacedMember, double> ColumnStartsOnFoundations(IReadOnlyList<PlacedMember> members)
        {
            var columns = Columns(members);
            var starts = new Dictionary<PlacedMember, double>();
            foreach (var f in members.Where(m => m.Type == PlacedMemberType.Foundation && m.Start != null))
            {
                var col = ColumnOf(f, columns);
                if (col != null && !starts.ContainsKey(col)) starts[col] = Math.Min(f.ElevationZ, Base(col));
            }
            return starts;
        }

        /// <summary>
        /// A tagged foundation matches columns by tag, ignoring case; an untagged one matches
        /// columns whose start lies within 0.30 of its own. Either way the column base must sit at
        /// the pad's End.Z within 0.3 m, or, with no End, not below ElevationZ - 0.3. Ties go to
        /// the lowest base, then the nearest.
        /// </summary>
        internal static PlacedMember? ColumnOf(PlacedMember f, IReadOnlyList<PlacedMember> columns)
        {
            const double tol = 0.3 + 1e-6;
            bool AtFoundation(PlacedMember c) => c.Start != null && c.End != null
                && (f.End != null ? Math.Abs(Base(c) - f.End.Z) <= tol : Base(c) >= f.ElevationZ - tol);
            var inFootprint = string.IsNullOrWhiteSpace(f.ColumnTag)
                ? (f.Start != null ? columns.Where(c => AtFoundation(c) && Dist(f, c) <= 0.30) : Enumerable.Empty<PlacedMember>())
                : columns.Where(c => AtFoundation(c) && string.Equals(c.Tag, f.ColumnTag, StringComparison.OrdinalIgnoreCase));
            return inFootprint.OrderBy(Base).ThenBy(c => Dist(f, c)).FirstOrDefault();
        }

        /// <summary>
        /// Returns the first failing check's message, in this order, or null when the pad is
        /// acceptable.
        /// </summary>
        internal static string? Problem(PlacedMember f, PlacedMember c)
        {
            if (!ValidSize(f.WidthM) || !ValidSize(f.DepthM) || !ValidSize(f.ThicknessM))
                return "its rectangular size is not valid";
            if (!CoversColumn(f, c))
                return "the pad would be smaller than the column it carries";
            if (Dist(f, c) > AlignToleranceM)
                return "it would not be centred on the column";
            if (f.ElevationZ > Base(c) + AlignToleranceM || Math.Abs(f.Start!.Z - f.ElevationZ) > AlignToleranceM)
                return "its top would be above the column's base";
            return null;
        }

        /// <summary>
        /// Pads only overlap when their levels are within 0.3 m and their footprints intersect.
        /// </summary>
        internal static bool Overlap(PlacedMember a, PlacedMember b)
        {
            if (a.Start == null || b.Start == null) return false;
            const double bandTol = 0.3 + 1e-6;
            if (Math.Abs(a.ElevationZ - b.ElevationZ) > bandTol) return false;
            return StructuralLayoutValidator.ColumnsOverlap(a, a.Start.X, a.Start.Y, b, 1e-6);
        }

        /// <summary>
        /// Every corner of the column's footprint must fall inside the pad at the pad's own level.
        /// </summary>
        internal static bool CoversColumn(PlacedMember f, PlacedMember c)
            => StructuralLayoutValidator.ColumnCorners(c, c.Start!.X, c.Start!.Y)
                .All(p => StructuralLayoutValidator.PointInColumn(f, new Vec3(p.X, p.Y, f.Start?.Z ?? 0), 1e-6));

        /// <summary>
        /// The lower end, whichever way the column was drawn.
        /// </summary>
        internal static double Base(PlacedMember c) => Math.Min(c.Start!.Z, c.End!.Z);

        /// <summary>
        /// The pad runs from topZ at Start down to the column base at End.
        /// </summary>
        private static void Fit(PlacedMember f, PlacedMember c, double topZ)
        {
            f.Start = new Vec3(c.Start!.X, c.Start!.Y, topZ);
            f.End = new Vec3(c.Start!.X, c.Start!.Y, Base(c));
            f.ElevationZ = topZ;

            // A rotated column's pad takes its rotation and own width and depth; otherwise
            // axis-aligned extents along X and Y are used.
            bool rotated = StructuralLayoutValidator.IsRotated(c);
            f.RotationDeg = rotated ? c.RotationDeg : 0.0;
            f.WidthM = Math.Max(MinSideM, (rotated ? c.WidthM : SpanX(c)) + 2 * ProjectionM);
            f.DepthM = Math.Max(MinSideM, (rotated ? c.DepthM : SpanY(c)) + 2 * ProjectionM);
            f.SizeM = Math.Max(f.WidthM, f.DepthM);
            // A valid existing thickness is preserved.
            if (!ValidSize(f.ThicknessM)) f.ThicknessM = ThicknessM;
        }

        /// <summary>
        /// Rejects NaN, infinity and sizes of 1 mm or less.
        /// </summary>
        private static bool ValidSize(double v) => !double.IsNaN(v) && !double.IsInfinity(v) && v > 0.001;

        /// <summary>
        /// MaxValue when either start is missing, so such pairs fail every distance test.
        /// </summary>
        private static double Dist(PlacedMember f, PlacedMember c)
            => f.Start == null || c.Start == null ? double.MaxValue : StructuralLayoutValidator.Dist2(f.Start, c.Start);

        private static List<PlacedMember> Columns(IEnumerable<PlacedMember> members)
            => members.Where(m => m.Type == PlacedMemberType.Column && m.Start != null && m.End != null).ToList();

        private static string UniqueTag(IEnumerable<PlacedMember> members, string baseTag)
        {
            var used = new HashSet<string>(members.Where(m => !string.IsNullOrWhiteSpace(m.Tag)).Select(m => m.Tag), StringComparer.OrdinalIgnoreCase);
            // "C" yields the first free C1, C2, …; other bases try the base itself, then base-2,
            // base-3, … (case-insensitive).
            if (baseTag == "C")
            {
                for (int n = 1; ; n++) if (!used.Contains("C" + n)) return "C" + n;
            }
            string candidate = baseTag;
            for (int n = 2; used.Contains(candidate); n++) candidate = baseTag + "-" + n;
            return candidate;
        }

        private static string Tag(PlacedMember m) => StructuralLayoutValidator.Tag(m);

        /// <summary>
        /// Rounded to millimetres for the messages.
        /// </summary>
        private static double R(double v) => Math.Round(v, 3);
        private static double SpanX(PlacedMember c) => 2 * StructuralLayoutValidator.ColumnHalfExtent(c, 1.0, 0.0);
        private static double SpanY(PlacedMember c) => 2 * StructuralLayoutValidator.ColumnHalfExtent(c, 0.0, 1.0);
    }
}
