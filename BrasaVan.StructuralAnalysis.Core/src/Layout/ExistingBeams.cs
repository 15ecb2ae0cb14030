/*
 * Brings beams already drawn in the building model into the generated layout. ClassifyIfc and
 * ClassifyRevit decide from a source element's class and type whether it counts as a beam and what
 * role it gets. Usable keeps the snapshot's beams that have a section, are longer than their depth
 * and run along X or Y, and it straightens each one onto its axis and snaps its top to a nearby
 * level. MarkCarryingWalls uses those beam ends to flag non-structural walls that hold one, and
 * AddTo turns the beams into placed members numbered MB1, MB2 in the order Usable returns them. Is
 * finds those members again by the "existing " prefix that AddTo writes into Reason.
 */
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Validation;

namespace BrasaVan.StructuralAnalysis.Core.Layout;

public static class ExistingBeams
{
    /// <summary>
    /// The prefix check is ordinal and case-sensitive, and it matches the Reason text AddTo builds
    /// from "existing " plus the role.
    /// </summary>
    public static bool Is(PlacedMember m) => m.Type == PlacedMemberType.Beam && m.Reason != null && m.Reason.StartsWith("existing ", StringComparison.Ordinal);
    /// <summary>
    /// Include says whether the element joins the layout, Role is a lowercase kind name, and Reason
    /// explains an exclusion and is empty when the element is included.
    /// </summary>
    public sealed record Verdict(bool Include, string Role, string Reason);

    /// <summary>
    /// Class names are compared case-insensitively, so any class beginning with IfcBeam passes. A
    /// predefined type of "joist" gives (true, "joist"), while an empty, NOTDEFINED or USERDEFINED
    /// type gives the generic "beam" role.
    /// </summary>
    public static ExistingBeams.Verdict ClassifyIfc(string ifcClass, string predefinedType)
    {
        // A null type is read as empty, so it falls through to the "beam" role.
        var t = (predefinedType ?? "").Trim().ToUpperInvariant();
        if (string.Equals(ifcClass, "IfcMember", StringComparison.OrdinalIgnoreCase)) return new(false, "member", "IfcMember (brace or other member), not a beam");
        if (string.Equals(ifcClass, "IfcPlate", StringComparison.OrdinalIgnoreCase)) return new(false, "plate", "IfcPlate, not a beam");
        if (!ifcClass.StartsWith("IfcBeam", StringComparison.OrdinalIgnoreCase)) return new(false, "other", ifcClass + " is not a beam");
        if (t == "LINTEL") return new(false, "lintel", "lintel over an opening: it spans the opening, not a line of supports");
        var role = t is "" or "NOTDEFINED" or "USERDEFINED" ? "beam" : t.ToLowerInvariant();
        return new(true, role, "");
    }

    /// <summary>
    /// Brace types are tested before the Beam test so they get the role "brace" rather than
    /// "other". A usage of "Girder" gives (true, "girder"), and an empty usage or "Automatic" gives
    /// "beam".
    /// </summary>
    public static ExistingBeams.Verdict ClassifyRevit(string structuralType, string structuralUsage)
    {
        var u = (structuralUsage ?? "").Trim();
        var t = (structuralType ?? "").Trim();
        if (t.Equals("Brace", StringComparison.OrdinalIgnoreCase) || t.Equals("KickerBracing", StringComparison.OrdinalIgnoreCase)) return new(false, "brace", "structural type " + t + ", not a beam");
        if (!t.Equals("Beam", StringComparison.OrdinalIgnoreCase)) return new(false, "other", "structural type " + t + " is not a beam");
        if (u.IndexOf("Bracing", StringComparison.OrdinalIgnoreCase) >= 0 || u.Equals("Brace", StringComparison.OrdinalIgnoreCase)) return new(false, "brace", "structural usage " + u + ", not a beam");
        return new(true, u.Length == 0 || u.Equals("Automatic", StringComparison.OrdinalIgnoreCase) ? "beam" : u.ToLowerInvariant(), "");
    }

    public static List<(ModelSnapshot.ExistingBeam beam, Vec3 start, Vec3 end)> Usable(ModelSnapshot model, Action<string>? skip = null)
    {
        // Snaps a height to the nearest level within 0.3 and otherwise keeps it. With levels 3.0
        // and 6.0, a top at 2.85 becomes 3.0 and a top at 4.0 stays 4.0. The cast to double? makes
        // no match give null rather than 0, so a real level at 0 still counts.
        var down = new Func<double, double>(z =>
            model.Levels.Where(l => Math.Abs(l - z) <= 0.3).OrderBy(l => Math.Abs(l - z)).Cast<double?>().FirstOrDefault() ?? z);
        var result = new List<(ModelSnapshot.ExistingBeam, Vec3, Vec3)>();
        foreach (var b in model.Beams)
        {
            var dx = b.X2 - b.X1; var dy = b.Y2 - b.Y1;
            // This is the plan length only, so a sloping beam's rise is ignored.
            var length = Math.Sqrt(dx * dx + dy * dy);
            if (b.WidthM <= 0 || b.DepthM <= 0) { skip?.Invoke("no readable section"); continue; }
            if (length <= b.DepthM) { skip?.Invoke("shorter than its own depth"); continue; }
            var alongX = Math.Abs(dy) <= 0.05;
            var alongY = Math.Abs(dx) <= 0.05;
            if (!alongX && !alongY) { skip?.Invoke("not along the X or Y axis"); continue; }
            var top = down(b.TopZ);
            var cy = (b.Y1 + b.Y2) / 2;
            var cx = (b.X1 + b.X2) / 2;
            // The cross coordinate is averaged: Y1 = 2.00 and Y2 = 2.04 put both ends at 2.02.
            // Both ends sit at the snapped top height.
            var start = alongX ? new Vec3(b.X1, cy, top) : new Vec3(cx, b.Y1, top);
            var end = alongX ? new Vec3(b.X2, cy, top) : new Vec3(cx, b.Y2, top);
            result.Add((b, start, end));
        }
        return result;
    }

