using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Validation;

namespace BrasaVan.Revit.AIHandlers.ModelReaders;

/// <summary>
///     Converts Revit <c>Autodesk.Revit.DB.Architecture.Stairs</c> instances into the
///     validator's view of the model. Each <c>Stairs</c> element contributes a plan footprint
///     taken from its overall bounding box, plus the <see cref="StairsRun" />s and
///     <see cref="StairsLanding" />s it is made of, all in metres.
/// </summary>
internal static class RealStairs
{
    /// <summary>
    ///     Walks the host document and its links looking for <see cref="Stairs" />. Each stair
    ///     yields one footprint and one matching <c>StairInfo</c> with its landings and runs.
    /// </summary>
    internal static (List<List<Vec3>> Footprints, List<StructuralLayoutValidator.StairInfo> Info)
        CollectDetailed(Document doc)
    {
        List<List<Vec3>>? footprints = new();
        List<StructuralLayoutValidator.StairInfo>? info = new();
        try
        {
            // An exception here ends the walk over documents, but stairs already collected are
            // kept.
            foreach (ModelDocument m in ModelDocuments.HostAndLinks(doc))
                AddStairs(m.Doc, m.Transform, footprints, info);
        }
        catch
        {
            // Bad input: fall back and do what we can with what's there.
        }

        return (footprints, info);
    }

    private static void AddStairs(Document d, Transform xf, List<List<Vec3>> footprints,
        List<StructuralLayoutValidator.StairInfo> info)
    {
        // Bounding-box sizes are in feet. A stair with no plan width or depth gives no usable
        // footprint, so it is skipped.
        const double minSizeFt = 1e-6;
        foreach (Element el in new FilteredElementCollector(d).OfCategory(BuiltInCategory.OST_Stairs)
                     .WhereElementIsNotElementType())
        {
            BoundingBoxXYZ? bb;
            try
            {
                bb = el.get_BoundingBox(null);
            }
            catch
            {
                continue;
            }

            if (bb == null || bb.Max.X - bb.Min.X <= minSizeFt || bb.Max.Y - bb.Min.Y <= minSizeFt)
                continue;
            // The transform maps linked-model coordinates into the host; 0.3048 converts Revit's
            // internal feet to metres.
            double baseZ = xf.OfPoint(bb.Min).Z * 0.3048;
            double topZ = xf.OfPoint(bb.Max).Z * 0.3048;
            // A transform that flips Z would put Min above Max, so the pair is reordered to keep
            // baseZ <= topZ.
            if (topZ < baseZ) (baseZ, topZ) = (topZ, baseZ);
            (List<StructuralLayoutValidator.StairLanding> landings, List<StructuralLayoutValidator.StairRun> runs) =
                Parts(d, el, xf, baseZ, topZ);
            // The footprint and the StairInfo are added together, so the two lists stay paired
            // index by index.
            footprints.Add(Rect(bb, xf, baseZ));
            info.Add(new StructuralLayoutValidator.StairInfo(baseZ, topZ, landings, runs));
        }
    }

    /// <summary>
    ///     Reads the run/landing parts of a <c>Stairs</c> element, all in metres. Every part
    ///     elevation is checked against the stair's own elevation band; one outside it is not used.
    /// </summary>
    internal static (List<StructuralLayoutValidator.StairLanding> Landings, List<StructuralLayoutValidator.StairRun>
        Runs) Parts(
            Document d, Element el, Transform xf, double baseZ, double topZ)
    {
        // An element in the stairs category that is not a Stairs instance gives no runs or
        // landings.
        if (!(el as Stairs is { } stairs))
            return (new List<StructuralLayoutValidator.StairLanding>(),
                new List<StructuralLayoutValidator.StairRun>());

        double stairBase = StairBase(stairs, baseZ, topZ);
        List<StructuralLayoutValidator.StairLanding> landings = Landings(d, stairs, xf, stairBase, baseZ, topZ);
        List<StructuralLayoutValidator.StairRun> runs = Runs(d, stairs, xf, stairBase, baseZ, topZ);
        return (landings, runs);
    }

