using System;
using System.Collections.Generic;
using System.Linq;

namespace BrasaVan.Core.Services;

/// <summary>
/// Gross floor area split per floor into enclosed, sheltered, external and other open area,
/// worked out on a planar cell raster from the floors, the coverings above them, the walls and
/// the railings of each level.
/// </summary>
public static class GfaCoverage
{
    /// <summary>Raster cell edge in metres.</summary>
    public const double CellM = 0.25;
    /// <summary>A covering must lie more than this above a floor to cover it.</summary>
    public const double TouchToleranceM = 0.005;
    /// <summary>Heights closer than this share one level.</summary>
    public const double SameLevelToleranceM = 0.05;
    /// <summary>Share of an open area's free edges that must run along a railing for the area to
    /// count as external.</summary>
    public const double RailingEdgeShare = 0.5;
    /// <summary>A wall may start up to this far above the deck and still bound it.</summary>
    public const double WallBaseToleranceM = 0.3;
    /// <summary>A wall must reach at least this far above the deck to bound it.</summary>
    public const double WallMinHeightM = 1.0;
    /// <summary>Radius in cells by which wall cells grow before the enclosure flood fill.</summary>
    public const int EnclosureEdgeToleranceCells = 1;
    /// <summary>A level more than this above grade is not a ground level.</summary>
    public const double GroundFloorMaxAboveGradeM = 1.0;

    /// <summary>
    /// Cells hold Key-packed indices at the raster cell size. Only floors may leave Cells null;
    /// covers, walls and railings must carry it.
    /// </summary>
    public sealed class Layer
    {
        public string Id;
        public double Y;            // deck level
        public double TopY;         // wall top for a wall, rail top for a railing; unused for covers
        public HashSet<long> Cells; // null: FallbackAreaM2 counts in full as enclosed
        public double FallbackAreaM2;
        /// <summary>The floor lies below project grade.</summary>
        public bool BelowGrade;
    }

    public sealed class FloorResult
    {
        public string Id;
        public double EnclosedM2;
        public double ShelteredM2;
        public double ExternalM2;
        public double OtherOpenM2;
        public bool NotChecked;
        public bool EnclosureNotChecked;

        /// <summary>Uncovered area lying over enclosed space of a lower level.</summary>
        public double RoofM2;
        /// <summary>Enclosed area over no lower enclosed space, on the ground.</summary>
        public double GroundM2;
        /// <summary>Enclosed area over no lower enclosed space, above another floor or raised above grade.</summary>
        public double ExposedM2;
    }

    public sealed class Result
    {
        public double EnclosedM2;
        public double ShelteredM2;
        public double ExternalM2;
        public double OtherOpenM2;
        public int NotCheckedCount;
        public int EnclosureNotCheckedCount;
        public List<FloorResult> Floors = new List<FloorResult>();
        /// <summary>wall id - it lies on the building's outer contour.</summary>
        public Dictionary<string, bool> ShellWalls = new Dictionary<string, bool>();
        /// <summary>wall id - the share of its length that faces the outside region.</summary>
        public Dictionary<string, double> WallOutsideShare = new Dictionary<string, double>();
        /// <summary>Outside region per level height.</summary>
        public List<KeyValuePair<double, HashSet<long>>> OutsideByLevel = new List<KeyValuePair<double, HashSet<long>>>();
    }

    /// <summary>Grid key: two 21-bit fields, offset so that negative cell indices pack too.</summary>
    private const long Offset = 1L << 20;
    /// <summary>
    /// Each index must lie in [-2^20, 2^20), which is about ±262 km at 0.25 m cells. Outside that
    /// range the two fields overlap and Ix/Iz decode wrongly.
    /// </summary>
    private const long Span = 1L << 21;
    /// <summary>Cells around a point searched for the outside region.</summary>
    private const int FacesOutsideReach = 3;
    /// <summary>
    /// Key(0, 0) = 2^20 * 2^21 + 2^20. Key(-1, 2) = (2^20 - 1) * 2^21 + 2^20 + 2. In range, every
    /// key is non-negative, so / and % split it exactly.
    /// </summary>
    public static long Key(int ix, int iz) => (ix + Offset) * Span + (iz + Offset);

