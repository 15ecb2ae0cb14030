using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Validation.Checks;
using StructuralLayoutValidator = BrasaVan.StructuralAnalysis.Core.Validation.StructuralLayoutValidator;
using static BrasaVan.StructuralAnalysis.Core.Validation.Slabs.SlabCommon;
using static BrasaVan.StructuralAnalysis.Core.Validation.PlanCells;
using static BrasaVan.StructuralAnalysis.Core.Validation.StructuralLayoutValidator;

namespace BrasaVan.StructuralAnalysis.Core.Validation.Slabs.Resolution;

public static class SlabResolver
{
    public const double MaxLevelSnapM = 0.30;
    public const double MaxEdgeSnapM = 0.60;
    private const double MinLevelShiftM = 0.001;
    public const double SlabOnGradeThicknessM = 0.15;
    private const double MinOnGradeThicknessM = 0.10;
    private const double MaxOnGradeThicknessM = 0.30;

    // Le motif de la dalle portée par les poutres et les murs porteurs de ses bords.
    public const string FloorSlabReason =
        "the slab of this level, following its Revit floor, carried by the beams and load-bearing walls along its edges";

    // Le motif de la dalle sur terre-plein.
    public const string OnGradeReason =
        "slab on grade: the ground floor resting on the compacted fill under it, so no beams " +
        "carry it and its thickness is the Revit floor's own (added automatically)";

    // Un étage n'est sous une dalle que s'il finit au moins à cette hauteur en dessous d'elle.
    private const double LowerStoreyM = 1.0;

    // Marge autour de l'emprise de l'étage du dessous : une cellule à moins de cette distance
    // compte comme au-dessus de lui.
    private const double OverLowerMarginM = 0.05;
    // Le plus petit tronçon de terre-plein, en aire et en largeur.
    private const double MinOnGradePieceM2 = 2.0;
    private const double MinOnGradeWidthM = 0.6;
    // Si la part hors de l'étage du dessous ne dépasse pas (1 - cette part) de l'aire, la dalle
    // reste entière, suspendue.
    private const double AllOverLowerShare = 0.95;

    // Bande le long d'un étage du dessous où le sol est le remblai de son excavation ; une bande
    // de terre-plein qui y tient presque toute reste suspendue.
    private const double ExcavationBandM = 3.0;
    private const double BackfillStepM = 0.25;
    private const double BackfillShare = 0.9;

    /// <summary>
    /// One log entry: the member's tag and what was done to it.
    /// </summary>
    public sealed class Action
    {
        public string Member { get; set; } = "";
        public string What { get; set; } = "";
    }

    /// <summary>Applique les résolutions de jugement aux dalles retenues : recalage sur son
    /// niveau, découpe des ouvertures dans le contour, retrait de celles qui n'en sont pas.</summary>
    public static List<Action> Resolve(List<PlacedMember>? members,
        IReadOnlyList<WallLine>? walls,
        IReadOnlyList<VerticalVoid>? voids,
        IReadOnlyList<double>? levels,
        ICollection<PlacedMember>? keep = null,
        IReadOnlyList<FloorFootprint>? floors = null,
        IReadOnlyList<FloorFootprint>? slabFloors = null)
    {
        var log = new List<Action>();
        if (members is null) return log;

        var judged = new HashSet<PlacedMember>();
        // Slab-specific footprints take priority for matching; the general floor list is the
        // fallback when none are given.
        var floorPool = slabFloors ?? floors;
        if (floorPool is { Count: > 0 })
            SlabFloorMatcher.Match(members, floorPool, levels, m => keep?.Contains(m) == true, judged, log);
        // Splitting runs before PrepareSlab so the suspended pieces, now not on grade, are snapped
        // to a level with the rest. Pieces added here are also picked up by the next line's query.
        log.AddRange(SplitOverLower(members, floors, keep));
        // ToList because PrepareSlab may remove the slab from members while this loop runs.
        foreach (var slab in members.Where(m => m.Type == PlacedMemberType.Slab && keep?.Contains(m) != true).ToList())
            PrepareSlab(members, slab, voids, levels, log);
        // Edge support comes after every slab is snapped, repaired and cut, so it sees the final
        // outlines and holes.
        SlabEdgeSupport.Resolve(members, walls,
            m => keep?.Contains(m) == true, judged, log,
            CantileverRegions.Find(members, floors, walls));
        SlabTransferBeams.Add(members, walls, levels, log);
        return log;
    }

