using System.Collections.Generic;
using System;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Validation.Slabs.Resolution;

internal static class SlabFloorOutlines {
	/// <summary>
	/// Sent slabs with no outline get their boundary from the model's Revit
	/// Floors and Roofs on their level. Several floors on a level give the
	/// slab the biggest one's boundary and openings; the slab is then repeated
	/// once per further floor so no floor is left uncovered. A slab with no
	/// floor on its level is removed. Keep-listed slabs are left alone.
	/// </summary>
	public static List<SlabResolver.Action> TakeFromFloors(List<PlacedMember>? members,
		IReadOnlyList<StructuralLayoutValidator.FloorFootprint> floors, ICollection<PlacedMember>? keep) {
		var actions = new List<SlabResolver.Action>();
		if (members == null) {
			return actions;
		}
		// The list is copied because the loop removes from and adds to members.
		var unsent = members.Where(m => m.Type == PlacedMemberType.Slab
				&& (m.Outline == null || m.Outline.Count < 3) && (keep == null || !keep.Contains(m))).ToList();
		foreach (var slab in unsent) {
			// Any slab is a floor over its level, whichever way it carries
			// load, so it takes the boundary of the floor drawn there.
			var ranked = StructuralLayoutValidator.FloorsOnLevel(floors, slab.ElevationZ)
				.OrderByDescending(f => Math.Abs(StructuralLayoutValidator.SignedArea(f.Outline))).ToList();
			if (ranked.Count == 0) {
				members.Remove(slab);
				actions.Add(new SlabResolver.Action {
					Member = SlabCommon.Tag(slab),
					What = $"not built: sent without an outline, and no Revit Floor or Roof on its level "
						+ $"(z = {SlabCommon.R(slab.ElevationZ)}) to take one from — send its outline"
				});
				continue;
			}
			Apply(slab, ranked[0], slab.OnGrade ? ranked[0].TopZ : slab.ElevationZ);
			// Unlike the matcher, there is no overlap threshold: every other floor on the level
			// gets a copy.
			AddSlabsForOtherFloors(members, slab, ranked.Skip(1));
			actions.Add(new SlabResolver.Action {
				Member = SlabCommon.Tag(slab),
				What = "outline and openings taken from the Revit " + Kind(ranked[0]) + " on its level"
					+ (ranked.Count > 1 ? $" — {ranked.Count} floor regions there, one slab each" : "")
			});
		}
		return actions;
	}

	/// <summary>
	/// The slab takes the floor's outline and openings, moved to the given
	/// level height; its own openings that reach into the floor are kept.
	/// </summary>
	public static void Apply(PlacedMember slab, StructuralLayoutValidator.FloorFootprint floor, double levelZ) {
		// Computed before the outline is replaced. An opening is kept if any one of its points
		// lies inside the new floor outline. Kept openings keep their own heights.
		var kept = (slab.Holes ?? new List<List<Vec3>>())
			.Where(h => h != null && h.Count >= 3
				&& h.Any(p => StructuralLayoutValidator.PointInPolygon(p, floor.Outline))).ToList();
		// New points at the given height, so the slab shares no list with the floor.
		slab.Outline = AtLevel(floor.Outline, levelZ);
		slab.Holes = (floor.Holes ?? new List<List<Vec3>>()).Select(h => AtLevel(h, levelZ)).ToList();
		// The floor's openings come first, then the slab's kept ones.
		slab.Holes.AddRange(kept);
		slab.ElevationZ = levelZ;
	}

	public static string Kind(StructuralLayoutValidator.FloorFootprint floor) => floor.IsRoof ? "Roof" : "Floor";

	/// <summary>
	/// The further floors an unsent slab also covers each get their own slab.
	/// </summary>
	private static void AddSlabsForOtherFloors(List<PlacedMember> members, PlacedMember slab,
		IEnumerable<StructuralLayoutValidator.FloorFootprint> floors) {
		// The original counts as the first piece, so the first copy is tagged -F2.
		var added = 1;
		foreach (var floor in floors) {
			var extra = new PlacedMember {
				Type = PlacedMemberType.Slab,
				Tag = $"{SlabCommon.Tag(slab)}-F{++added}",
				ThicknessM = slab.ThicknessM,
				Material = slab.Material,
				Reason = slab.Reason
			};
			// The copy takes the height Apply already gave the original. OnGrade is set afterwards
			// and does not change it.
			Apply(extra, floor, slab.ElevationZ);
			extra.OnGrade = slab.OnGrade;
			members.Add(extra);
		}
	}

	private static List<Vec3> AtLevel(IEnumerable<Vec3> points, double z) =>
		points.Select(p => new Vec3(p.X, p.Y, z)).ToList();
}