    /// <summary>Decode a Key back to its cell index.</summary>
    public static int Ix(long key) => (int)(key / Span - Offset);
    public static int Iz(long key) => (int)(key % Span - Offset);

    /// <summary>Rasterise a planar triangle into cells whose centres it contains.</summary>
    public static void RasterizeTriangle(double ax, double az, double bx, double bz,
        double cx, double cz, HashSet<long> output, double cell = CellM)
    {
        double denom = (bz - cz) * (ax - cx) + (cx - bx) * (az - cz);
        // A degenerate triangle covers no cell centre, and its zero denominator would divide by
        // zero.
        if (Math.Abs(denom) < 1e-12) return;
        // Floor, not an int cast, so that negative coordinates map to the cell below. For example,
        // -0.1 / 0.25 goes to cell -1, not 0.
        int x0 = (int)Math.Floor(Math.Min(ax, Math.Min(bx, cx)) / cell);
        int x1 = (int)Math.Floor(Math.Max(ax, Math.Max(bx, cx)) / cell);
        int z0 = (int)Math.Floor(Math.Min(az, Math.Min(bz, cz)) / cell);
        int z1 = (int)Math.Floor(Math.Max(az, Math.Max(bz, cz)) / cell);
        for (int ix = x0; ix <= x1; ix++)
        {
            double px = (ix + 0.5) * cell;
            for (int iz = z0; iz <= z1; iz++)
            {
                double pz = (iz + 0.5) * cell;
                double l1 = ((bz - cz) * (px - cx) + (cx - bx) * (pz - cz)) / denom;
                double l2 = ((cz - az) * (px - cx) + (ax - cx) * (pz - cz)) / denom;
                double l3 = 1 - l1 - l2;
                // Centres lying exactly on an edge count, so adjacent triangles may both add a
                // cell; the set keeps one copy.
                if (l1 >= 0 && l2 >= 0 && l3 >= 0) output.Add(Key(ix, iz));
            }
        }
    }

    /// <summary>Rasterise a segment: one point per half-cell step along it.</summary>
    public static void TouchSegment(double ax, double az, double bx, double bz, HashSet<long> output,
        double cell = CellM)
    {
        double len = Math.Sqrt((bx - ax) * (bx - ax) + (bz - az) * (bz - az));
        // A step of half a cell never skips a cell the line crosses. A zero-length segment still
        // marks its single cell.
        int steps = Math.Max(1, (int)Math.Ceiling(len / (cell / 2)));
        for (int s = 0; s <= steps; s++)
        {
            double u = (double)s / steps;
            output.Add(Key(
                (int)Math.Floor((ax + (bx - ax) * u) / cell),
                (int)Math.Floor((az + (bz - az) * u) / cell)));
        }
    }

    /// <summary>Whether a point faces the outside region of the nearest level at or below it.
    /// True = faces outside. Null = no level at or below it holds an outside region.</summary>
    public static bool? FacesOutside(Result result, double x, double y, double z, double cell = CellM)
    {
        // Nearest level at or below the point.
        HashSet<long> outside = result.OutsideByLevel
            .Where(l => l.Key <= y + SameLevelToleranceM)
            .OrderByDescending(l => l.Key).Select(l => l.Value).FirstOrDefault();
        if (outside == null) return null;

        // With the default reach of 3 and 0.25 m cells, the search covers a 7x7 block, about ±0.75
        // m.
        int ix = (int)Math.Floor(x / cell), iz = (int)Math.Floor(z / cell);
        // Any outside cell within reach of the point decides.
        for (int dx = -FacesOutsideReach; dx <= FacesOutsideReach; dx++)
        for (int dz = -FacesOutsideReach; dz <= FacesOutsideReach; dz++)
        {
            if (!outside.Contains(Key(ix + dx, iz + dz))) continue;
            return true;
        }
        return false;
    }

