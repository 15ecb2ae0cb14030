using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Validation.Slabs.Resolution;

/// <summary>
/// Pairs each slab to the Revit Floor (or Roof) it sits under, level by level.
///
/// FORWARD — every slab of a level takes the boundary and openings of the
/// floor it overlaps most. A second slab over a floor another slab already
/// owns is merged into that owner. Further floors a slab also covers get a
/// copy of the slab each.
///
/// BACKWARD — a floor on the level that no slab reached, and that the level's
/// slabs cover less than half of, gets a new slab with the floor's boundary
/// and openings. The new slab takes the thickness and material of the first
/// editable slab (0.2 m of concrete if there is none). On a level holding the
/// slab-on-grade it is built as a slab on grade at the floor's top.
/// </summary>
internal sealed class SlabFloorMatcher {
	/// <summary>
	/// Levels are compared within 1 mm. The levels from LevelsToMatch are rounded to 3 decimals,
	/// which moves them at most 0.0005, so a slab still matches its own rounded level.
	/// </summary>
	private const double LevelTolerance = 0.001;
	/// <summary>A floor covers a slab when their plan overlap is worth plugging.</summary>
	private const double MinOverlapM2 = 0.1;

	/// <summary>
	/// A further floor a slab covers only this much of does not get a slab
	/// copy of its own.
	/// </summary>
	private const double MinExtraOverlapM2 = 0.5;

	/// <summary>Floors and roofs smaller than this are alignment artefacts, not slabs.</summary>
	private const double MinFloorM2 = 0.5;

	/// <summary>
	/// A floor whose plan the slabs of its level already cover by at least
	/// this share gets no new slab.
	/// </summary>
	private const double MinCoveredShare = 0.5;

	/// <summary>
	/// This is the caller's live member list. Merged slabs are removed from it and new slabs are
	/// added to it.
	/// </summary>
	private readonly List<PlacedMember> _members;
	private readonly IReadOnlyList<StructuralLayoutValidator.FloorFootprint> _floors;
	private readonly IReadOnlyList<double> _levels;
	private readonly HashSet<PlacedMember> _matched;
	private readonly List<SlabResolver.Action> _log;
	/// <summary>
	/// A snapshot taken at construction. Slabs added later are never in it, so they are never
	/// matched again. Slabs merged away stay in it, which is why Run also checks _members.
	/// </summary>
	private readonly List<PlacedMember> _slabs;
	private readonly double _fallbackThicknessM;
	private readonly string _fallbackMaterial;
	/// <summary>
	/// Counts across all levels, so the SLAB-F tags stay unique within one Match call.
	/// </summary>
	private int _addedSlabs;

	private SlabFloorMatcher(List<PlacedMember> members,
		IReadOnlyList<StructuralLayoutValidator.FloorFootprint> floors,
		IReadOnlyList<double> levels,
		Func<PlacedMember, bool> isLocked,
		HashSet<PlacedMember> matched,
		List<SlabResolver.Action> log) {
		_members = members;
		_floors = floors;
		_levels = levels;
		_matched = matched;
		_log = log;
		// Only editable slabs with a real outline are re-outlined or merged. Locked slabs still
		// count as coverage in AddSlabsForUncoveredFloors.
		_slabs = members.Where(m =>
			m.Type == PlacedMemberType.Slab && !isLocked(m) && m.Outline != null
				&& m.Outline.Count >= 3).ToList();
		// The fallback is read before any change, from the first editable slab in member order.
		_fallbackThicknessM = _slabs.Count > 0 ? _slabs[0].ThicknessM : 0.2;
		_fallbackMaterial = _slabs.Count > 0 ? _slabs[0].Material : "concrete";
	}

	/// <summary>
	/// Level by level, biggest slab first: each picks the floors it really
	/// sits under, then the floors left uncovered get slabs of their own.
	/// </summary>
	public static void Match(List<PlacedMember> members,
		IReadOnlyList<StructuralLayoutValidator.FloorFootprint> floors,
		IReadOnlyList<double> levels,
		Func<PlacedMember, bool> isLocked,
		HashSet<PlacedMember> matched,
		List<SlabResolver.Action> log) =>
		new SlabFloorMatcher(members, floors, levels, isLocked, matched, log).Run();

