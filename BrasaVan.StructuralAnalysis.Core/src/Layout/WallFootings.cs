using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Validation;

namespace BrasaVan.StructuralAnalysis.Core.Layout;

public static class WallFootings
{
    public const string ColumnTagForWall = "(wall)";

    /// <summary>
    /// A wall base exactly 0.3 m off the ground still counts as on it; the extra 1e-6 keeps
    /// floating-point error from pushing such a wall out.
    /// </summary>
    private const double OffDatumToleranceM = 0.3 + 1e-6;
    private const double StripMinWidthM = 1.2;
    private const double StripOverhangM = 0.5;
    private const double StripThicknessM = 0.5;

    /// <summary>
    /// Appends one strip to members for each load-bearing wall on the ground, and returns one
    /// action line per load-bearing wall: either the strip added or why none was.
    /// </summary>
    public static List<FoundationResolver.Action> Add(
        List<PlacedMember> members,
        IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
        double? foundationLevelZ)
    {
        var actions = new List<FoundationResolver.Action>();
        var structural = walls.Where(w => w.IsStructural).ToList();
        // With no load-bearing walls, members is left untouched and no actions are returned.
        if (structural.Count == 0) return actions;

        // The model's datum is its ground (the lowest wall base); the strips sit at the foundation level,
        // but never above that ground.
        var lowestBase = structural.Where(w => !double.IsNaN(w.BaseZM)).Select(w => w.BaseZM).DefaultIfEmpty(0.0).Min();
        // With no foundation level given, -2.0 is used. Example: a level of 0.5 with the ground at
        // 0 puts the strips at 0.
        double fsZ = Math.Min(foundationLevelZ ?? -2.0, lowestBase);

        // Numbering continues after the highest existing FS tag among foundations, so FS3 and FS7
        // make the next strip FS8. A suffix that does not parse counts as 0.
        int fnum = members.Where(m => m.Type == PlacedMemberType.Foundation
                                   && m.Tag is not null && m.Tag.StartsWith("FS", StringComparison.Ordinal))
                          .Select(m => int.TryParse(m.Tag!.Substring(2), out int n) ? n : 0)
                          .DefaultIfEmpty(0).Max();

        foreach (var w in structural)
        {
            string desc = $"wall ({Math.Round(w.A.X, 3)}, {Math.Round(w.A.Y, 3)}) to ({Math.Round(w.B.X, 3)}, {Math.Round(w.B.Y, 3)})";
            double span = StructuralLayoutValidator.Dist2(w.A, w.B);

            // only a wall that stands ON the ground (the lowest wall base in the model) gets a strip;
            // one on a storey floor or otherwise off the datum is someone else's foundation
            if (!double.IsNaN(w.BaseZM) && Math.Abs(w.BaseZM - lowestBase) > OffDatumToleranceM)
            {
                actions.Add(new FoundationResolver.Action
                {
                    Member = desc,
                    What = $"no strip footing: the load-bearing {desc} stands on z = {Math.Round(w.BaseZM, 3)}, not on the ground (z = {Math.Round(lowestBase, 3)}); what is under it carries it"
                });
                continue;
            }
            // a strip is a wall: it has to be longer than it is thick
            if (span <= w.ThicknessM)
            {
                actions.Add(new FoundationResolver.Action
                {
                    Member = desc,
                    What = $"no strip footing: the load-bearing {desc} is only {Math.Round(span, 3)} m long, no longer than it is thick"
                });
                continue;
            }

            // Example: a 0.3 m wall gives max(1.2, 1.3) = 1.3 m, and a 0.1 m wall gives the 1.2 m
            // minimum.
            double width = Math.Max(StripMinWidthM, w.ThicknessM + 2 * StripOverhangM);
            var strip = new PlacedMember
            {
                Type = PlacedMemberType.Foundation,
                Tag = $"FS{++fnum}",
                ColumnTag = ColumnTagForWall,  // a wall strip serves a wall, not a column
                Material = "concrete",
                Start = new Vec3(w.A.X, w.A.Y, fsZ),
                End = new Vec3(w.B.X, w.B.Y, fsZ),
                ElevationZ = fsZ,
                WidthM = width,
                DepthM = span,
                SizeM = Math.Max(width, span),
                ThicknessM = StripThicknessM,
                Reason = $"strip footing under the load-bearing {desc}: continuous under the wall line, {Math.Round(width, 3)} m wide ({Math.Round(w.ThicknessM, 3)} m wall + {StripOverhangM} m each side, at least {StripMinWidthM} m), {StripThicknessM} m thick, top at the foundation level (rules of thumb, added automatically)",
            };
            // The caller's list grows here, so a second call adds its strips after this one's and
            // continues its numbering.
            members.Add(strip);
            actions.Add(new FoundationResolver.Action
            {
                Member = strip.Tag,
                What   = $"added under the load-bearing {desc}: {Math.Round(width, 3)} x {Math.Round(span, 3)} x {StripThicknessM} m, top at z = {Math.Round(fsZ, 3)}"
            });
        }
        return actions;
    }
}