    /// <summary>Crée la dalle de chaque niveau où le modèle a un plancher structurel et où aucune
    /// dalle n'est posée (à 30 cm près) ; rend les dalles ajoutées.</summary>
    public static List<PlacedMember> AddMissingLevels(List<PlacedMember>? members,
        IReadOnlyList<double>? modelSlabLevels)
    {
        var added = new List<PlacedMember>();
        if (members is null || modelSlabLevels is null) return added;
        foreach (var z in modelSlabLevels)
            if (!members.Any(m => m.Type == PlacedMemberType.Slab && Math.Abs(m.ElevationZ - z) <= MaxLevelSnapM + 1e-6))
            {
                var pending = new PlacedMember
                {
                    Type = PlacedMemberType.Slab,
                    Tag = FreeTag(members, "S"),
                    Material = "concrete",
                    ElevationZ = z,
                    ThicknessM = 0.2,
                    Reason = "the slab of this level, following its Revit floor, carried by the " +
                             "beams and load-bearing walls along its edges (added automatically: " +
                             "the model has a structural floor at this level and no slab was sent for it)",
                };
                members.Add(pending);
                added.Add(pending);
            }
        return added;
    }

    /// <summary>Retire chaque dalle sans contour qui retombe sur le niveau d'une dalle gardée de
    /// l'aperçu, puis déclare sur terre-plein chaque dalle dont le niveau est un sol
    /// (<paramref name="isGround"/>).</summary>
    public static List<Action> MarkOnGrade(List<PlacedMember>? members, Func<double, bool> isGround,
        ICollection<PlacedMember>? keep = null)
    {
        var log = new List<Action>();
        if (members is null) return log;
        // ToList because matching slabs are removed inside the loop. Only slabs with fewer than 3
        // outline points are candidates for removal.
        foreach (var slab in members.Where(m => m.Type == PlacedMemberType.Slab && keep?.Contains(m) != true
                                                && m.Outline is not { Count: >= 3 }).ToList())
            if (members.Any(k => k.Type == PlacedMemberType.Slab && keep?.Contains(k) == true
                                 && Math.Abs(k.ElevationZ - slab.ElevationZ) <= MaxLevelSnapM + 1e-6))
            {
                members.Remove(slab);
                log.Add(new Action
                {
                    Member = SlabCommon.Tag(slab),
                    What = $"not built again: the preview already has the slab of z = {R(slab.ElevationZ)} from an earlier batch",
                });
            }

        foreach (var slab in members.Where(m => m.Type == PlacedMemberType.Slab && keep?.Contains(m) != true))
        {
            // Reassigned on every call, so a slab whose level is no longer ground loses the flag.
            slab.OnGrade = isGround(slab.ElevationZ);
            if (!slab.OnGrade) continue;
            slab.Reason = OnGradeReason;
            log.Add(new Action
            {
                Member = SlabCommon.Tag(slab),
                What = $"slab on grade: the ground floor at z = {R(slab.ElevationZ)} rests on the fill — kept at its own level, no beams under it, not sized by span",
            });
        }

        return log;
    }