	private void Run() {
		foreach (var z in LevelsToMatch()) {
			var floorsHere = StructuralLayoutValidator.FloorsOnLevel(_floors, z);
			if (floorsHere.Count == 0) {
				continue;
			}
			// Each floor has at most one owner per level. A later slab whose best floor is already
			// owned is merged into that owner.
			var used = new Dictionary<StructuralLayoutValidator.FloorFootprint, PlacedMember>();
			// Biggest slab first, so the largest slab claims a floor and smaller duplicates merge
			// into it, not the other way round.
			var slabsHere = _slabs.Where(s => _members.Contains(s) && Math.Abs(Level(s) - z) < LevelTolerance)
				.OrderByDescending(s => Math.Abs(StructuralLayoutValidator.SignedArea(s.Outline))).ToList();
			foreach (var slab in slabsHere) {
				MatchSlab(slab, floorsHere, z, used);
			}
			AddSlabsForUncoveredFloors(floorsHere, z, used, slabsHere.Any(s => s.OnGrade));
		}
	}

	/// <summary>
	/// Every level a slab needs a floor for: a slab's own level and each beam's
	/// level above the ground.
	/// </summary>
	private List<double> LevelsToMatch() {
		var levels = _slabs.Select(Level).ToList();
		// With no design levels the ground is -infinity, so every beam level counts.
		var ground = _levels != null && _levels.Count > 0 ? _levels.Min() : double.NegativeInfinity;
		foreach (var beam in _members.Where(m => m.Type == PlacedMemberType.Beam && m.Start != null)) {
			var z = LevelOf(beam.Start!.Z);

			// A beam at the ground level is a foundation tie; the floor slabs
			// there match through their own slabs.
			if (z > ground + 0.5) {
				levels.Add(z);
			}
		}
		// Rounding to the millimetre lets heights that differ by float noise collapse under
		// Distinct.
		return levels.Select(v => Math.Round(v, 3)).Distinct().ToList();
	}

	/// <summary>
	/// The level a slab floors: the declared level for a room slab, its own
	/// elevation for the slab-on-grade.
	/// </summary>
	private double Level(PlacedMember s) => s.OnGrade ? s.ElevationZ : LevelOf(s.ElevationZ);

	/// <summary>The design level a height belongs to; between-levels heights stay as they are.</summary>
	private double LevelOf(double z) {
		if (_levels == null || _levels.Count == 0) {
			return z;
		}
		var nearest = _levels.OrderBy(l => Math.Abs(l - z)).First();
		// Only heights within 0.3 m snap. With levels 0 and 3.0, z = 2.8 gives 3.0, but z = 2.6
		// stays 2.6. On a tie, the level listed first wins.
		return Math.Abs(nearest - z) <= 0.3 ? nearest : z;
	}

	/// <summary>
	/// One slab against the level's floors: the slab takes the floor it
	/// overlaps most. If another slab already owns that floor, this slab's
	/// openings go into the owner and the slab is removed; otherwise the
	/// slab follows the floor and the further floors it covers get copies.
	/// </summary>
	private void MatchSlab(PlacedMember slab, List<StructuralLayoutValidator.FloorFootprint> floorsHere, double z,
		Dictionary<StructuralLayoutValidator.FloorFootprint, PlacedMember> used) {
		// Only floors sharing more than 0.1 m² count. The most-shared floor comes first.
		var ranked = floorsHere
			.Select(f => (floor: f, shared: StructuralLayoutValidator.SharedArea(slab.Outline, f)))
			.Where(k => k.shared > MinOverlapM2)
			.OrderByDescending(k => k.shared)
			.ToList();
		// A slab over no floor keeps its own outline and is not marked matched.
		if (ranked.Count == 0) {
			return;
		}
		var best = ranked[0].floor;
		// Only the openings move into the owner. The owner's outline is already the floor's.
		if (used.TryGetValue(best, out var segment)) {
			// The second slab re-draws a region the first already owns: the
			// overlap goes into the owner and the latter slab is gone.
			segment.Holes.AddRange(slab.Holes ?? new List<List<Vec3>>());
			_members.Remove(slab);
			_log.Add(new SlabResolver.Action {
				Member = SlabCommon.Tag(slab),
				What = "merged into slab " + SlabCommon.Tag(segment) + ", which already follows the Revit Floor under both"
			});
			return;
		}
		// A slab on grade sits at the floor's top; any other slab sits at the level height.
		SlabFloorOutlines.Apply(slab, best, slab.OnGrade ? best.TopZ : z);
		used[best] = slab;
		_matched.Add(slab);
		_log.Add(new SlabResolver.Action {
			Member = SlabCommon.Tag(slab),
			What = $"boundary replaced by the Revit {SlabFloorOutlines.Kind(best)}'s actual boundary "
				+ $"on its level ({best.Outline.Count} points, {best.Holes?.Count ?? 0} opening(s))"
		});
		AddSlabsForOtherFloors(slab, ranked.Skip(1), z, used);
	}

