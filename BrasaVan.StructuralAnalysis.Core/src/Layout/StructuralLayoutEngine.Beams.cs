/*
 * The beam stages of the layout engine work on the shared member list _scope in place.
 * ResolveBeams aligns, trims, splits and connects the beams. ApplyBeamRules frames them, either
 * with the framed-mode rules or with the wall-bearing framing. The drop steps then remove beams
 * with no length, stubs and duplicates. Each change is recorded as an action in the engine's
 * lists, so every removal leaves a reason text in BeamConnectivity. Members in _drawnAlready are
 * never removed here, and ExistingBeams also shields a beam from the stub and duplicate passes.
 */
using BrasaVan.StructuralAnalysis.Core.Validation;
using BrasaVan.StructuralAnalysis.Core.Validation.Slabs;
using BrasaVan.StructuralAnalysis.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using static BrasaVan.StructuralAnalysis.Core.Validation.StructuralLayoutValidator;

namespace BrasaVan.StructuralAnalysis.Core.Layout {
/// <summary>Beam steps: aligning, trimming and framing the beams, and dropping stubs, duplicates and beams with no length.</summary>
public sealed partial class StructuralLayoutEngine {
        /// <summary>
        /// Flattens every floor footprint into one ring list, outline first and then its holes,
        /// with a null Holes read as no holes; BeamAxisAligner receives these rings.
        /// </summary>
        private List<IReadOnlyList<Models.Vec3>> FloorEdges() => FloorFootprints
            .SelectMany(f => (f.Holes ?? new List<List<Models.Vec3>>()).Prepend(f.Outline))
            .Cast<IReadOnlyList<Models.Vec3>>()
            .ToList();

        private void ResolveBeams() {
            // BeamAxis and BeamTrims are assigned here, so whatever they held before is replaced;
            // the later steps in this method and in Settle only append.
            BeamAxis = BeamAxisAligner.Align(_scope, WallLines, _drawnAlready, FloorEdges());
            // The slab voids are passed as their corner polygons only.
            BeamTrims = BeamColumnTrimmer.Trim(_scope, WallLines, RealOutlines, _slabVoids.Select(v => v.Corners).ToList());
            // Trimming moves the beam ends, so the axes are aligned again.
            BeamAxis.AddRange(BeamAxisAligner.Align(_scope, WallLines, _drawnAlready, FloorEdges()));
            // Beams crossing stair openings are split only after the axes are final, so the split
            // pieces start from aligned, trimmed ends.
            StairActions.AddRange(StairStructureResolver.SplitBeamsCrossingOpenings(_scope, StairFootprints, StairInfo, RealOutlines, _drawnAlready));
            // Connectivity runs last so it sees the split pieces.
            BeamConnectivity.AddRange(BeamConnectivityResolver.Resolve(_scope, WallLines, _drawnAlready, _slabVoids));
        }

        private void ApplyBeamRules() {
            // In wall-bearing mode only the openings and transfers are framed; the column removal,
            // the wall beams and the rule pass below are skipped.
            if (Settings.Mode == LayoutMode.WallBearing) {
                ApplyWallBearingBeams();
            } else {
                ColumnPlacement.AddRange(UnsupportedColumns.Remove(_scope, FloorFootprints, _drawnAlready, StairInfo, WallLines, true).Select(a => new ColumnPlacementResolver.Action { Member = a.Member, What = a.What }));
                // Members are compared by reference: any column in _scope afterwards that is not
                // in this set was added by the wall beams.
                var had = new HashSet<PlacedMember>(_scope);
                List<WallBeamResolver.Action> wallBeams = null;
                // Timed runs the lambda before it returns, so wallBeams is set by the time it is
                // read at the InsertRange below.
                Timed("BeamRules.WallBeams", () => {
                    wallBeams = WallBeamResolver.Resolve(_scope, WallLines, RealOutlines, WallOpenings, StairFootprints, StairInfo, SlabLevels, _minColumnSpacing, _drawnAlready, Model.LocalRoofs.Select(r => (r.TopZ, r.Outline)).ToList());
                });
                // Columns the wall beams added are repeated over the storeys.
                var added = _scope.Where(m => m.Type == PlacedMemberType.Column && !had.Contains(m)).ToList();
                if (added.Count > 0) ColumnPlacement.AddRange(ColumnPlacementResolver.RepeatNewColumnsAcrossStoreys(_scope, WallLines, RealOutlines, WallOpenings, StairFootprints, StairInfo, _minColumnSpacing, _drawnAlready, FloorFootprints, Model.LocalRoofLevels(), added));
                // Cantilevers are found only after the wall beams and their repeated columns are
                // in place, and the rule pass uses them.
                Cantilevers = CantileverRegions.Find(_scope, FloorFootprints, WallLines);
                Timed("BeamRules.Rules", () => BeamRules = BeamRulesResolver.Resolve(_scope, WallLines, RealOutlines, _slabVoids, SlabLevels, _maxColumnSpacing, _drawnAlready, Cantilevers, _strategy.FrameAlongWalls, _strategy.PrimaryGridFirst, _strategy.WholeOpeningEdges));
                // BeamRules was just reassigned by the rule pass, so the wall-beam actions are put
                // in front of the rule actions, each tagged with a fixed rule text.
                BeamRules.InsertRange(0, wallBeams.Select(a => new BeamRulesResolver.Action { Rule = "beam along every perimeter and load-bearing wall", Member = a.Member, What = a.What }));
                BeamConnectivity.AddRange(BeamConnectivityResolver.Resolve(_scope, WallLines, _drawnAlready, _slabVoids));
            }
        }