    /// <summary>Sépare chaque dalle sur terre-plein posée au-dessus d'un étage inférieur : la part
    /// au-dessus de cet étage devient une dalle suspendue, chaque tronçon hors de lui reste sur
    /// terre-plein. Les bandes qui tiennent sur le remblai de l'excavation restent suspendues ; si
    /// la part hors de l'étage est trop faible ou les contours ne sont pas rectilignes, toute la
    /// dalle est suspendue.</summary>
    public static List<Action> SplitOverLower(List<PlacedMember>? members, IReadOnlyList<FloorFootprint>? floors,
        ICollection<PlacedMember>? keep = null)
    {
        var log = new List<Action>();
        if (members is null || floors is null) return log;

        foreach (var slab in members.Where(m => m.Type == PlacedMemberType.Slab && m.OnGrade && m.Outline is { Count: >= 3 } && keep?.Contains(m) != true).ToList())
        {
            // Only storeys whose top lies more than 1 m below the slab count as under it.
            var lower = floors.Where(f => f.Outline is { Count: >= 3 } && f.TopZ < slab.ElevationZ - LowerStoreyM).ToList();
            if (lower.Count == 0) continue;

            // Les lignes de la grille : les sommets de la dalle et de ses trous, et ceux des étages
            // du dessous avec leur marge de part et d'autre.
            var xs = slab.Outline!.Concat(slab.Holes.SelectMany(h => h)).Select(p => p.X)
                .Concat(lower.SelectMany(f => f.Outline!).SelectMany(p => new[] { p.X - OverLowerMarginM, p.X, p.X + OverLowerMarginM }))
                .ToList();
            var ys = slab.Outline!.Concat(slab.Holes.SelectMany(h => h)).Select(p => p.Y)
                .Concat(lower.SelectMany(f => f.Outline!).SelectMany(p => new[] { p.Y - OverLowerMarginM, p.Y, p.Y + OverLowerMarginM }))
                .ToList();

            bool OverLower(double x, double y)
            {
                var p = new Vec3(x, y, 0);
                return lower.Any(f => PointInPolygon(p, f.Outline) || DistanceToPolygonEdge(p, f.Outline) <= OverLowerMarginM);
            }

            var candidates = PlanCells.Of(xs, ys, (x, y) => SlabCovers(slab, x, y) && !OverLower(x, y))
                .Loops(slab.ElevationZ)
                .Where(l => SignedArea(l) > 0
                            && Math.Abs(SignedArea(l)) >= MinOnGradePieceM2
                            && Math.Min(l.Max(p => p.X) - l.Min(p => p.X), l.Max(p => p.Y) - l.Min(p => p.Y)) >= MinOnGradeWidthM)
                .ToList();
            var backfill = candidates.Where(l => OnBackfill(l, lower, slab.ElevationZ)).ToList();
            var ground = candidates.Except(backfill).ToList();
            string groundWhat = backfill.Count == 0
                ? ""
                : $"; the {backfill.Count} strip(s) beside it ({R(backfill.Sum(l => Math.Abs(SignedArea(l))))} m², within {R(ExcavationBandM)} m of its edge) " +
                  "sit on the backfill of its excavation, so they stay suspended between its edge beam and the outer wall";

            double area = Math.Abs(SignedArea(slab.Outline!)) - slab.Holes.Sum(h => Math.Abs(SignedArea(h)));
            double overLower = ground.Sum(l => Math.Abs(SignedArea(l)));
            // Only the outline and lower storeys are tested; holes are ignored here.
            bool rectilinear = IsRectilinear(slab.Outline!) && lower.All(f => IsRectilinear(f.Outline!));

            // Example: a 100 m² slab with at most 5 m² of on-grade area outside the storey below
            // is suspended whole. Non-rectilinear outlines are also suspended whole, since the
            // cell grid only has axis-parallel lines.
            if (overLower <= area * (1 - AllOverLowerShare) || !rectilinear)
            {
                Suspend(slab);
                log.Add(new Action
                {
                    Member = SlabCommon.Tag(slab),
                    What = $"suspended, not on grade: the storey below (z {R(lower.Max(f => f.TopZ))}) is under it" +
                           groundWhat,
                });
                continue;
            }

            // Example: a 100 m² slab with 98.5 m² on grade has under 2 m² over the lower storey,
            // so it stays whole and on grade.
            if (overLower >= area - MinOnGradePieceM2) continue;

            bool InGround(double x, double y) => ground.Any(l => PointInPolygon(new Vec3(x, y, 0), l));
            PlanCells storeyPlan = PlanCells.Of(xs, ys, (x, y) => SlabCovers(slab, x, y) && !InGround(x, y));
            PlanCells groundPlan = PlanCells.Of(xs, ys, (x, y) => SlabCovers(slab, x, y) && InGround(x, y));

            var pieces = Pieces(storeyPlan.Loops(slab.ElevationZ)).Select(p => (piece: p, onGrade: false))
                .Concat(Pieces(groundPlan.Loops(slab.ElevationZ)).Select(p => (piece: p, onGrade: true)))
                .OrderBy(p => p.onGrade)
                .ThenByDescending(p => Math.Abs(SignedArea(p.piece.loop)))
                .ToList();
            // Suspended pieces sort first, so this only skips when there is no suspended piece at
            // all. Otherwise the original slab becomes the largest suspended piece.
            if (pieces.Count == 0 || pieces[0].onGrade) continue;

            string t = SlabCommon.Tag(slab);
            int sus = 0, grd = 0;
            for (int k = 0; k < pieces.Count; k++)
            {
                var ((loop, under), onGrade) = pieces[k];
                // The first piece reuses the original member so its identity and tag survive;
                // every other piece is a clone added to members.
                var target = k == 0 ? slab : slab.Clone();
                target.Outline = SlabBoundary.Orient(loop, true);
                target.Holes = under.Select(h => SlabBoundary.Orient(h, false)).ToList();

                if (onGrade)
                {
                    target.OnGrade = true;
                    target.Reason = OnGradeReason;
                    target.Tag = $"{t}-G{++grd}";
                }
                else
                {
                    Suspend(target);
                    // The original keeps the bare tag, so suspended clones start at "-2": S1,
                    // S1-2, S1-3. On-grade pieces are S1-G1, S1-G2.
                    if (!ReferenceEquals(target, slab)) target.Tag = $"{t}-{++sus + 1}";
                }
                if (!ReferenceEquals(target, slab)) members.Add(target);
            }

            log.Add(new Action
            {
                Member = t,
                What = $"split at the edge of the storey below (z {R(lower.Max(f => f.TopZ))}): " +
                       $"over it a suspended slab, outside it {grd} part(s) " +
                       $"on grade ({R(overLower)} m²) resting on the fill" + groundWhat,
            });
        }

        return log;
    }