    /// <summary>Share of a wall's length, taken along its longer axis, whose cells lie within two
    /// cells of the outside region - 1 for an external wall, 0 for an internal partition.</summary>
    public static double OutsideShareAlongWall(HashSet<long> cells, HashSet<long> outside)
    {
        if (cells.Count == 0) return 0;
        int minIx = cells.Min(Ix), maxIx = cells.Max(Ix), minIz = cells.Min(Iz), maxIz = cells.Max(Iz);
        // On a tie, x is taken as the long axis.
        bool alongX = maxIx - minIx >= maxIz - minIz;
        var seen = new Dictionary<int, bool>();
        foreach (long wallCell in cells)
        {
            int along = alongX ? Ix(wallCell) : Iz(wallCell);
            bool out2 = Touches(new HashSet<long> { wallCell }, outside, reach: 2);
            // A position along the axis counts as a hit if any wall cell there lies near the
            // outside. For example, a wall spanning 10 positions with 4 hits gives 0.4.
            seen.TryGetValue(along, out bool hit);
            seen[along] = hit || out2;
        }
        return seen.Values.Count(v => v) / (double)seen.Count;
    }

    /// <summary>Cells inside a wall-bounded footprint - the cells not reachable from outside it.
    /// Grows the wall raster first, so small gaps between walls close.</summary>
    public static HashSet<long> EnclosedCells(HashSet<long> wallCells, int grow = EnclosureEdgeToleranceCells)
        => WallEnclosure(wallCells, out _, grow);

    /// <summary>Same flood fill, but also hands back the outside region.</summary>
    public static HashSet<long> WallEnclosure(HashSet<long> wallCells,
        out HashSet<long> outside, int grow = EnclosureEdgeToleranceCells)
    {
        var inside = new HashSet<long>();
        outside = new HashSet<long>();
        // With no walls, both the inside and the outside come back empty.
        if (wallCells.Count == 0) return inside;

        int minIx = int.MaxValue, maxIx = int.MinValue, minIz = int.MaxValue, maxIz = int.MinValue;
        foreach (long c in wallCells)
        {
            int ix = Ix(c), iz = Iz(c);
            if (ix < minIx) minIx = ix;
            if (ix > maxIx) maxIx = ix;
            if (iz < minIz) minIz = iz;
            if (iz > maxIz) maxIz = iz;
        }
        var blocked = new HashSet<long>();
        foreach (long c in wallCells)
        {
            int ix = Ix(c), iz = Iz(c);
            // Every wall cell blocks a (2*grow+1)-square around it, so gaps up to 2*grow cells
            // wide close. At the defaults that is 0.5 m.
            for (int dx = -grow; dx <= grow; dx++)
            for (int dz = -grow; dz <= grow; dz++)
                blocked.Add(Key(ix + dx, iz + dz));
        }
        // The box is padded one cell beyond the grown walls, so the corner start is never blocked
        // and the outside ring surrounds everything.
        int lo = minIx - grow - 1, hiX = maxIx + grow + 1;
        int loZ = minIz - grow - 1, hiZ = maxIz + grow + 1;
        // Flood the outside from a corner of the padded bounding box.
        var stack = new Stack<long>();
        long start = Key(lo, loZ);
        outside.Add(start); stack.Push(start);
        int[] dxs = { 1, -1, 0, 0 }, dzs = { 0, 0, 1, -1 };
        while (stack.Count > 0)
        {
            long cur = stack.Pop();
            int ix = Ix(cur), iz = Iz(cur);
            for (int d = 0; d < 4; d++)
            {
                int nx = ix + dxs[d], nz = iz + dzs[d];
                // The flood stays inside the padded box so that it terminates.
                if (nx < lo || nx > hiX || nz < loZ || nz > hiZ) continue;
                long k = Key(nx, nz);
                if (blocked.Contains(k) || outside.Contains(k)) continue;
                outside.Add(k); stack.Push(k);
            }
        }
        // Every cell the flood did not reach counts as inside, including the grown wall cells
        // themselves.
        for (int nx = lo; nx <= hiX; nx++)
        for (int nz = loZ; nz <= hiZ; nz++)
        {
            long k = Key(nx, nz);
            if (!outside.Contains(k)) inside.Add(k);
        }
        // Grow the enclosed region by one cell so it reaches over the wall line.
        var grown = new HashSet<long>(inside);
        foreach (long c in inside)
        {
            int ix = Ix(c), iz = Iz(c);
            for (int dx = -EnclosureEdgeToleranceCells; dx <= EnclosureEdgeToleranceCells; dx++)
            for (int dz = -EnclosureEdgeToleranceCells; dz <= EnclosureEdgeToleranceCells; dz++)
                grown.Add(Key(ix + dx, iz + dz));
        }
        return grown;
    }

