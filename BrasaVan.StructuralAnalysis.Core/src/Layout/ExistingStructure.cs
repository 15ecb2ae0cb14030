using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Validation;

namespace BrasaVan.StructuralAnalysis.Core.Layout;

public static class ExistingStructure
{
    /// <summary>An existing footing's thickness is taken over only when it is at least this;
    /// otherwise the planned pad keeps its own thickness.</summary>
    private const double MinFootingThicknessM = 0.2;
    /// <summary>Slack beyond a footing's half-spans within which a point still counts as on it.</summary>
    private const double FootingReachM = 0.05;

    /// <summary>
    /// Enlarges each planned footing (other than those in keep) that stands on a footing drawn in the
    /// model so that it covers that footing's plan span, and takes over its thickness where it is thick
    /// enough; returns the actions so the caller can surface what changed.
    /// </summary>
    public static List<FoundationResolver.Action> FitFoundations(
        List<PlacedMember> members, ModelSnapshot model, ICollection<PlacedMember>? keep)
    {
        var moved = new List<FoundationResolver.Action>();
        if (model.Foundations.Count == 0) return moved;
        // Pads without a Start point, and those in keep, are left as they are.
        foreach (var f in members.Where(m => m.Type == PlacedMemberType.Foundation
                                             && m.Start != null && (keep == null || !keep.Contains(m))))
        {
            var at = f.Start!;
            // Among the existing footings that hold the pad's centre, the one with the nearest
            // centre wins.
            var exist = model.Foundations
                .Where(x => Holds(x, at))
                .OrderBy(x => Sq(x.X - at.X) + Sq(x.Y - at.Y))
                .FirstOrDefault();
            if (exist is null) continue;
            var (spanX, spanY) = Spans(exist, f.RotationDeg);
            // Spans only grow a pad, never shrink it.
            var width = Math.Max(f.WidthM, spanX);
            var length = Math.Max(f.DepthM, spanY);
            var thickness = exist.ThicknessM >= MinFootingThicknessM ? exist.ThicknessM : f.ThicknessM;
            // Changes under 1 mm count as none, so an unchanged pad reports no action.
            if (Math.Abs(width - f.WidthM) < 0.001 && Math.Abs(length - f.DepthM) < 0.001
                                                   && Math.Abs(thickness - f.ThicknessM) < 0.001) continue;
            f.WidthM = width;
            f.DepthM = length;
            f.ThicknessM = thickness;
            f.SizeM = Math.Max(width, length);
            moved.Add(new FoundationResolver.Action
            {
                Member = f.Tag ?? "",
                What = $"sized to the existing footing in the model under column {f.ColumnTag}: "
                       + $"{R(width)} x {R(length)} x {R(thickness)} m, still centred on the column",
            });
        }
        return moved;
    }

    /// Whether the existing footing's plan rectangle holds `p`: in the footing's own frame the point
    /// lies within its half-spans plus the slack.
    private static bool Holds(ModelSnapshot.ExistingFoundation e, Vec3 p)
    {
        var th = e.RotationDeg * Math.PI / 180d;
        var c = Math.Cos(th); var s = Math.Sin(th);
        var dx = p.X - e.X; var dy = p.Y - e.Y;
        // Rotates the offset into the footing's frame. For a 2 x 1 m footing at 90°, an offset of
        // (0, 0.9) gives lx 0.9, inside the 1.05 half-width plus slack.
        var lx = dx * c + dy * s;
        var ly = -dx * s + dy * c;
        return Math.Abs(lx) <= e.WidthM * 0.5 + FootingReachM
               && Math.Abs(ly) <= e.LengthM * 0.5 + FootingReachM;
    }

    /// The existing footing's spans measured in the frame of the pad's rotation.
    private static (double spanX, double spanY) Spans(ModelSnapshot.ExistingFoundation e, double padRotationDeg)
    {
        var rel = (e.RotationDeg - padRotationDeg) * Math.PI / 180d;
        var c = Math.Abs(Math.Cos(rel)); var s = Math.Abs(Math.Sin(rel));
        // Extent of the rotated rectangle along the pad's axes: a 2 x 1 m footing at 90° to the
        // pad gives spans 1 and 2, and at 45° both are about 2.12.
        return (e.WidthM * c + e.LengthM * s, e.WidthM * s + e.LengthM * c);
    }

    private static double Sq(double v) => v * v;
    private static double R(double v) => Math.Round(v, 3);
}