    // Un tronçon tient sur le remblai de l'excavation si presque tous les points d'une grille posée
    // sur lui sont dans la bande le long d'un étage du dessous (bornée par la profondeur de cet étage).
    static bool OnBackfill(List<Vec3> loop, List<FloorFootprint> lower, double z)
    {
        double x0 = loop.Min(p => p.X), x1 = loop.Max(p => p.X), y0 = loop.Min(p => p.Y), y1 = loop.Max(p => p.Y);
        var points = new List<Vec3>();
        // Points are cell centres of a 0.25 m grid over the bounding box, kept only if inside the
        // loop. A loop too thin to hold a centre gives no points and counts as not backfill.
        for (double x = x0 + BackfillStepM / 2; x < x1; x += BackfillStepM)
            for (double y = y0 + BackfillStepM / 2; y < y1; y += BackfillStepM)
            {
                var p = new Vec3(x, y, 0);
                if (PointInPolygon(p, loop)) points.Add(p);
            }
        if (points.Count == 0) return false;
        // Up to 10% of sample points may fall outside the band. With 40 points, 4 may be outside
        // and the fifth makes it not backfill.
        int budget = (int)Math.Floor(points.Count * (1 - BackfillShare)), out_ = 0;
        foreach (var p in points)
            if (!lower.Any(f => DistanceToPolygonEdge(p, f.Outline) <= Math.Min(ExcavationBandM, z - f.TopZ) + 1e-6)
                && ++out_ > budget)
                return false;
        return true;
    }

    static void Suspend(PlacedMember slab)
    {
        slab.OnGrade = false;
        // Only the on-grade reason is replaced, so any other reason on the slab is kept.
        if (slab.Reason == OnGradeReason) slab.Reason = FloorSlabReason;
    }

    // Les boucles extérieures, chaque trou rangé dans celle qui le contient.
    static List<(List<Vec3> loop, List<List<Vec3>> under)> Pieces(List<List<Vec3>> loops)
    {
        var outer = loops.Where(l => SignedArea(l) > 0).ToList();
        var parts = outer.Select(o => (loop: o, under: new List<List<Vec3>>())).ToList();
        foreach (var hole in loops.Where(l => SignedArea(l) < 0))
        {
            // A hole goes to the first outer loop that contains its first vertex or touches it
            // within 1e-6. A hole with no owner is dropped.
            var owner = parts.FirstOrDefault(p => PointInPolygon(hole[0], p.loop) || DistanceToPolygonEdge(hole[0], p.loop) <= 1e-6);
            if (owner.loop is not null) owner.under.Add(hole);
        }
        return parts;
    }