    /// Walls the model itself marks non-load-bearing whose centreline still carries an end of one of
    /// the model's own beams (an end no wall already carries): the carried ends are recorded on the
    /// wall and a warning asks the engineer to confirm that it is a bearing wall.
    public static (ModelSnapshot model, List<LayoutViolation> warnings) MarkCarryingWalls(ModelSnapshot model)
    {
        var warnings = new List<LayoutViolation>();
        if (model.Beams.Count == 0)
            return (model, warnings);

        var walls = model.Walls.ToList();
        // Beam ends come from the structure-only view of the model, while the walls come from the
        // full model.
        var usable = Usable(model.ForStructure());
        var carried = new Dictionary<int, List<Vec3>>();
        var beamTags = new Dictionary<int, List<string>>();
        for (var b = 0; b < usable.Count; b++)
        {
            foreach (var pt in new[] { usable[b].start, usable[b].end })
            {
                // An end that any wall already carries, including a structural one, is left alone.
                if (walls.Any(w => StructuralLayoutValidator.WallCarriesBeamEnd(w, pt)))
                    continue;
                // The first qualifying wall in list order takes the end, and the break keeps one
                // end from being assigned to two walls.
                for (var wi = 0; wi < walls.Count; wi++)
                {
                    var w = walls[wi];
                    if (w.IsStructural || !StructuralLayoutValidator.WallReachesUpTo(w, pt.Z)) continue;
                    // For a wall 0.2 thick, the end must lie within 0.15 of its centreline.
                    if (StructuralLayoutValidator.DistanceToSegment(pt, w.A, w.B) > w.ThicknessM * 0.5 + 0.05) continue;
                    if (!carried.TryGetValue(wi, out var hits)) carried[wi] = hits = new();
                    hits.Add(pt); if (!beamTags.TryGetValue(wi, out var tg)) beamTags[wi] = tg = new(); tg.Add("MB" + (b + 1));
                    break;
                }
            }
        }

        foreach (var (wi, hits) in carried)
        {
            var wall = walls[wi];
            // This replaces the list-copy entry with a new record, and the changed walls reach the
            // caller only through WithWalls.
            walls[wi] = wall with { CarriedBeamEnds = hits };
            var what = $"wall W{wi + 1} ({wall.A.X:0.##}, {wall.A.Y:0.##}) to ({wall.B.X:0.##}, {wall.B.Y:0.##})";
            // Distinct matters because both ends of one beam can land on the same wall.
            warnings.Add(LayoutViolation.Warning("non_bearing_wall_carries_beam", $"W{wi + 1}",
                $"{char.ToUpperInvariant(what[0]) + what.Substring(1)} is marked non-load-bearing but carries the end of the model's own beam "
                + string.Join(", ", beamTags[wi].Distinct()) + ": check that it is a bearing wall."));
        }
        return (model.WithWalls(walls), warnings);
    }

    public static (List<PlacedMember> members, Report report) AddTo(List<PlacedMember> members, ModelSnapshot model)
    {
        // Read counts the snapshot's beams plus those the reader already dropped: 5 beams plus
        // exclusions of 2 and 1 gives 8.
        var report = new Report { Read = model.Beams.Count + model.BeamsExcludedByReader.Sum(e => e.Count) };
        foreach (var e in model.BeamsExcludedByReader) report.Excluded.Add(e.Count + " x " + e.Reason);

        var kept = new List<PlacedMember>();
        var skipped = new Dictionary<string, int>();
        var tag = 0;
        // Skips are counted per reason, so two unreadable sections become "2 x no readable
        // section".
        foreach (var (b, s, e) in Usable(model, why => { skipped[why] = skipped.TryGetValue(why, out var n) ? n + 1 : 1; }))
        {
            var m = new PlacedMember
            {
                Type = PlacedMemberType.Beam, Material = "concrete", Tag = "MB" + (++tag),
                Start = s, End = e, WidthM = b.WidthM, DepthM = b.DepthM,
                Reason = "existing " + b.Role + " in the model: kept as part of the layout; the engine frames around it and adds no second beam on its line",
            };
            // Kept beams are appended to the caller's list in place and also returned on their
            // own.
            members.Add(m); kept.Add(m);
        }
        foreach (var kv in skipped) report.Excluded.Add(kv.Value + " x " + kv.Key);
        report.Kept = kept.Count;
        return (kept, report);
    }

    /// <summary>
    /// Excluded lists the reader's exclusions first, then the Usable skips.
    /// </summary>
    public sealed class Report { public int Read { get; set; } public int Kept { get; set; } public List<string> Excluded { get; set; } = new(); }
}