        private void ApplyWallBearingBeams() {
            // Beams over the wall openings and the transfers.
            var framed = WallBearingFraming.Resolve(_scope, WallLines, RealOutlines, WallOpenings, StairFootprints, StairInfo, SlabLevels, _minColumnSpacing, _drawnAlready);
            BeamRules.AddRange(framed.Select(a => new BeamRulesResolver.Action { Rule = "wall-bearing layout: beams over openings and transfers", Member = a.Member, What = a.What }));
            // Null is passed where the framed mode passes the slab voids.
            BeamConnectivity.AddRange(BeamConnectivityResolver.Resolve(_scope, WallLines, _drawnAlready, null));
        }

        private void FrameFinalColumns() {
            // Appends to BeamRules, so the framing of the final columns follows the earlier rule
            // actions.
            BeamRules.AddRange(BeamRulesResolver.FrameColumns(_scope, WallLines, RealOutlines, _slabVoids, _maxColumnSpacing, _drawnAlready, _strategy.FrameAlongWalls));
        }

        /// <summary>Removes the new beams no longer than their own depth, unless another beam's end rests on them.</summary>
        private void DropStubBeams() {
            // A stub is a new beam whose end-to-end Dist2 is at most its own depth. For example, a
            // beam 0.4 m long and 0.5 m deep goes unless CarriesABeamEnd holds. ToList fixes the
            // set of candidates first, so _scope can be changed inside the loop.
            foreach (var beam in _scope.Where(m => m.Type == PlacedMemberType.Beam && m.Start != null && m.End != null && !ExistingBeams.Is(m) && (_drawnAlready == null || !_drawnAlready.Contains(m)) && Dist2(m.Start, m.End) <= m.DepthM && !CarriesABeamEnd(m)).ToList()) {
                _scope.Remove(beam);
                BeamConnectivity.Add(new BeamConnectivityResolver.Action {
                    Member = Tag(beam),
                    What = string.Format("removed: only {0} m long, shorter than its own depth of {1} m: a stub left between a column and the next support is not a member", Math.Round(Dist2(beam.Start, beam.End), 3), Math.Round(beam.DepthM, 3))
                });
            }
        }

        /// <summary>
        /// True when another beam's end rests on the stub and that end has no column or wall under
        /// it, or when CantileverTipsUnder finds a tip over the stub for any other beam.
        /// </summary>
        private bool CarriesABeamEnd(PlacedMember stub) {
            // Only columns with a Start point are passed to the vertical-support test.
            var columns = _scope.Where(m => m.Type == PlacedMemberType.Column && m.Start != null).ToList();
            double tol = 0.05;
            var others = _scope.Where(o => o.Type == PlacedMemberType.Beam && !ReferenceEquals(o, stub) && o.Start != null && o.End != null).ToList();
            // An end already resting on a column or wall has its own support, so it does not keep
            // the stub.
            return others.Any(o => new[] { o.Start, o.End }.Any(p => BeamCarriesBeamEnd(stub, o, p, tol) && !EndOnVerticalSupport(p, columns, WallLines, tol)))
                || others.Any(o => CantileverTipsUnder(o, new[] { stub }).Count > 0);
        }