    private static List<StructuralLayoutValidator.StairLanding> Landings(Document d, Stairs stairs, Transform xf,
        double stairBase, double baseZ, double topZ)
    {
        List<StructuralLayoutValidator.StairLanding> landings = new();
        ICollection<ElementId>? ids;
        try
        {
            ids = stairs.GetStairsLandings();
        }
        catch
        {
            ids = new List<ElementId>();
        }

        foreach (ElementId id in ids)
        {
            Element? el;
            BoundingBoxXYZ? bb;
            try
            {
                el = d.GetElement(id);
                bb = el?.get_BoundingBox(null);
            }
            catch
            {
                continue;
            }

            if (el == null || bb == null) continue;
            double? rel = el as StairsLanding is { } sl ? Relative(stairBase, () => sl.BaseElevation) : null;
            double? z = Within(rel, baseZ, topZ);
            // When the landing's own elevation is unreadable or outside the band, the top of its
            // bounding box stands in.
            double landingZ = z ?? xf.OfPoint(bb.Max).Z * 0.3048;
            landings.Add(new StructuralLayoutValidator.StairLanding(Rect(bb, xf, landingZ), landingZ));
        }

        return landings;
    }

    private static List<StructuralLayoutValidator.StairRun> Runs(Document d, Stairs stairs, Transform xf,
        double stairBase, double baseZ, double topZ)
    {
        List<StructuralLayoutValidator.StairRun> runs = new();
        ICollection<ElementId>? ids;
        try
        {
            ids = stairs.GetStairsRuns();
        }
        catch
        {
            ids = new List<ElementId>();
        }

        foreach (ElementId id in ids)
        {
            Element? el = d.GetElement(id);
            if (!(el as StairsRun is { } run)) continue;
            double? baseM = Within(Relative(stairBase, () => run.BaseElevation), baseZ, topZ);
            double? topM = Within(Relative(stairBase, () => run.TopElevation), baseZ, topZ);
            // Zero or negative rise is rejected, as is any end outside the stair's band.
            if (!baseM.HasValue || !topM.HasValue || topM <= baseM)
                continue; // Unknown or zero rise.
            List<Vec3> fp;
            List<Vec3> path;
            try
            {
                // The footprint and the walking path are both flattened to the run's base
                // elevation.
                fp = Plan(run.GetFootprintBoundary(), xf, baseM!.Value);
                path = Plan(run.GetStairsPath(), xf, baseM.Value);
            }
            catch
            {
                continue;
            }

            // Fewer than three points enclose no area.
            if (fp.Count < 3) continue;
            runs.Add(new StructuralLayoutValidator.StairRun(fp, baseM!.Value, topM!.Value, path));
        }

        return runs;
    }

    /// <summary>
    ///     The stair's base elevation, in metres. When the stair's own recorded rise is meaningful
    ///     and differs from the bounding-box height by more than the slack, the base is taken as
    ///     that rise below the top; otherwise the bounding-box base is used.
    /// </summary>
    private static double StairBase(Stairs stairs, double baseZ, double topZ)
    {
        double run;
        try
        {
            run = (stairs.TopElevation - stairs.BaseElevation) * 0.3048;
        }
        catch
        {
            return baseZ;
        }

        const double minStairHeightM = 0.1;
        const double elevationSlackM = 0.05;
        // For example, with a box from 0 to 3.5 m and a recorded rise of 3.0 m, the gap is 0.5 m,
        // so the base becomes 0.5 m. A rise of 0.08 m is not over the minimum, so the box base is
        // kept.
        return run > minStairHeightM && Math.Abs(topZ - baseZ - run) > elevationSlackM ? topZ - run : baseZ;
    }

    private static double? Relative(double stairBase, Func<double> feetAboveBase)
    {
        try
        {
            // Part elevations are in feet above the stair base. Null when the property read
            // throws.
            return stairBase + feetAboveBase() * 0.3048;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    ///     Keeps an elevation that lies within the stair's band (with a small slack) and drops
    ///     any other.
    /// </summary>
    private static double? Within(double? z, double baseZ, double topZ) =>
        z is { } value && value >= baseZ - 0.05 && value <= topZ + 0.05 ? value : null;

    /// <summary>
    /// Points are moved into host coordinates first. Their Z is then replaced by zM, so only the
    /// plan position is kept.
    /// </summary>
    private static List<Vec3> Plan(CurveLoop loop, Transform xf, double zM) =>
        loop == null
            ? new List<Vec3>()
            : RevitGeometry.LoopPoints(loop).ConvertAll(p => xf.OfPoint(p))
              .ConvertAll(p => new Vec3(p.X * 0.3048, p.Y * 0.3048, zM));

    /// <summary>
    ///     The plan corners of a bounding box, in metres, placed at the given elevation.
    /// </summary>
    private static List<Vec3> Rect(BoundingBoxXYZ bb, Transform xf, double zM)
    {
        // The Z given to PlanCorners is overwritten by zM, so every corner sits at the requested
        // elevation.
        return RevitGeometry.PlanCorners(bb, bb.Min.Z, xf)
            .ConvertAll(p => new Vec3(p.X * 0.3048, p.Y * 0.3048, zM));
    }
}