	/// <summary>
	/// Slabs cast as one piece over more than one floor: each further floor
	/// not yet owned and covered by at least <see cref="MinExtraOverlapM2"/>
	/// gets a copy of the slab with its own boundary and openings.
	/// </summary>
	private void AddSlabsForOtherFloors(PlacedMember slab,
		IEnumerable<(StructuralLayoutValidator.FloorFootprint floor, double shared)> others, double z,
		Dictionary<StructuralLayoutValidator.FloorFootprint, PlacedMember> used) {
		// The original slab counts as the first piece, so the first copy is tagged -F2.
		var added = 1;
		foreach (var (floor, shared) in others) {
			// A further floor needs at least 0.5 m² of overlap, more than the 0.1 m² that ranked
			// it.
			if (used.ContainsKey(floor) || shared < MinExtraOverlapM2) {
				continue;
			}
			var extra = new PlacedMember {
				Type = PlacedMemberType.Slab,
				Tag = $"{SlabCommon.Tag(slab)}-F{++added}",
				ThicknessM = slab.ThicknessM,
				Material = slab.Material,
				Reason = slab.Reason,
				OnGrade = slab.OnGrade
			};
			// The copy takes the original's height, which Apply has already set.
			SlabFloorOutlines.Apply(extra, floor, slab.ElevationZ);
			_members.Add(extra);
			// Marking the copy as owner makes a smaller slab whose best floor is this one merge
			// into the copy.
			used[floor] = extra;
			_matched.Add(extra);
			_log.Add(new SlabResolver.Action {
				Member = extra.Tag!,
				What = $"added: slab {SlabCommon.Tag(slab)} also covered another Revit Floor on this level "
					+ "— one slab per floor"
			});
		}
	}

	/// <summary>
	/// Every Floor/Roof on the level that no slab reached, that is not an
	/// artefact and that the level's slabs cover less than half of gets a new
	/// slab: the fallback thickness and material, the floor's own boundary
	/// and openings, and slab-on-grade status when the level holds one.
	/// </summary>
	private void AddSlabsForUncoveredFloors(
		List<StructuralLayoutValidator.FloorFootprint> floorsHere, double z,
		Dictionary<StructuralLayoutValidator.FloorFootprint, PlacedMember> used, bool onGrade) {
		foreach (var floor in floorsHere.Where(f => !used.ContainsKey(f))) {
			var area = Math.Abs(StructuralLayoutValidator.SignedArea(floor.Outline));
			// Every slab on the level counts, including locked slabs and slabs added earlier in
			// this loop. Overlaps are summed, so overlapping slabs can count the same area twice.
			var covered = _members
				.Where(m => m.Type == PlacedMemberType.Slab && m.Outline != null && m.Outline.Count >= 3
					&& Math.Abs((m.OnGrade ? m.ElevationZ : LevelOf(m.ElevationZ)) - z) < LevelTolerance)
				.Sum(m => StructuralLayoutValidator.SharedArea(m.Outline, floor));
			// Example: for a 20 m² floor with 10 m² already covered, 10 ≥ 0.5 × 20, so no slab is
			// added.
			if (area < MinFloorM2 || covered >= MinCoveredShare * area) {
				continue;
			}
			var slab = new PlacedMember {
				Type = PlacedMemberType.Slab,
				Tag = $"SLAB-F{++_addedSlabs}",
				ThicknessM = _fallbackThicknessM,
				Material = _fallbackMaterial
			};
			slab.OnGrade = onGrade;
			slab.Reason = onGrade
				? "slab on grade: the ground floor resting on the compacted fill under it, so no beams carry it "
					+ "and its thickness is the Revit floor's own (added automatically)"
				: "structural slab following the Revit Floor on this level, its boundary and openings (added automatically)";
			SlabFloorOutlines.Apply(slab, floor, onGrade ? floor.TopZ : z);
			_members.Add(slab);
			_matched.Add(slab);
			_log.Add(new SlabResolver.Action {
				Member = slab.Tag!,
				What = $"added: the Revit {SlabFloorOutlines.Kind(floor)} on level z = {SlabCommon.R(z)} "
					+ $"({SlabCommon.R(area)} m²) had no slab — one now follows its boundary and openings"
			});
		}
	}
}
