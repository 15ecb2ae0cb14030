using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Validation;
using BrasaVan.StructuralAnalysis.Core.Validation.Slabs.Recesses;
using BrasaVan.StructuralAnalysis.Core.Validation.Slabs.Resolution;
using BrasaVan.StructuralAnalysis.Core.Validation.Slabs.Thickness;
using static BrasaVan.StructuralAnalysis.Core.Validation.StructuralLayoutValidator;

namespace BrasaVan.StructuralAnalysis.Core.Layout {
/// <summary>Floor-slab steps: the slab levels, the drawn panels, the finished slabs, the recesses and the sizing.</summary>
public sealed partial class StructuralLayoutEngine {
        /// <summary>
        /// Keeps a new suspended slab at a local roof's top when the two are 0.02 to 0.3 m apart.
        /// The slab must be no larger than 1.2 times the roof, and its centre must lie inside the
        /// roof. Example: a slab at z = 3.10 under a roof top at 3.25 is 0.15 m off, so it moves to
        /// 3.25. A slab that fits two roofs ends at the later one.
        /// </summary>
        private List<BrasaVan.StructuralAnalysis.Core.Validation.Slabs.Resolution.SlabResolver.Action> KeepAnnexRoofLevels() {
            var kept = new List<BrasaVan.StructuralAnalysis.Core.Validation.Slabs.Resolution.SlabResolver.Action>();
            foreach (var roof in Model.LocalRoofs.Where(r => r.Outline != null && r.Outline.Count >= 3))
                foreach (var slab in _scope.Where(m => m.Type == PlacedMemberType.Slab && !m.OnGrade && m.Outline != null && m.Outline.Count >= 3 && (_drawnAlready == null || !_drawnAlready.Contains(m)))) {
                    double from = Math.Abs(slab.ElevationZ - roof.TopZ);
                    // Closer than 0.02 m the slab already sits at the roof. Beyond 0.3 m it
                    // belongs to another level. The 1e-6 lets a gap of exactly 0.3 count.
                    if (from <= 0.02 || from > 0.3 + 1e-6) continue;
                    double slabArea = Math.Abs(SignedArea(slab.Outline)), roofArea = Math.Abs(SignedArea(roof.Outline));
                    // The centre is the average of the vertices, not the area centroid.
                    var center = new Models.Vec3(slab.Outline.Average(p => p.X), slab.Outline.Average(p => p.Y), 0);
                    // Zero-area slabs are skipped. The factor 1.2 allows a slab to overhang its
                    // roof a little.
                    if (slabArea < 1e-6 || slabArea > 1.2 * roofArea || !PointInPolygon(center, roof.Outline)) continue;
                    double was = slab.ElevationZ;
                    slab.ElevationZ = roof.TopZ;
                    kept.Add(new BrasaVan.StructuralAnalysis.Core.Validation.Slabs.Resolution.SlabResolver.Action() {
                        Member = Tag(slab),
                        What = string.Format("kept at its annex roof, z = {0}, not moved to the main storey at z = {1}: ", Math.Round(roof.TopZ, 3), Math.Round(was, 3))
                        + "an annex is framed at its own roof, and joins the main building only where its roof is at the same level"
                    });
                }
            return kept;
        }

        private void ResolveSlabs() {
            SlabActions = SlabResolver.Resolve(_scope, WallLines, _slabVoids, SlabLevels, _drawnAlready, FloorFootprints, Model.SlabFloors);
            // The annex roof level: a slab drawn level with a local roof belongs to the annex,
            // not to the main storey, and stays at the roof's level.
            SlabActions.AddRange(KeepAnnexRoofLevels());
            // What was done to the slabs while preparing the members comes first.
            SlabActions.InsertRange(0, _slabsFromFloors);
            // The recessed areas of the rooms. Runs after Resolve so the main panel is judged by
            // its own rules, not as one panel spanning the recess.
            var recesses = RecessedAreas.Detect(Model.Rooms, FloorFootprints, SlabLevels, Settings.Recesses);
            Recesses = RecessedAreas.Resolve(_scope, recesses, _drawnAlready);
            SlabActions.AddRange(Recesses.Select(r => new SlabResolver.Action { Member = r.Panel?.Tag ?? r.Main?.Tag ?? r.Region.Kind, What = r.What }));
        }

        private void SizeMembers() {
            BeamConnectivity.AddRange(BrasaVan.StructuralAnalysis.Core.Validation.BeamConnectivity.BeamEndReach.Snap(_scope, WallLines, m => _drawnAlready != null && _drawnAlready.Contains(m)));
            // Settings are copied here, just before the thickness step, and Validate reads these
            // same values afterwards.
            this.SlabSystemKey = Settings.SlabSystemKey; this.SlabSystem = Settings.SlabSystem; this.SlabLevelMode = Settings.SlabLevelMode;
            SlabActions.AddRange(SlabThickness.Apply(_scope, WallLines, _drawnAlready, SlabSystem, SlabSystemKey, SlabLevelMode).Select(a => new SlabResolver.Action { Member = a.Member, What = a.What }));
            BeamSizing = BeamRulesResolver.Size(_scope, _drawnAlready, WallLines, WallOpenings);
            // Runs after Size, because a stub is judged against the depth Size gives the beam.
            DropStubBeams();
            DropDuplicateBeams();
        }


        /// <summary>Checks the layout against the validator's rules, adds the findings on uncovered walls, and lets the review of existing members weigh them.</summary>
        public System.Collections.Generic.List<LayoutViolation> Validate(System.Collections.Generic.IReadOnlyList<PlacedMember> scope) {
            // 0.05 is the tolerance the validator checks positions with.
            var found = BrasaVan.StructuralAnalysis.Core.Validation.StructuralLayoutValidator.Validate(scope, WallLines, 0.05, _minColumnSpacing, _maxColumnSpacing, RealOutlines, WallOpenings, StairFootprints, RoomBoundaries, SlabLevels, ShaftFootprints, StairInfo, ShaftTops, FloorFootprints, SlabSystem, SlabSystemKey, SlabLevelMode, Model.LocalRoofLevels(), Model.SlabFloors);
            found.AddRange(UncoveredWalls.Violations(scope, WallCover));
            ExistingMemberReview.Apply(found, scope);
            return found;
        }
}
}