    /// <summary>Donne à chaque dalle sur terre-plein l'épaisseur de son plancher du modèle si elle
    /// est entre 10 et 30 cm, sinon l'épaisseur standard de 15 cm.</summary>
    public static List<Action> SizeOnGrade(List<PlacedMember>? members, IReadOnlyList<FloorFootprint>? floors, ICollection<PlacedMember>? keep = null)
    {
        var log = new List<Action>();
        if (members is null) return log;

        foreach (var slab in members.Where(m => m.Type == PlacedMemberType.Slab && m.OnGrade && keep?.Contains(m) != true))
        {
            // The floor sharing the most area wins. Without an outline every score is 0 and the
            // first floor on the level is taken.
            var floor = StructuralLayoutValidator.FloorsOnLevel(floors, slab.ElevationZ)
                .OrderByDescending(f => slab.Outline is { Count: >= 3 } ? StructuralLayoutValidator.SharedArea(slab.Outline, f) : 0)
                .FirstOrDefault();
            // The range is inclusive. A 0.35 m floor gives the standard 0.15 m; a 0.10 m floor
            // keeps 0.10 m.
            double target = floor?.ThicknessM is >= MinOnGradeThicknessM and <= MaxOnGradeThicknessM
                ? floor.ThicknessM.Value
                : SlabOnGradeThicknessM;
            // Already at the target within 1e-6, so no change and no log entry.
            if (Math.Abs(slab.ThicknessM - target) < 1e-6) continue;
            log.Add(new Action
            {
                Member = SlabCommon.Tag(slab),
                What = $"thickness {R(slab.ThicknessM * 1000)} → {R(target * 1000)} mm: slab on grade at z = {R(slab.ElevationZ)} — it rests on the fill, so it is not sized by span; " +
                       (floor?.ThicknessM is >= MinOnGradeThicknessM and <= MaxOnGradeThicknessM
                            ? "the Revit floor's own thickness"
                            : $"the standard {R(SlabOnGradeThicknessM * 1000)} mm"),
            });
            slab.ThicknessM = target;
        }

        return log;
    }

    static string FreeTag(List<PlacedMember> members, string prefix)
    {
        // Case-insensitive, so an existing "s1" blocks "S1". The lowest free number is used: with
        // S1, S2 and S4 taken, this gives S3.
        var taken = new HashSet<string>(members.Where(m => !string.IsNullOrWhiteSpace(m.Tag)).Select(m => m.Tag),
                                        StringComparer.OrdinalIgnoreCase);
        int n = 1;
        while (taken.Contains($"{prefix}{n}")) n++;
        return $"{prefix}{n}";
    }

    public static List<Action> TakeOutlinesFromFloors(List<PlacedMember>? members, IReadOnlyList<FloorFootprint>? floors, ICollection<PlacedMember>? keep = null)
        => SlabFloorOutlines.TakeFromFloors(members, floors, keep);

    static void PrepareSlab(List<PlacedMember> members, PlacedMember slab, IReadOnlyList<VerticalVoid>? voids, IReadOnlyList<double>? levels, List<Action> log)
    {
        SnapToLevel(slab, levels, log);
        // The slab is snapped before repair. If the outline cannot be repaired, it is removed and
        // nothing after runs on it.
        if (!SlabBoundary.TryRepairOutline(slab, log))
        {
            members.Remove(slab);
            log.Add(new Action { Member = SlabCommon.Tag(slab), What = "not built: its outline is not a valid closed region (too few points, no area, or crossing itself)" });
            return;
        }
        slab.Holes = SlabBoundary.CleanHoles(slab, log);
        CutVoids(slab, voids, log);
        // Rectangular holes are merged only after all voids are cut, so openings from separate
        // voids can combine.
        slab.Holes = SlabBoundary.MergeRectHoles(slab.Holes);
    }

    /// <summary>Amène chaque dalle sur le niveau le plus proche (à 30 cm près) ; une dalle sur
    /// terre-plein garde le sien.</summary>
    public static List<Action> SnapToLevels(List<PlacedMember>? members, IReadOnlyList<double>? levels, ICollection<PlacedMember>? keep = null)
    {
        var log = new List<Action>();
        if (members is null) return log;
        foreach (var slab in members.Where(m => m.Type == PlacedMemberType.Slab && keep?.Contains(m) != true))
            SnapToLevel(slab, levels, log);
        return log;
    }

