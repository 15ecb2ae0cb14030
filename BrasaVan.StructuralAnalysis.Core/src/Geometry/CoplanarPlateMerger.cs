using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Geometry
{
    /// <summary>Merges plate elements that lie in the same plane and touch each edge-to-edge into
    ///     a single larger rectangle. Two plates that share a full edge (e.g. a 4 m × 4 m slab laid
    ///     as two 2 m × 4 m rectangles) are unioned into a single 4 m × 4 m plate so the FE model
    ///     sees one element instead of two half-width strips.
    ///
    ///     <para>Conservative-scope only: every merged pair must share the same plane, thickness,
    ///     MaterialId and Category key to be considered. Non-rectangular plates (corner notches,
    ///     L- or T-shaped panels) are passed through untouched — they cannot be expressed in
    ///     the tile-width × tile-height parameter space.</para>
    ///
    ///     <para>Merges are applied iteratively in a loop until the input set is fixed-point.
    ///     A 3-way, 4-way, or larger abutment topology (e.g. a slab split into three strips)
    ///     reduces to one rectangle in this loop — the first pair merges into an interim
    ///     rectangle, then the third strip merges into that interim. The loop's O(N²) inner
    ///     scan is fine for tens of plates per plane; a sweep-line approach would be needed for
    ///     thousands of merge-eligible plates.</para>
    ///
    ///     <para>The merger also returns a RevitElementId attribution: every absorbed plate's
    ///     RevitElementId points at the canonical (surviving) plate.</para></summary>
    public static class CoplanarPlateMerger
    {
        // Coordinate tolerance: 1 mm.
        private const double Tol = 1e-3;

        /// <summary>
        /// Plates holds every output plate: pass-through plates, unmerged rects and merged
        /// products.
        /// </summary>
        public sealed class MergeResult
        {
            /// <summary>Plate id → canonical PlateElement (either its original or the merged product).</summary>
            public Dictionary<string, PlateElement> Plates { get; set; } = new Dictionary<string, PlateElement>();

            /// <summary>Absorbed RevitElementId → canonical RevitElementId. Plates whose persisted binding
            ///     should now redirect to the canonical one.</summary>
            public Dictionary<long, long> AbsorbedRevitIdToCanonical { get; set; } = new Dictionary<long, long>();

            public int InputCount { get; set; }
            /// <summary>
            /// Counts each plate folded into another, so Plates.Count equals InputCount minus
            /// MergedAwayCount.
            /// </summary>
            public int MergedAwayCount { get; set; }
        }

        /// <summary>Carries the local-frame coords + plane key for one convex plate so the merger
        ///     can compare and union without re-deriving the plane on every iteration.</summary>
        private sealed class Rect
        {
            public string Key = "";
            public string PlaneKey = "";
            public PlateElement Source = null;          // canonical source used for the output (id, thickness, etc.)
            public List<PlateElement> Absorbed = new List<PlateElement>();        // every plate folded into this rect

            private double[] _u = new double[3]; // local x direction (unit, 3D)
            private double[] _v = new double[3]; // local z direction (unit, 3D)
            private double[] _origin = new double[3];

            public double UMin;
            public double UMax;
            public double VMin;
            public double VMax;
            public long RevitElementId;

            public double Area => (UMax - UMin) * (VMax - VMin);

            /// <summary>Project the plate onto its own plane. Returns null for any plate that is not a
            ///     clean axis-aligned rectangle in the projected frame — those pass through untouched.</summary>
            public static Rect TryCreate(string key, PlateElement plate)
            {
                if (plate?.Vertices == null || plate.Vertices.Count != 4) return null;
                var v = plate.Vertices;
                var n = Normal(v);
                double nl = Math.Sqrt(n[0] * n[0] + n[1] * n[1] + n[2] * n[2]);
                // A near-zero normal means the vertices are collinear or coincide, so there is no
                // plane to project onto.
                if (nl < 1e-9) return null;
                n[0] /= nl; n[1] /= nl; n[2] /= nl;

                // Normalise the normal's sign so the same physical plane has a unique representation
                // (a rectangle wound clockwise and one wound counter-clockwise would otherwise hash
                // to different plane keys and never merge).
                if (!IsCanonicalDirection(n)) { n[0] = -n[0]; n[1] = -n[1]; n[2] = -n[2]; }

                // In-plane orthonormal basis. A near-horizontal plate uses world X projected onto
                // the plane and w = u × n with n turned upward (world X and Z when level); otherwise
                // u is the horizontal direction n × worldY and w = n × u.
                double[] u, w;
                // |n.Y| above 0.999 means the plane is within about 2.6° of horizontal, where n ×
                // worldY would be too short to normalise reliably.
                if (Math.Abs(n[1]) > 0.999)
                {
                    u = new double[] { 1 - n[0] * n[0], -n[0] * n[1], -n[0] * n[2] };
                    double xl = Math.Sqrt(u[0] * u[0] + u[1] * u[1] + u[2] * u[2]);
                    u[0] /= xl; u[1] /= xl; u[2] /= xl;
                    double up = n[1] > 0 ? 1 : -1;
                    w = new double[]
                    {
                        up * (u[1] * n[2] - u[2] * n[1]),
                        up * (u[2] * n[0] - u[0] * n[2]),
                        up * (u[0] * n[1] - u[1] * n[0])
                    };
                }
                else
                {
                    // This is n × worldY, which lies in the plane and is horizontal.
                    u = new double[] { -n[2], 0, n[0] };
                    double ul = Math.Sqrt(u[0] * u[0] + u[2] * u[2]);
                    if (ul < 1e-9) return null;
                    u[0] /= ul; u[2] /= ul;

                    // w = n × u, so u, w and n are mutually perpendicular.
                    w = new double[]
                    {
                        n[1] * u[2] - n[2] * u[1],
                        n[2] * u[0] - n[0] * u[2],
                        n[0] * u[1] - n[1] * u[0]
                    };
                    double wl = Math.Sqrt(w[0] * w[0] + w[1] * w[1] + w[2] * w[2]);
                    if (wl < 1e-9) return null;
                    w[0] /= wl; w[1] /= wl; w[2] /= wl;
                }

                // Vertex 0 is the local origin, so u and v values are offsets from it and may be
                // negative.
                var origin = new double[] { v[0].X, v[0].Y, v[0].Z };
                var us = new double[4];
                var vs = new double[4];
                for (int i = 0; i < 4; i++)
                {
                    double dx = v[i].X - origin[0];
                    double dy = v[i].Y - origin[1];
                    double dz = v[i].Z - origin[2];
                    us[i] = dx * u[0] + dy * u[1] + dz * u[2];
                    vs[i] = dx * w[0] + dy * w[1] + dz * w[2];
                }

                double uMin = us.Min(), uMax = us.Max();
                double vMin = vs.Min(), vMax = vs.Max();

                // Slivers narrower than 1 mm in either direction are not merged.
                if (uMax - uMin < Tol || vMax - vMin < Tol) return null;

                // Every vertex must land on one of the four axis-aligned corners. If any vertex is on
                // an interior line, the plate has a notch, slot, or L-shape and is not safe to merge.
                for (int i = 0; i < 4; i++)
                {
                    // Each vertex must sit on both a u bound and a v bound, i.e. on a corner of
                    // the bounding box.
                    bool onU = Math.Abs(us[i] - uMin) < Tol || Math.Abs(us[i] - uMax) < Tol;
                    bool onV = Math.Abs(vs[i] - vMin) < Tol || Math.Abs(vs[i] - vMax) < Tol;
                    if (!onU || !onV) return null;
                }

                // d is the plane's offset from the world origin along n, so parallel plates at
                // different heights get different keys.
                double d = n[0] * origin[0] + n[1] * origin[1] + n[2] * origin[2];
                // The key's sign follows the first component that survives rounding, so rounding
                // noise cannot split one plane into two keys.
                double s = 1;
                foreach (var c in n)
                {
                    double r = Math.Round(c, 3);
                    if (r != 0) { s = r > 0 ? 1 : -1; break; }
                }
                // Values are rounded to three decimals in invariant culture, so the key does not
                // depend on locale. Thickness, material and category must also match to share a
                // bucket.
                string planeKey = string.Join("|", new[]
                {
                    Q(s * n[0]), Q(s * n[1]), Q(s * n[2]), Q(s * d),
                    Q(plate.Thickness), plate.MaterialId.ToString(), plate.Category ?? ""
                });

                return new Rect
                {
                    Key = key, RevitElementId = plate.RevitElementId,
                    UMin = uMin, UMax = uMax, VMin = vMin, VMax = vMax,
                    PlaneKey = planeKey, Source = plate,
                    _u = u, _v = w, _origin = origin
                };
            }

            /// <summary>If `a` and `b` formed a clean butt joint along one axis, return the merged rectangle. The
            ///     canonical plate is whichever of the two had the larger area.</summary>
            public static Rect TryJoin(Rect a, Rect b)
            {
                // PlaneKey also encodes thickness, material and category, so this single check
                // covers every merge precondition.
                if (a.PlaneKey != b.PlaneKey) return null;

                // Project b's local frame onto a's. The merger normalises every Rect's basis to
                // (n × worldY, n × (n × worldY)), but each Rect has its own origin. Project b's origin
                // into a's frame so the merge math runs in one consistent space.
                double bOffU = b.OriginOffsetU(a);
                double bOffV = b.OriginOffsetV(a);
                double bUMin = b.UMin + bOffU, bUMax = b.UMax + bOffU;
                double bVMin = b.VMin + bOffV, bVMax = b.VMax + bOffV;

                // Both extents must match within 1 mm, so only full-edge contact joins. A 2 m
                // strip beside a 4 m strip stays separate, and gaps or overlaps over 1 mm never
                // join.
                bool aULine = Math.Abs(a.UMin - bUMin) < Tol && Math.Abs(a.UMax - bUMax) < Tol;
                bool aVLine = Math.Abs(a.VMin - bVMin) < Tol && Math.Abs(a.VMax - bVMax) < Tol;

                // Vertical stack: a up against b.top or b below a.
                if (aULine &&
                    (Math.Abs(a.VMax - bVMin) < Tol || Math.Abs(bVMax - a.VMin) < Tol))
                    return Combine(a, b,
                                   a.UMin, a.UMax,
                                   Math.Min(a.VMin, bVMin), Math.Max(a.VMax, bVMax));

                // Horizontal stack: a against b.right or b against a.left.
                if (aVLine &&
                    (Math.Abs(a.UMax - bUMin) < Tol || Math.Abs(bUMax - a.UMin) < Tol))
                    return Combine(a, b,
                                   Math.Min(a.UMin, bUMin), Math.Max(a.UMax, bUMax),
                                   a.VMin, a.VMax);

                return null;
            }

            private static Rect Combine(Rect a, Rect b,
                                        double uMin, double uMax, double vMin, double vMax)
            {
                // Canonical = larger-area plate. Ties go to `a` (visit order) so downstream consumers can
                // reason about which plate retains the merge product.
                Rect canonical = a.Area >= b.Area ? a : b;
                Rect absorbed    = ReferenceEquals(canonical, a) ? b : a;

                // Bounds passed in are already in a's frame, so the merged rect keeps a's axes and
                // origin even when b's plate is canonical.
                var merged = new Rect
                {
                    Key = canonical.Key,
                    RevitElementId = canonical.RevitElementId,
                    UMin = uMin, UMax = uMax, VMin = vMin, VMax = vMax,
                    PlaneKey = a.PlaneKey,
                    Source = canonical.Source,
                    _u = a._u, _v = a._v, _origin = a._origin
                };
                // Both absorbed lists are carried forward so a chain of three or more merges still
                // records every folded plate. The canonical source itself is never in the list.
                merged.Absorbed.AddRange(canonical.Absorbed);
                merged.Absorbed.AddRange(absorbed.Absorbed);
                merged.Absorbed.Add(absorbed.Source);
                return merged;
            }

            /// <summary>Translate this rect's local-frame origin into `target`'s frame (U axis).</summary>
            private double OriginOffsetU(Rect target)
            {
                double dx = this._origin[0] - target._origin[0];
                double dy = this._origin[1] - target._origin[1];
                double dz = this._origin[2] - target._origin[2];
                return dx * target._u[0] + dy * target._u[1] + dz * target._u[2];
            }

            private double OriginOffsetV(Rect target)
            {
                double dx = this._origin[0] - target._origin[0];
                double dy = this._origin[1] - target._origin[1];
                double dz = this._origin[2] - target._origin[2];
                return dx * target._v[0] + dy * target._v[1] + dz * target._v[2];
            }

            /// <summary>Realise the merged rectangle as a 4-vertex PlateElement. The canonical source plate
            ///     supplies Id / RevitElementId / SourceGuid (so downstream pipelines keep their bindings);
            ///     only the vertex cloud changes.</summary>
            public PlateElement ToPlateElement()
            {
                // Corners follow this rect's u-v frame, not the winding of the source plates.
                var verts = new List<Point3D>
                {
                    At(UMin, VMin),
                    At(UMax, VMin),
                    At(UMax, VMax),
                    At(UMin, VMax)
                };
                // Copy canonical fields into a fresh PlateElement so we don't mutate the pipeline's
                // shared instance.
                return new PlateElement
                {
                    Id            = Source.Id,
                    RevitElementId = Source.RevitElementId,
                    SourceGuid    = Source.SourceGuid,
                    Vertices      = verts,
                    Thickness     = Source.Thickness,
                    MaterialId    = Source.MaterialId,
                    PlateType     = Source.PlateType,
                    Category      = Source.Category
                };
            }

            private Point3D At(double u, double v) => new Point3D
            {
                X = _origin[0] + u * _u[0] + v * _v[0],
                Y = _origin[1] + u * _u[1] + v * _v[1],
                Z = _origin[2] + u * _u[2] + v * _v[2]
            };

            /// <summary>True when the first non-negligible component of the normal (X, then Y, then Z)
            ///     is positive.</summary>
            private static bool IsCanonicalDirection(double[] n)
            {
                // The 1e-9 threshold skips components that are only rounding noise, so a
                // horizontal plate is decided by Y rather than by a tiny X.
                if (Math.Abs(n[0]) > 1e-9) return n[0] > 0;
                if (Math.Abs(n[1]) > 1e-9) return n[1] > 0;
                return n[2] > 0;
            }

            /// <summary>
            /// Values that differ by less than about 0.0005 usually share a key, but values
            /// straddling a rounding boundary do not.
            /// </summary>
            private static string Q(double d) => (Math.Round(d, 3) + 0.0).ToString("F3", CultureInfo.InvariantCulture);

            private static double[] Normal(List<Point3D> p)
            {
                double nx = 0, ny = 0, nz = 0;
                // Newell's method: summing over the edges gives a normal whose length is twice the
                // area of a planar quad, and it tolerates slightly non-planar input.
                for (int i = 0; i < p.Count; i++)
                {
                    var a = p[i]; var b = p[(i + 1) % p.Count];
                    nx += (a.Y - b.Y) * (a.Z + b.Z);
                    ny += (a.Z - b.Z) * (a.X + b.X);
                    nz += (a.X - b.X) * (a.Y + b.Y);
                }
                return new[] { nx, ny, nz };
            }
        }

        public static MergeResult Merge(IDictionary<string, PlateElement> plates)
        {
            var result = new MergeResult();
            // Null or empty input returns zero counts and empty maps.
            if (plates == null || plates.Count == 0) return result;

            result.InputCount = plates.Count;

            // Project every plate into a coplanar Rect. Non-rectangular plates flow through untouched.
            var rects = new List<Rect>();
            foreach (var kv in plates)
            {
                var rect = Rect.TryCreate(kv.Key, kv.Value);
                // Plates that are not clean rectangles are returned by reference under their own
                // key.
                if (rect == null) { result.Plates[kv.Key] = kv.Value; continue; }
                rects.Add(rect);
            }

            // Bucket by PlaneKey, then iteratively merge compatible pairs within each bucket until
            // the set is fixed-point. A naive single-pass loop reaches fixed-point on 2-way abutments
            // but fails on 3-way chains, leaving strip slabs in place. The inner loop restarts the
            // scan after each merge because the merged plate's extent may now match its neighbour
            // on a face it did not border before.
            foreach (var planeGroup in rects.GroupBy(r => r.PlaneKey))
            {
                // ToList copies the bucket because MergeGroup replaces and removes entries in
                // place.
                var group = planeGroup.ToList();
                foreach (var merged in MergeGroup(group))
                {
                    // Keyed by the canonical plate's key, so the keys of absorbed plates do not
                    // appear in Plates.
                    result.Plates[merged.Key] = merged.Absorbed.Count > 0
                        ? merged.ToPlateElement()
                        : merged.Source;   // pass-through unmerged rects keep their source identity
                    foreach (var absorbed in merged.Absorbed)
                    {
                        // Only positive, differing ids are mapped, but MergedAwayCount counts
                        // every absorbed plate regardless.
                        if (absorbed.RevitElementId > 0 && merged.RevitElementId > 0
                            && absorbed.RevitElementId != merged.RevitElementId)
                        {
                            result.AbsorbedRevitIdToCanonical[absorbed.RevitElementId] = merged.RevitElementId;
                        }
                        result.MergedAwayCount++;
                    }
                }
            }

            return result;
        }

        /// <summary>Repeatedly scan for compatible pairs and merge them until no two plates in the
        ///     group are still merge-eligible. Returns the surviving rects.</summary>
        private static List<Rect> MergeGroup(List<Rect> group)
        {
            bool changed = true;
            while (changed)
            {
                changed = false;
                // The !changed guard ends the pass after one merge, and the while loop rescans
                // from index 0. Each merge removes one rect, so at most N-1 passes run.
                for (int i = 0; i < group.Count && !changed; i++)
                {
                    for (int j = i + 1; j < group.Count; j++)
                    {
                        var merged = Rect.TryJoin(group[i], group[j]);
                        if (merged == null) continue;
                        // j is always greater than i, so removing j leaves group[i] at the same
                        // index.
                        group[i] = merged;
                        group.RemoveAt(j);
                        changed = true;
                        break;   // restart the outer scan so the enlarged rect is tested against neighbours
                    }
                }
            }
            return group;
        }
    }
}