        /// <summary>Removes a beam drawn twice, and a beam lying wholly inside another on the same line and level. Existing and drawn beams are kept.</summary>
        private void DropDuplicateBeams() {
            // A snapshot of the beams. Every pair is compared once, j after i, which is quadratic
            // in the beam count.
            var beams = _scope.Where(m => m.Type == PlacedMemberType.Beam && m.Start != null && m.End != null).ToList();
            double tol = 0.05;
            for (int i = 0; i < beams.Count; i++) {
                for (int j = i + 1; j < beams.Count; j++) {
                    // The snapshot still holds beams removed earlier in this pass, so such pairs
                    // are skipped.
                    if (!_scope.Contains(beams[i]) || !_scope.Contains(beams[j])) continue;
                    if (SameBeam(beams[i], beams[j])) {
                        PlacedMember keep, drop;
                        // Keeps i unless only j is existing or drawn, in which case j is kept and
                        // i goes.
                        if (!IsKept(beams[j]) || IsKept(beams[i])) {
                            keep = beams[i];
                            drop = beams[j];
                        } else {
                            keep = beams[j];
                            drop = beams[i];
                        }
                        // When both beams are existing or drawn, neither is removed.
                        if (IsKept(drop)) continue;
                        _scope.Remove(drop);
                        BeamConnectivity.Add(new BeamConnectivityResolver.Action { Member = Tag(drop), What = "removed: the same beam as " + Tag(keep) + " (same line, level and ends), drawn twice" });
                    } else {
                        PlacedMember inner = null, outer = null;
                        if (LiesInside(beams[i], beams[j])) {
                            inner = beams[i];
                            outer = beams[j];
                        } else if (LiesInside(beams[j], beams[i])) {
                            inner = beams[j];
                            outer = beams[i];
                        }
                        // A protected inner beam stays. The outer beam takes the larger width and
                        // depth of the two before the inner one is removed.
                        if (inner == null || IsKept(inner)) continue;
                        outer.WidthM = Math.Max(outer.WidthM, inner.WidthM);
                        outer.DepthM = Math.Max(outer.DepthM, inner.DepthM);
                        _scope.Remove(inner);
                        BeamConnectivity.Add(new BeamConnectivityResolver.Action {
                            Member = Tag(inner),
                            What = "removed: it lies wholly inside beam " + Tag(outer) + " on the same line and level, so it is the same beam; " + Tag(outer) + " keeps the larger section of the two"
                        });
                    }
                }
            }

            // The sums of the end heights are compared, so the mean levels must agree within tol.
            // The ends may match in either direction. For example, (0,0,3)-(4,0,3) against
            // (4,0,3.02)-(0,0,3.01) gives sums of 6 and 6.03, within 0.1, with the ends matching
            // reversed.
            bool SameBeam(PlacedMember a, PlacedMember b) =>
                Math.Abs(a.Start.Z + a.End.Z - (b.Start.Z + b.End.Z)) <= 2 * tol
                && ((Dist2(a.Start, b.Start) <= tol && Dist2(a.End, b.End) <= tol) || (Dist2(a.Start, b.End) <= tol && Dist2(a.End, b.Start) <= tol));

            // Only an outer beam running along X or along Y qualifies. The inner beam must run the
            // same way, lie on the same line within tol and stay within the outer span. For
            // example, outer (0,0)-(6,0) and inner (2,0.02)-(4,0.02) give offsets 0 and 0.02 and a
            // range of 2..4 inside -0.05..6.05, so the inner beam lies inside.
            bool LiesInside(PlacedMember innerBeam, PlacedMember outerBeam) {
                if (Math.Abs(innerBeam.Start.Z + innerBeam.End.Z - (outerBeam.Start.Z + outerBeam.End.Z)) > 2 * tol) return false;
                bool alongX = Math.Abs(outerBeam.End.Y - outerBeam.Start.Y) <= tol && Math.Abs(outerBeam.End.X - outerBeam.Start.X) > tol;
                bool alongY = Math.Abs(outerBeam.End.X - outerBeam.Start.X) <= tol && Math.Abs(outerBeam.End.Y - outerBeam.Start.Y) > tol;
                if (!alongX && !alongY) return false;
                bool innerAlongX = Math.Abs(innerBeam.End.Y - innerBeam.Start.Y) <= tol;
                bool innerAlongY = Math.Abs(innerBeam.End.X - innerBeam.Start.X) <= tol;
                // A perpendicular inner beam fails here even if it touches the outer line.
                if (alongX ? !innerAlongX : !innerAlongY) return false;
                return Math.Abs(Offset(innerBeam) - Offset(outerBeam)) <= tol && Low(innerBeam) >= Low(outerBeam) - tol && High(innerBeam) <= High(outerBeam) + tol;

                double Offset(PlacedMember m) => alongX ? (m.Start.Y + m.End.Y) / 2 : (m.Start.X + m.End.X) / 2;
                double Low(PlacedMember m) => alongX ? Math.Min(m.Start.X, m.End.X) : Math.Min(m.Start.Y, m.End.Y);
                double High(PlacedMember m) => alongX ? Math.Max(m.Start.X, m.End.X) : Math.Max(m.Start.Y, m.End.Y);
            }

            bool IsKept(PlacedMember m) => ExistingBeams.Is(m) || (_drawnAlready != null && _drawnAlready.Contains(m));
        }

        /// <summary>
        /// Removes non-drawn beams with ends under 0.05 apart. Unlike the stub and duplicate
        /// passes, ExistingBeams does not protect them. The caller's text follows "removed: ".
        /// </summary>
        private void DropDegenerateBeams(string why) {
            foreach (var beam in _scope.Where(m => m.Type == PlacedMemberType.Beam && m.Start != null && m.End != null && (_drawnAlready == null || !_drawnAlready.Contains(m)) && Dist2(m.Start, m.End) < 0.05).ToList()) {
                _scope.Remove(beam);
                BeamConnectivity.Add(new BeamConnectivityResolver.Action { Member = Tag(beam), What = "removed: " + why });
            }
        }
}
}