    private static bool Touches(HashSet<long> cells, HashSet<long> region, int reach)
    {
        foreach (long c in cells)
        {
            int ix = Ix(c), iz = Iz(c);
            for (int dx = -reach; dx <= reach; dx++)
            for (int dz = -reach; dz <= reach; dz++)
                if (region.Contains(Key(ix + dx, iz + dz))) return true;
        }
        return false;
    }

    /// <summary>
    /// Per floor: enclosed (covered and inside the level's wall contour, or covered where the
    /// level has no contour) / sheltered (covered, outside the contour) / external (uncovered,
    /// railings along at least half of its free edges) / other open (uncovered, the rest).
    /// </summary>
    public static Result Classify(IList<Layer> floors, IList<Layer> covers, IList<Layer> walls,
        IList<Layer> railings, double cell = CellM, double? gradeY = null)
    {
        // At the default cell size, each cell adds 0.0625 m².
        double cellArea = cell * cell;
        var coversByY = covers.OrderBy(c => c.Y).ToList();

        // Floors grouped into levels, top down.
        var levels = new List<List<Layer>>();
        foreach (var f in floors.OrderByDescending(f => f.Y))
        {
            // A floor is compared against the first floor of each level, so a level cannot drift.
            // For example, floors at 10.00, 9.97 and 9.93 give two levels, because 9.93 is 0.07
            // below 10.00.
            var level = levels.FirstOrDefault(l => Math.Abs(l[0].Y - f.Y) <= SameLevelToleranceM);
            if (level != null) level.Add(f); else levels.Add(new List<Layer> { f });
        }

        var results = new Dictionary<string, FloorResult>();
        var result = new Result();
        // Kept per level for the roof / ground / exposed split after the loop.
        var heatedByLevel = new List<(double Y, HashSet<long> Cells, bool BelowGrade)>();
        var floorByLevel = new List<(double Y, HashSet<long> Cells)>();
        // One record per floor.
        var heatedByOrigin = new Dictionary<string, (double Y, HashSet<long> Enclosed, HashSet<long> Open)>();
        var dx4 = new[] { 1, -1, 0, 0 };
        var dz4 = new[] { 0, 0, 1, -1 };

        foreach (var level in levels)
        {
            // The level height is its highest floor, since the floors come in descending order.
            double topY = level[0].Y;
            // Cells of the railings standing on this level.
            var overRail = new HashSet<long>();
            if (railings != null)
                foreach (var r in railings)
                    if (r.Y <= topY + 1.5 && r.TopY >= topY + 0.5) overRail.UnionWith(r.Cells);

            var floorCells = new HashSet<long>();
            var openCells = new Dictionary<long, FloorResult>();
            var coveredCells = new Dictionary<long, FloorResult>();
            foreach (var f in level)
            {
                var res = results[f.Id] = new FloorResult { Id = f.Id, EnclosureNotChecked = true };
                if (f.Cells == null)
                {
                    // No raster: the fallback area stands as enclosed.
                    res.NotChecked = true;
                    res.EnclosedM2 = f.FallbackAreaM2;
                    result.NotCheckedCount++;
                    continue;
                }
                // A cover must sit more than TouchToleranceM above this floor, and a layer never
                // covers itself.
                var covered = coversByY.Where(c => c.Id != f.Id && c.Y > f.Y + TouchToleranceM).ToList();
                foreach (long k in f.Cells)
                {
                    // Where floors of one level overlap, the first floor to claim a cell owns it,
                    // so no cell is counted twice.
                    if (!floorCells.Add(k)) continue;
                    bool isCovered = false;
                    foreach (var c in covered)
                        if (c.Cells.Contains(k)) { isCovered = true; break; }
                    if (isCovered) coveredCells[k] = res; else openCells[k] = res;
                }
            }

            // Walls standing on this level.
            var levelWalls = (walls ?? new List<Layer>()).Where(w => w.Y <= topY + WallBaseToleranceM &&
                w.TopY >= topY + WallMinHeightM).ToList();
            var wallCells = new HashSet<long>();
            foreach (var w in levelWalls) wallCells.UnionWith(w.Cells);

            // The walls form the level's contour only where they enclose more than half of its
            // covered cells.
            HashSet<long> contour = null;
            // Without both walls and covered cells there is no contour, no outside region is
            // recorded, and the level stays enclosure-not-checked.
            if (wallCells.Count > 0 && coveredCells.Count > 0)
            {
                var layer = WallEnclosure(wallCells, out var layerOutside);
                int insideCovered = coveredCells.Keys.Count(layer.Contains);
                // This needs a strict majority. With 10 covered cells, 6 inside makes a contour
                // and 5 does not.
                if (insideCovered * 2 > coveredCells.Count)
                {
                    contour = layer;
                    result.OutsideByLevel.Add(new KeyValuePair<double, HashSet<long>>(
                        topY, layerOutside));
                    foreach (var w in levelWalls)
                    {
                        bool shell = Touches(w.Cells, layerOutside, reach: 2);
                        result.ShellWalls.TryGetValue(w.Id, out bool was);
                        // Once a wall is marked as shell on any level it stays so. A false value
                        // is written only where no entry exists yet.
                        if (shell || !result.ShellWalls.ContainsKey(w.Id)) result.ShellWalls[w.Id] = shell || was;
                        double externalShare = OutsideShareAlongWall(w.Cells, layerOutside);
                        result.WallOutsideShare.TryGetValue(w.Id, out double prior);
                        // The largest share over all levels is kept.
                        result.WallOutsideShare[w.Id] = Math.Max(prior, externalShare);
                    }
                }
            }
            foreach (var kv in level)
            {
                var f = results[kv.Id];
                f.EnclosureNotChecked = contour == null;
                // Floors without a raster were already counted as NotChecked.
                if (contour == null && !f.NotChecked) result.EnclosureNotCheckedCount++;
            }

            // Covered cells: enclosed inside the contour, sheltered outside it.
            var heated = new HashSet<long>();
            foreach (var f in level) heatedByOrigin[f.Id] = (topY, new HashSet<long>(), new HashSet<long>());
            foreach (var kv in coveredCells)
            {
                // Where the level has no contour, every covered cell counts as enclosed.
                if (contour != null && !contour.Contains(kv.Key)) kv.Value.ShelteredM2 += cellArea;
                else
                {
                    kv.Value.EnclosedM2 += cellArea;
                    heated.Add(kv.Key);
                    heatedByOrigin[kv.Value.Id].Enclosed.Add(kv.Key);
                }
            }
            foreach (var kv in openCells) heatedByOrigin[kv.Value.Id].Open.Add(kv.Key);
            // A level counts as below grade if any of its floors does.
            heatedByLevel.Add((topY, heated, level.Any(f => f.BelowGrade)));
            floorByLevel.Add((topY, floorCells));

            // Connected uncovered areas: external where railings run along at least the
            // RailingEdgeShare of their free edges, other open otherwise.
            var visited = new HashSet<long>();
            foreach (long start in openCells.Keys.ToList())
            {
                if (!visited.Add(start)) continue;
                var pool = new List<long>();
                var stack = new Stack<long>();
                stack.Push(start);
                int edges = 0, railedEdges = 0;
                while (stack.Count > 0)
                {
                    long cur = stack.Pop();
                    pool.Add(cur);
                    int ix = Ix(cur), iz = Iz(cur);
                    for (int d = 0; d < 4; d++)
                    {
                        int nx = ix + dx4[d], nz = iz + dz4[d];
                        long n = Key(nx, nz);
                        if (openCells.ContainsKey(n))
                        {
                            if (visited.Add(n)) stack.Push(n);
                            continue;
                        }
                        // A side that meets a covered floor cell of this level is not a free edge.
                        // Only sides facing no floor count.
                        if (floorCells.Contains(n)) continue;
                        edges++;
                        bool railed = false;
                        // The edge counts as railed if a railing cell lies within one cell of
                        // either side of it.
                        for (int rx = -1; rx <= 1 && !railed; rx++)
                        for (int rz = -1; rz <= 1; rz++)
                            if (overRail.Contains(Key(ix + rx, iz + rz)) || overRail.Contains(Key(nx + rx, nz + rz)))
                            {
                                railed = true;
                                break;
                            }
                        if (railed) railedEdges++;
                    }
                }
                // An area with no free edges counts as other open. For example, 4 railed edges out
                // of 8 gives exactly 0.5, which is external.
                bool external = edges > 0 && (double)railedEdges / edges >= RailingEdgeShare;
                foreach (long p in pool)
                {
                    // Each cell's area goes to the floor that owns it, so one connected area can
                    // be split across floors.
                    if (external) openCells[p].ExternalM2 += cellArea; else openCells[p].OtherOpenM2 += cellArea;
                }
            }

            foreach (var f in level)
            {
                var fr = results[f.Id];
                result.EnclosedM2 += fr.EnclosedM2;
                result.ShelteredM2 += fr.ShelteredM2;
                result.ExternalM2 += fr.ExternalM2;
                result.OtherOpenM2 += fr.OtherOpenM2;
            }
        }

        // Uncovered area over enclosed space of a lower level is roof. Enclosed area over no lower
        // enclosed space is exposed where another floor lies below it or the level is raised above
        // grade, else ground.
        foreach (var entry in heatedByOrigin)
        {
            var floor = results[entry.Key];
            var origin = entry.Value;
            // Below-grade levels never count as enclosed space underneath. Enclosed area over a
            // basement therefore falls through to FloorBelow and counts as exposed.
            bool HeatedBelow(long k) => heatedByLevel.Any(l =>
                !l.BelowGrade && l.Y < origin.Y - SameLevelToleranceM && l.Cells.Contains(k));
            bool FloorBelow(long k) => floorByLevel.Any(l =>
                l.Y < origin.Y - SameLevelToleranceM && l.Cells.Contains(k));

            foreach (long c in origin.Open)
                if (HeatedBelow(c)) floor.RoofM2 += cellArea;
            foreach (long c in origin.Enclosed)
            {
                if (HeatedBelow(c)) continue;
                // Without a grade height, no level counts as raised.
                bool raised = gradeY.HasValue && origin.Y > gradeY.Value + GroundFloorMaxAboveGradeM;
                if (FloorBelow(c) || raised) floor.ExposedM2 += cellArea; else floor.GroundM2 += cellArea;
            }
        }

        // Floors come back in input order. Floors without a raster carry zero roof, ground and
        // exposed area.
        result.Floors = floors.Select(f => results[f.Id]).ToList();
        return result;
    }
}