    static void SnapToLevel(PlacedMember slab, IReadOnlyList<double>? levels, List<Action> log)
    {
        if (levels is not { Count: > 0 } || slab.OnGrade) return;   // une dalle sur terre-plein garde son niveau
        // OrderBy is stable, so on a tie the level listed first wins.
        double nearest = levels.OrderBy(l => Math.Abs(l - slab.ElevationZ)).First();
        double shift = Math.Abs(nearest - slab.ElevationZ);
        // Shifts of 1 mm or less are ignored so they don't fill the log; slabs more than 0.30 m
        // off any level are left in place.
        if (shift <= MinLevelShiftM || shift > MaxLevelSnapM + 1e-6) return;
        log.Add(new Action { Member = SlabCommon.Tag(slab), What = $"moved {R(shift)} m to its level, z = {R(nearest)}" });
        slab.ElevationZ = nearest;
    }

    static void CutVoids(PlacedMember slab, IReadOnlyList<VerticalVoid>? voids, List<Action> log)
    {
        if (voids is null) return;
        foreach (var vd in voids)
        {
            // Un vide ne perce que les dalles qu'il traverse.
            if (!StructuralLayoutValidator.VoidCutsSlabAt(vd, slab.ElevationZ)) continue;

            // Cage d'escalier : l'ouverture dont l'escalier a besoin.
            if (vd.Stair is not null) { CutStair(slab, vd, log); continue; }

            if (!StructuralLayoutValidator.SlabCoversVoid(slab, vd.Corners)) continue;

            // Contour non rectiligne : le trou suit le contour du vide tel quel.
            if (!IsRectilinear(vd.Corners)) { CutSlanted(slab, vd, log); continue; }

            var opening = PlanBox.Of(vd.Corners);
            // The edge test must run before CutOut, which changes the outline it checks.
            bool edge = SlabBoundary.ReachesEdge(slab, new[] { opening });
            SlabBoundary.CutOut(slab, new[] { opening });
            log.Add(new Action { Member = SlabCommon.Tag(slab),
                What = $"opening cut for {vd.Kind} ({opening.Describe()}) — " + $"the slab now stops at it" + EdgeNote(edge) });
        }
    }

    static void CutSlanted(PlacedMember slab, VerticalVoid vd, List<Action> log)
    {
        double z = slab.Outline![0].Z;
        // Corners take the slab outline's z so the hole lies in the slab's plane.
        var loop = vd.Corners.Select(p => new Vec3(p.X, p.Y, z)).ToList();
        bool edge = SlabBoundary.ReachesEdge(slab, loop);
        // Oriented as a hole (false), matching outlines oriented with true.
        slab.Holes.Add(SlabBoundary.Orient(loop, false));
        log.Add(new Action { Member = SlabCommon.Tag(slab),
            What = $"opening cut for {vd.Kind} ({PlanBox.Of(vd.Corners).Describe()}) along its own slanted outline — " + $"the slab now stops at it" + (edge ? "; it reaches the slab's edge" : "") });
    }

    static void CutStair(PlacedMember slab, VerticalVoid vd, List<Action> log)
    {
        var stair = StructuralLayoutValidator.StairOpeningAt(vd.Corners, vd.Stair!, new[] { slab });
        // A stair opening this slab does not cover needs no cut and no log entry.
        if (!stair.Covered) return;

        if (stair.FloorKeepsItOpen)
        {
            log.Add(new Action { Member = SlabCommon.Tag(slab),
                What = $"{vd.Kind}: the slab's own boundary already leaves " +
                       $"{Math.Round(stair.OpenShare * 100):0}% of the part the stair needs open " +
                       $"({StructuralLayoutValidator.DescribeRegion(stair.Need)}) — its opening kept as modelled, nothing more cut" });
            return;
        }

        // Tested before cutting, for the same reason as in CutVoids.
        bool edge = SlabBoundary.ReachesEdge(slab, stair.Need);
        SlabBoundary.CutOut(slab, stair.Need);
        log.Add(new Action { Member = SlabCommon.Tag(slab),
            What = $"opening cut for {vd.Kind} ({StructuralLayoutValidator.DescribeRegion(stair.Need)}" +
                   ((vd.Stair?.Runs is { Count: > 0 }) ? ": its flights and the landings below this level, not a landing at it" : "") +
                   $") — the slab now stops at it" + EdgeNote(edge) });
    }

    static string EdgeNote(bool edge) => edge ? "; it reaches the slab's edge, so the edge is notched instead of a hole crossing it" : "";
}
