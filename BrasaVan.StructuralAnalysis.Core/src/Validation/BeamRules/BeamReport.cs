/*
 * Reports the geometry left after the beam pass, without reshaping any member: beam eccentricities
 * and slab panels. For each beam with both ends and a resolved axis, Eccentricities checks the
 * wall below the beam's level against the wall it carries. It then checks each column the beam
 * serves against the beam line, and adds one entry per offset beyond tolerance. Panels summarises
 * each non-strip slab panel. Both return an empty list when members is null, and lengths are
 * rounded to 3 decimals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Layout;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Validation.BeamRules
{
    internal static class BeamReport
    {
        // =====================================================================
        // STEP 4: verification (REQUIREMENTS 2.15) — report the eccentricities the pass verified
        // =====================================================================
        // Every beam that sits off a column it serves, or off the wall below it, is reported; nothing is reshaped.
        private const double ColumnOffsetTolM = 0.005;  // within 5 mm of the beam line = same line
        private const double WallOffsetTolM = 0.02;     // a wall-below this far from the wall-above is a beam off its wall

        public static List<BeamRulesResolver.Eccentricity> Eccentricities(List<PlacedMember>? members, IReadOnlyList<StructuralLayoutValidator.WallLine>? walls)
        {
            var result = new List<BeamRulesResolver.Eccentricity>();
            // A null member list gives an empty report; a null wall list only skips the wall-below
            // check.
            if (members == null) return result;
            var columns = members.Where(m => m.Type == PlacedMemberType.Column && m.Start != null).ToList();
            var slabs = members.Where(m => m.Type == PlacedMemberType.Slab).ToList();
            foreach (var b in members.Where(m => m.Type == PlacedMemberType.Beam && m.Start != null && m.End != null))
            {
                // Beams whose axis cannot be resolved are skipped entirely, so they get neither a
                // wall check nor a column check.
                if (!StructuralLayoutValidator.TryAxis(b, out bool ax, out double cross, out double lo, out double hi)) continue;
                // Only the "edge" result matters here: it selects the perimeter wording in
                // ColumnOff when the column does not stand beside the beam.
                bool edge = StructuralLayoutValidator.EdgeOrOpeningBeam(b, slabs) == "edge";
                // the wall below the beam's own level, against the wall the beam carries above
                if (walls != null && WallBelowOff(b, ax, cross, lo, hi, walls) is { } offset) result.Add(offset);
                foreach (var c in BeamColumnTrimmer.ColumnsServedByBeam(b, columns))
                {
                    if (ColumnOff(b, c, ax, cross, edge) is { } off) result.Add(off);
                }
            }
            return result;
        }

        /// <summary>Beam on one wall above, supported by one below it: reports the supporting wall's
        /// offset from the upper one.</summary>
        private static BeamRulesResolver.Eccentricity? WallBelowOff(PlacedMember b, bool ax, double cross, double blo, double bhi, IReadOnlyList<StructuralLayoutValidator.WallLine>? walls)
        {
            var above = default(StructuralLayoutValidator.WallLine);
            double z = StructuralLayoutValidator.BeamZ(b);
            // An entry is possible only when a wall is found for the beam line at its level and
            // the severed flag comes back true; otherwise this returns null.
            if (!(StructuralLayoutValidator.WallForBeamLine(ax, cross, blo, bhi, z, walls, out bool severed, false)
                      is { } w) || !severed) return null;
            above = w;
            // Candidate walls must differ from the upper wall and rise to the beam level. They
            // must also run parallel to the beam within 1 mm, lie within 0.75 m of the beam line,
            // and overlap the beam's extent by more than 0.3 m. The one closest to the beam line
            // wins.
            var below = walls!.Where(w2 => !w2.Equals(above) && StructuralLayoutValidator.WallRisesTo(w2, z))
                              .Where(w2 => ax ? Math.Abs(w2.B.Y - w2.A.Y) < 0.001 && Math.Abs(w2.A.Y - cross) <= 0.75
                                                 && Math.Min(bhi, Math.Max(w2.A.X, w2.B.X)) - Math.Max(blo, Math.Min(w2.A.X, w2.B.X)) > 0.3
                                             : Math.Abs(w2.B.X - w2.A.X) < 0.001 && Math.Abs(w2.A.X - cross) <= 0.75
                                                 && Math.Min(bhi, Math.Max(w2.A.Y, w2.B.Y)) - Math.Max(blo, Math.Min(w2.A.Y, w2.B.Y)) > 0.3)
                              .OrderBy(w2 => Math.Abs((ax ? w2.A.Y : w2.A.X) - cross)).FirstOrDefault();
            // With no candidate, FirstOrDefault yields a default WallLine whose A is null.
            if (below.A == null) return null;
            // Upper wall minus lower wall across the beam: for example, upper at y = 3.00 and
            // lower at y = 3.10 gives -0.10, which exceeds the 0.02 m tolerance and is reported.
            double off = (ax ? above.A.Y : above.A.X) - (ax ? below.A.Y : below.A.X);
            if (Math.Abs(off) <= WallOffsetTolM) return null;
            return new BeamRulesResolver.Eccentricity
            {
                Beam = StructuralLayoutValidator.Tag(b), Column = "wall below", OffsetM = BeamRulesCommon.R(off),
                Why = $"one beam carries the wall above and sits on the wall below, which is this far off the wall above — the beam is laid under the wall above (the load it carries); the wall below takes it eccentrically"
            };
        }

        private static BeamRulesResolver.Eccentricity? ColumnOff(PlacedMember b, PlacedMember c, bool ax, double cross, bool edge)
        {
            // Measured across the beam, using the column's Y for a beam along X and its X
            // otherwise; a beam line at y = 2.00 with a column at y = 2.10 gives -0.10.
            double offset = cross - (ax ? c.Start!.Y : c.Start!.X);
            if (Math.Abs(offset) <= ColumnOffsetTolM) return null;
            // Beside means the offset exceeds the column's half extent across the beam. With a
            // 0.15 half extent, the -0.10 above is not beside, so the edge or interior wording
            // applies instead.
            bool standsBeside = Math.Abs(offset) > StructuralLayoutValidator.ColumnHalfExtent(c, ax ? 0 : 1, ax ? 1 : 0);
            return new BeamRulesResolver.Eccentricity
            {
                Beam = StructuralLayoutValidator.Tag(b), Column = StructuralLayoutValidator.Tag(c), OffsetM = BeamRulesCommon.R(offset),
                Why = standsBeside
                    ? "the column stands BESIDE the beam line: no single line passes through all the columns on it (their wall flush puts them at different offsets) — the beam serves it eccentrically; account for it in design"
                    : edge
                        ? "building perimeter: the beam's outer face is kept flush with the column face, so its centreline sits inward of the column's"
                        : "the beam follows its wall; the columns on its line are not on one centreline (different sizes or orientations)"
            };
        }

        // =====================================================================
        // STEP 5: panels
        // =====================================================================
        public static List<BeamRulesResolver.Panel> Panels(List<PlacedMember>? members, IReadOnlyList<StructuralLayoutValidator.WallLine>? walls)
        {
            var result = new List<BeamRulesResolver.Panel>();
            if (members == null) return result;
            // Strip panels are left out. Each unsupported required side is written with its fixed
            // coordinate first; for example, a side along X at y = 4 from x = 0 to 5 reads "y = 4
            // (x 0..5)".
            foreach (var p in StructuralLayoutValidator.AllSlabPanels(members, walls).Where(p => !p.IsStrip))
            {
                result.Add(new BeamRulesResolver.Panel
                {
                    Slab = StructuralLayoutValidator.Tag(p.Slab), LxM = BeamRulesCommon.R(p.Lx), LyM = BeamRulesCommon.R(p.Ly),
                    Ratio = BeamRulesCommon.R(p.Ratio), Type = p.OneWay ? "one-way" : "two-way", SpanM = BeamRulesCommon.R(p.Short),
                    Enclosed = p.Enclosed,
                    UnsupportedSides = p.RequiredSides.Where(s => !s.Supported)
                        .Select(s => s.AlongX ? $"y = {BeamRulesCommon.R(s.Cross)} (x {BeamRulesCommon.R(s.Lo)}..{BeamRulesCommon.R(s.Hi)})"
                                              : $"x = {BeamRulesCommon.R(s.Cross)} (y {BeamRulesCommon.R(s.Lo)}..{BeamRulesCommon.R(s.Hi)})").ToList()
                });
            }
            return result;
        }
    }
}
