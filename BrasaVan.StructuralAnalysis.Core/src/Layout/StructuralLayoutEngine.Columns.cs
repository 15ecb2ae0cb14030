/*
 * The column stages, the settle loop and the finishing passes share _scope, which every resolver
 * changes in place, and append their results to ColumnPlacement and the other action lists.
 * ResolveColumns moves, snaps and places the columns first. The later support steps (long spans,
 * junctions, cantilever roots, stair corners) find the columns they added by comparing _scope
 * against a set taken before, and repeat those columns over the storeys. Settle reruns beam
 * alignment, widths, trimming and connectivity until the Fingerprint of all members stops
 * changing. Removals elsewhere call Settle again. RemoveUnsupportedColumns repeats removal and
 * settling until a pass removes nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Validation;
using BrasaVan.StructuralAnalysis.Core.Validation.Slabs;
using static BrasaVan.StructuralAnalysis.Core.Validation.StructuralLayoutValidator;

namespace BrasaVan.StructuralAnalysis.Core.Layout {
/// <summary>Column steps: turning and snapping the columns, the wall corrections, the finalise passes, and the finisher that removes unsupported columns.</summary>
public sealed partial class StructuralLayoutEngine {
        /// <summary>
        /// False with no ends or no ground level, or when the base is over 1 m above it. Otherwise
        /// true unless a floor whose top lies more than 1 m below the base contains the column's
        /// plan point or comes within 0.5 m of it. For example, with ground at 0, a base at 0.2 and
        /// a floor top of -3 underneath, -3 &lt; -0.8, so the column is not on ground.
        /// </summary>
        private bool StandsOnGround(PlacedMember c) {
            if (c.Start == null || c.End == null) return false;
            if (!Model.GroundRefZ.HasValue) return false; // no ground level in the model: nothing it could be standing on
            double groundRefZ = Model.GroundRefZ.Value;
            // The base is the lower of the two ends, whichever way the column was drawn.
            double baseZ = Math.Min(c.Start.Z, c.End.Z);
            if (baseZ > groundRefZ + 1.0) return false; // base framed above the ground: what it stands on is a floor level, not dirt
            // The plan position is taken from Start, with Z set to 0.
            var p = new Models.Vec3(c.Start.X, c.Start.Y, 0);
            return !FloorFootprints.Any(f => f.Outline != null && f.Outline.Count >= 3
                && f.TopZ < baseZ - 1.0
                && (PointInPolygon(p, f.Outline) || DistanceToPolygonEdge(p, f.Outline) <= 0.5));
        }

        /// <summary>Aligns, widens, trims and reconnects the beams again and again until a pass changes nothing, at most MaxSettlePasses times. When it never settles, Settled turns false and Unsettled lists what the last pass still changed.</summary>
        private void Settle() {
            // Each pass first drops beams left with no length. The fingerprint is taken after
            // that, so such a removal alone does not count as a change.
            for (int pass = 0; pass < MaxSettlePasses; pass++) {
                DropDegenerateBeams("its columns moved onto one point, leaving it no length");
                SettlePasses++;
                var before = Fingerprint();
                BeamAxis.AddRange(BeamAxisAligner.Align(_scope, WallLines, _drawnAlready, FloorEdges()));
                BeamRulesResolver.ApplyWidths(_scope, _drawnAlready, WallLines);
                BeamTrims.AddRange(BeamColumnTrimmer.Trim(_scope, WallLines, RealOutlines, _slabVoids.Select(v => v.Corners).ToList()));
                BeamConnectivity.AddRange(BeamConnectivityResolver.Resolve(_scope, WallLines, _drawnAlready, _slabVoids));
                var after = Fingerprint();
                // A pass with an equal fingerprint set ends the loop with Settled untouched.
                if (after.SetEquals(before)) return;
                // Only the last pass records Unsettled: the fingerprint strings present after it
                // but not before.
                if (pass == MaxSettlePasses - 1) Unsettled = after.Except(before).OrderBy(s => s).ToList();
            }
            // Reached only when every pass changed something. Nothing in this method sets Settled
            // back to true, so one unsettled call marks the whole run.
            Settled = false;
        }

        /// <summary>Edges the openings in the slabs on their beams.</summary>
        private void FrameOpenings() {
            // OpeningFramingActions is replaced by this call, and its actions are also copied into
            // BeamRules under a fixed rule text.
            OpeningFramingActions = BrasaVan.StructuralAnalysis.Core.Validation.Slabs.Openings.OpeningFraming.Resolve(_scope, WallLines, _drawnAlready, _slabVoids);
            BeamRules.AddRange(OpeningFramingActions.Select(a => new BeamRulesResolver.Action { Rule = "4 openings: edge on its beam", Member = a.Member, What = a.What }));
        }

        /// <summary>
        /// One string per member from its type, ends, section, elevation and outline point count. A
        /// set is used, so two identical members give one entry. Numbers keep at most 4 decimals,
        /// so 2.50004 prints as "2.5" and changes that small go unseen.
        /// </summary>
        private HashSet<string> Fingerprint() => new HashSet<string>(_scope.Select(m => string.Format("{0} {1} {2} {3}x{4} {5} {6}",
            m.Type, Point(m.Start), Point(m.End), N(m.WidthM), N(m.DepthM), N(m.ElevationZ), m.Outline?.Count ?? 0)));
        private static string Point(Models.Vec3 v) => v == null ? "-" : N(v.X) + "," + N(v.Y) + "," + N(v.Z);
        /// <summary>
        /// InvariantCulture keeps the decimal point fixed, so the strings compare the same under
        /// any culture.
        /// </summary>
        private static string N(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);

        /// <summary>Removes repeated actions: two with the same content are kept once.</summary>
        private void DropRepeatedActions() {
            // Only these three lists are deduplicated; the others keep their repeats.
            BeamTrims = Deduplicate(BeamTrims);
            BeamConnectivity = Deduplicate(BeamConnectivity);
            ColumnPlacement = Deduplicate(ColumnPlacement);
        }

        /// <summary>
        /// Actions are grouped by their JSON text, so separate objects with equal properties
        /// collapse to one. Each group keeps its first item, in the order of first appearance.
        /// </summary>
        internal static List<T> Deduplicate<T>(List<T> list) => list.GroupBy(a => JsonConvert.SerializeObject(a)).Select(g => g.First()).ToList();

        private void ResolveColumns() {
            // StairActions and ColumnPlacement are assigned fresh here; ResolveBeams and later
            // steps append to them.
            StairActions = StairStructureResolver.MoveColumnsOutOfOpenings(_scope, WallLines, StairFootprints, StairInfo, RealOutlines, _drawnAlready);
            ColumnPlacement = ColumnPlacementResolver.MoveLooseColumnsIntoWalls(_scope, WallLines, StairFootprints, StairInfo, _drawnAlready);
            // The removals of members on uncovered walls and the turns from PrepareMembers are put
            // in front, so the list follows the order the work was done.
            ColumnPlacement.InsertRange(0, UncoveredRemovals.Select(a => new ColumnPlacementResolver.Action { Member = a.Member, What = a.What }).Concat(_turned));
            // The snapper's diagnostics and, below, the placement's opening check are kept for the
            // caller.
            Corrections = ColumnWallSnapper.Snap(_scope, WallLines, RealOutlines, _minColumnSpacing, WallOpenings, out var diagnostics);
            SnapDiag = diagnostics;
            StairRemovals = ExternalStairColumns.Remove(_scope, StairFootprints, RealOutlines, _drawnAlready);
            ColumnPlacement.AddRange(ColumnPlacementResolver.Resolve(_scope, WallLines, RealOutlines, WallOpenings, _drawnAlready, _minColumnSpacing, out var openingCheck));
            OpeningCheck = openingCheck;
            // All columns are repeated over the storeys once the placement pass is done.
            ColumnPlacement.AddRange(ColumnPlacementResolver.RepeatColumnsAcrossStoreys(_scope, WallLines, RealOutlines, WallOpenings, StairFootprints, StairInfo, _minColumnSpacing, _drawnAlready, FloorFootprints, Model.LocalRoofLevels()));
        }

        /// <summary>Adds columns under spans longer than the relief span (at most 6 m), then repeats and frames them when any were added.</summary>
        private void RelieveLongSpans() {
            // The relief span is the smaller of the maximum spacing and 6 m (6 m when no maximum
            // is set), less the strategy's cut, but not below MinReliefSpanM. For example, a
            // maximum of 5 and a cut of 1 give 4. A maximum of 8 and a cut of 4 give 2, raised to
            // 3.
            double span = _maxColumnSpacing > 0 ? Math.Min(_maxColumnSpacing, 6d) : 6d;
            span = Math.Max(MinReliefSpanM, span - _strategy.ReliefSpanCutM);
            var relieved = ColumnSpanResolver.Relieve(_scope, WallLines, RealOutlines, WallOpenings, StairFootprints, StairInfo, span, _minColumnSpacing, _drawnAlready, _maxColumnSpacing, Cantilevers);
            // Deep beams are judged with the maximum spacing, or 7 m when none is set.
            relieved.AddRange(ColumnSpanResolver.RelieveDeepBeams(_scope, WallLines, RealOutlines, WallOpenings, StairFootprints, span, _minColumnSpacing, _drawnAlready, _maxColumnSpacing > 0 ? _maxColumnSpacing : 7d, Cantilevers));
            ColumnPlacement.AddRange(relieved.Select(a => new ColumnPlacementResolver.Action { Member = a.Member, What = a.What }));
            // Only actions whose text starts with "added" lead to the repeat, framing and
            // connectivity passes.
            if (!relieved.Any(a => a.What.StartsWith("added"))) return;
            ColumnPlacement.AddRange(ColumnPlacementResolver.RepeatColumnsAcrossStoreys(_scope, WallLines, RealOutlines, WallOpenings, StairFootprints, StairInfo, _minColumnSpacing, _drawnAlready, FloorFootprints, Model.LocalRoofLevels()));
            // The beam rules run again so the new columns get framed.
            BeamRules.AddRange(BeamRulesResolver.Resolve(_scope, WallLines, RealOutlines, _slabVoids, SlabLevels, _maxColumnSpacing, _drawnAlready, Cantilevers, _strategy.FrameAlongWalls, _strategy.PrimaryGridFirst, _strategy.WholeOpeningEdges));
            BeamConnectivity.AddRange(BeamConnectivityResolver.Resolve(_scope, WallLines, _drawnAlready, _slabVoids));
        }

        private void SupportSecondaryJunctions() {
            var had = new HashSet<PlacedMember>(_scope);
            var supported = ColumnPlacementResolver.SupportSecondaryJunctions(_scope, WallLines, RealOutlines, WallOpenings, StairFootprints, StairInfo, _drawnAlready, _minColumnSpacing, _strategy.JunctionsOnEveryStorey);
            ColumnPlacement.AddRange(supported);
            if (supported.Count == 0) return;
            // New columns are repeated over the storeys only under a strategy that asks for
            // junctions on every storey.
            if (_strategy.JunctionsOnEveryStorey)
                ColumnPlacement.AddRange(ColumnPlacementResolver.RepeatNewColumnsAcrossStoreys(_scope, WallLines, RealOutlines, WallOpenings, StairFootprints, StairInfo, _minColumnSpacing, _drawnAlready, FloorFootprints, Model.LocalRoofLevels(),
                    _scope.Where(m => m.Type == PlacedMemberType.Column && !had.Contains(m)).ToList()));
            BeamConnectivity.AddRange(BeamConnectivityResolver.Resolve(_scope, WallLines, _drawnAlready, _slabVoids));
        }

        /// <summary>
        /// Seven passes in a fixed order, each timed under its own step name, with every result
        /// appended to ColumnPlacement.
        /// </summary>
        private void FinaliseColumns() {
            Timed("Finalise.KeepInsideBuilding", () => {
                ColumnPlacement.AddRange(ColumnPlacementResolver.KeepInsideBuilding(_scope, WallLines, RealOutlines, WallOpenings, _drawnAlready, _minColumnSpacing));
            });
            Timed("Finalise.AlignAndOrientFinal", () => {
                ColumnPlacement.AddRange(ColumnPlacementResolver.AlignAndOrientFinal(_scope, WallLines, RealOutlines, WallOpenings, StairFootprints, StairInfo, _drawnAlready, _minColumnSpacing, FloorFootprints, Model.LocalRoofLevels()));
            });
            Timed("Finalise.TopLevelColumns.Resolve", () => {
                ColumnPlacement.AddRange(TopLevelColumns.Resolve(_scope, FloorFootprints, _drawnAlready, WallLines).Select(a => new ColumnPlacementResolver.Action { Member = a.Member, What = a.What }));
            });
            Timed("Finalise.FlushFinal", () => {
                ColumnPlacement.AddRange(ColumnPlacementResolver.FlushFinal(_scope, WallLines, RealOutlines, WallOpenings, StairFootprints, StairInfo, _drawnAlready, _minColumnSpacing));
            });
            Timed("Finalise.AlignStacks", () => {
                ColumnPlacement.AddRange(ColumnPlacementResolver.AlignStacks(_scope, WallLines, RealOutlines, WallOpenings, StairFootprints, StairInfo, _drawnAlready, _minColumnSpacing));
            });
            Timed("Finalise.RemoveDuplicates", () => {
                ColumnPlacement.AddRange(ColumnPlacementResolver.RemoveDuplicates(_scope, WallLines, _drawnAlready));
            });
            Timed("Finalise.FollowColumnBelow", () => {
                ColumnPlacement.AddRange(ColumnPlacementResolver.FollowColumnBelow(_scope, WallLines, RealOutlines, WallOpenings, StairFootprints, StairInfo, _drawnAlready, _minColumnSpacing));
            });
        }

        private void SupportCantileverRoots() {
            var had = new HashSet<PlacedMember>(_scope);
            // The cantilever regions are found afresh from the current members. The Cantilevers
            // property is set only later, by ApplyBeamRules.
            ColumnPlacement.AddRange(ColumnPlacementResolver.SupportCantileverRoots(_scope, WallLines, RealOutlines, WallOpenings, StairFootprints, StairInfo, _drawnAlready, _minColumnSpacing, _maxColumnSpacing, CantileverRegions.Find(_scope, FloorFootprints, WallLines)));
            var added = _scope.Where(m => m.Type == PlacedMemberType.Column && !had.Contains(m)).ToList();
            if (added.Count == 0) return;
            ColumnPlacement.AddRange(ColumnPlacementResolver.RepeatNewColumnsAcrossStoreys(_scope, WallLines, RealOutlines, WallOpenings, StairFootprints, StairInfo, _minColumnSpacing, _drawnAlready, FloorFootprints, Model.LocalRoofLevels(), added));
        }

        private void SupportStairCorners() {
            var had = new HashSet<PlacedMember>(_scope);
            ColumnPlacement.AddRange(ColumnPlacementResolver.SupportStairCorners(_scope, WallLines, RealOutlines, WallOpenings, StairFootprints, StairInfo, _drawnAlready, _minColumnSpacing));
            var added = _scope.Where(m => m.Type == PlacedMemberType.Column && !had.Contains(m)).ToList();
            if (added.Count == 0) return;
            ColumnPlacement.AddRange(ColumnPlacementResolver.RepeatNewColumnsAcrossStoreys(_scope, WallLines, RealOutlines, WallOpenings, StairFootprints, StairInfo, _minColumnSpacing, _drawnAlready, FloorFootprints, Model.LocalRoofLevels(), added));
        }

        private void CarryOnCantilevers() {
            // Uses the Cantilevers found by ApplyBeamRules, with the maximum spacing or 7 m as the
            // reach.
            ColumnPlacement.AddRange(ColumnSpanResolver.CarryOnCantilevers(_scope, WallLines, StairFootprints, _drawnAlready, _maxColumnSpacing > 0 ? _maxColumnSpacing : 7d, Cantilevers)
                .Select(a => new ColumnPlacementResolver.Action { Member = a.Member, What = a.What }));
        }

        /// <summary>A column standing on the ground but based on a suspended slab above the lowest level runs down through that slab to the foundation level.</summary>
        private void CarryDownUnderSuspendedSlabs() {
            // With no slab levels there is no lowest level to measure from, so nothing is carried
            // down.
            if (SlabLevels.Count == 0) return;
            double lowest = SlabLevels.Min();
            // Only suspended slabs with a usable outline count.
            var slabs = _scope.Where(m => m.Type == PlacedMemberType.Slab && !m.OnGrade && m.Outline != null && m.Outline.Count >= 3).ToList();
            foreach (var column in _scope.Where(m => m.Type == PlacedMemberType.Column && m.Start != null && m.End != null && (_drawnAlready == null || !_drawnAlready.Contains(m))).ToList()) {
                // bottom is the lower end point itself, so setting its Z below lengthens the
                // column in place.
                var bottom = column.Start.Z <= column.End.Z ? column.Start : column.End;
                double baseZ = bottom.Z;
                // Skips columns based within 0.5 m of the lowest level, those not standing on
                // ground, and those that already have a column below.
                if (baseZ <= lowest + 0.5 || !StandsOnGround(column) || ColumnPlacementResolver.ColumnBelow(column, _scope) != null) continue;
                var at = new Models.Vec3(column.Start.X, column.Start.Y, 0);
                // The slab must lie within 0.3 m of the base height and contain the column or come
                // within SlabEdgeReachM of it.
                var slab = slabs.FirstOrDefault(s => Math.Abs(s.ElevationZ - baseZ) <= 0.3 + 1e-6 && (PointInPolygon(at, s.Outline) || DistanceToPolygonEdge(at, s.Outline) <= SlabEdgeReachM));
                if (slab == null) continue;
                // The footing is at the foundation level, or -2 without one, but never above the
                // base. For example, a base at 3.0 with no foundation level runs down to -2, a
                // drop of 5 m.
                double footingZ = Math.Min(FoundationLevel?.Z ?? -2d, baseZ);
                // A base already at or below the footing level is left as it is.
                if (baseZ - footingZ <= 0.001) continue;
                bottom.Z = footingZ;
                ColumnPlacement.Add(new ColumnPlacementResolver.Action {
                    Member = column.Tag ?? "column",
                    What = string.Format("carried down from z = {0} to the foundation level z = {1}: slab {2} at its base is suspended, not on grade, ", Math.Round(baseZ, 3), Math.Round(footingZ, 3), slab.Tag)
                        + "so the column runs through it to its footing and carries the beams of that level"
                });
            }
        }

        /// <summary>Removes the columns nothing carries, and the beams left floating, until a pass removes nothing.</summary>
        private void RemoveUnsupportedColumns() {
            // At most 8 passes.
            for (int pass = 0; pass < 8; pass++) {
                // The columns are listed before the removal so that those taken out can be found
                // afterwards.
                var columns = _scope.Where(m => m.Type == PlacedMemberType.Column && m.Start != null).ToList();
                var removed = UnsupportedColumns.Remove(_scope, FloorFootprints, _drawnAlready, StairInfo, WallLines, false);
                ColumnPlacement.AddRange(removed.Select(a => new ColumnPlacementResolver.Action { Member = a.Member, What = a.What }));
                // Lets repeated columns stand in for the ones just removed.
                if (removed.Count > 0) ContinueWhereFreed(columns.Where(c => !_scope.Contains(c)).ToList());
                // A pass that both removes columns and drops floating beams settles twice.
                if (removed.Count > 0) Settle();
                var floating = BeamConnectivityResolver.DropFloating(_scope, WallLines, _drawnAlready, _slabVoids);
                BeamConnectivity.AddRange(floating);
                if (removed.Count == 0 && floating.Count == 0) return;
                if (floating.Count > 0) Settle();
            }
        }

        /// <summary>Repeats the columns over the storeys again, and keeps only the new columns that stand near a removed one on a column of their own.</summary>
        private void ContinueWhereFreed(List<PlacedMember> gone) {
            // Repeats all columns over the storeys, then keeps only new columns close to a removed
            // one that stand on a column existing before this call.
            if (gone.Count == 0) return;
            var had = new HashSet<PlacedMember>(_scope);
            var repeated = ColumnPlacementResolver.RepeatColumnsAcrossStoreys(_scope, WallLines, RealOutlines, WallOpenings, StairFootprints, StairInfo, _minColumnSpacing, _drawnAlready, FloorFootprints, Model.LocalRoofLevels());
            var added = _scope.Where(m => m.Type == PlacedMemberType.Column && !had.Contains(m)).ToList();
            var freed = added.Where(a => {
                // Near means within the minimum spacing plus FreedReachM of a removed column's
                // start. For example, with a minimum spacing of 3, a new column 3.5 m from a
                // removed one qualifies, since 3.5 ≤ 4.
                if (!gone.Any(g => Dist2(a.Start, g.Start) <= _minColumnSpacing + FreedReachM)) return false;
                var below = ColumnPlacementResolver.ColumnBelow(a, _scope);
                return below != null && !added.Contains(below);
            }).ToList();
            // Every other new column is taken out again.
            foreach (var extra in added.Except(freed)) _scope.Remove(extra);
            // Only the actions whose Member equals a kept column's Tag are recorded.
            ColumnPlacement.AddRange(repeated.Where(r => freed.Any(f => f.Tag == r.Member)));
        }
}
}
