using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Geometry
{
    /// <summary>
    /// Line supports along the bottom edge of bearing walls whose lowest nodes are answered by
    /// STRIP FOOTINGS. Each straight run of a wall plate's bottom edge is split wherever the edge
    /// bends, and a line support is drawn between consecutive strip-supported nodes of a run when
    /// the segment lies within a matching footing's footprint.
    /// </summary>
    public static class StripFootingLineSupports
    {
        /// <summary>A node within this of the plate's lowest node counts as on the bottom edge.</summary>
        public const double EdgeBandM = 0.05;

        /// <summary>Target spacing of sample stations along a support segment.</summary>
        public const double SampleSpacingM = 0.25;

        /// <summary>A bottom-edge corner counts as STRAIGHT when its bend angle is below this (sine;
        /// ≈0.57°) and it does not turn back; only straight corners join a support run.</summary>
        private const double StraightSin = 0.01;

        /// <summary>
        /// Totals for one Apply call. LengthM sums plan lengths in X and Z. SegmentsOffFooting
        /// counts only segments dropped for a station outside every footprint, not those dropped
        /// for their restraint code.
        /// </summary>
        public sealed class Report
        {
            public int WallsWithLineSupports { get; set; }
            public int LineSupportsAdded { get; set; }
            public double LengthM { get; set; }
            public int SegmentsOffFooting { get; set; }
        }

        /// <summary>Adds one line support per pair of consecutive strip-supported nodes along each
        /// straight run of a Wall plate's bottom edge. <paramref name="foundations"/> are the
        /// classified footings; only strip footings with a footprint are used, keyed by their ids in
        /// FootingSupports. The restraint code combines the supports already on both nodes, and a
        /// segment is added only when that code fixes a translation and every sample station along
        /// it, spaced about <see cref="SampleSpacingM"/>, lies within a matching footing's footprint.
        /// </summary>
        public static Report Apply(SkyCivModel model, IReadOnlyCollection<FoundationElement> foundations, double planToleranceM)
        {
            if (model == null)
            {
                throw new ArgumentNullException(nameof(model));
            }
            var r = new Report();
            if (model.Plates == null || model.Plates.Count == 0)
            {
                return r;
            }
            // ToDictionary throws when two strip footings share an Id.
            var strips = foundations.Where(f => string.Equals(f.Kind, "strip", StringComparison.OrdinalIgnoreCase)
                                                && f.Footprint.Count >= 3).ToDictionary(f => f.Id);
            if (strips.Count == 0)
            {
                return r;
            }
            var onStrip = new Dictionary<int, FoundationElement>();
            foreach (var kv in model.FootingSupports)
            {
                if (strips.TryGetValue(kv.Key, out var f))
                {
                    foreach (int n in kv.Value)
                    {
                        // A node listed under several strip footings keeps the last one
                        // enumerated.
                        onStrip[n] = f;
                    }
                }
            }
            if (onStrip.Count == 0)
            {
                return r;
            }
            // Node id -> stored restraint code; a node in several supports keeps the combination.
            var restraints = new Dictionary<int, string>();
            foreach (var s in model.Supports.Values)
            {
                // Both keeps F only where both codes fix that freedom, e.g. Both("FFFRRR",
                // "FFRRRF") gives "FFRRRR".
                restraints[s.Node] = restraints.TryGetValue(s.Node, out var c) ? Both(c, s.RestraintCode) : s.RestraintCode;
            }
            SkyCivNode P(int id) => model.Nodes.TryGetValue(id.ToString(CultureInfo.InvariantCulture), out var n) ? n : null;
            // The next id is one past the largest numeric key. Keys that do not parse count as 0,
            // so keys "3", "7" and "x" give 8, and no line supports give 1.
            int next = (model.LineSupports?.Keys.Select(k => int.TryParse(k, NumberStyles.Integer,
                           CultureInfo.InvariantCulture, out int i) ? i : 0).DefaultIfEmpty(0).Max() ?? 0) + 1;

            // Numeric order decides which plate's segments get the lower ids. Keys that do not
            // parse sort last and are then skipped.
            foreach (var kv in model.Plates.OrderBy(kv => int.TryParse(kv.Key, out int n) ? n : int.MaxValue))
            {
                if (!int.TryParse(kv.Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out int plateId))
                {
                    continue;
                }
                // "Wall" plates only.
                if (!model.PlateCategoryMap.TryGetValue(plateId, out var category)
                    || !string.Equals(category, "Wall", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // Repeated consecutive nodes and a duplicated closing node collapse to distinct nodes.
                var ring = kv.Value.Nodes.Where((n, i) => i == 0 || n != kv.Value.Nodes[i - 1]).ToList();
                if (ring.Count > 1 && ring[0] == ring[ring.Count - 1])
                {
                    ring.RemoveAt(ring.Count - 1);
                }
                if (ring.Count < 3 || ring.Any(n => P(n) == null))
                {
                    continue;
                }
                // The plate's lowest node; bottom-band nodes lie within EdgeBandM of it.
                double yb = ring.Min(n => P(n).Y);
                // Y is vertical here. A node 0.049 above the lowest counts as bottom edge; one at
                // 0.05 does not.
                var low = ring.Select(n => P(n).Y - yb < EdgeBandM).ToArray();
                // Support segments along each STRAIGHT run, only between strip-supported nodes.
                int nAdded = 0;
                foreach (var piece in BottomPieces(ring, low, P))
                {
                    // Nodes of a piece that are not on a strip footing are skipped, so a segment
                    // may span them.
                    var eligible = piece.Where(onStrip.ContainsKey).ToList();
                    for (int j = 0; j + 1 < eligible.Count; j++)
                    {
                        int a = eligible[j];
                        int b = eligible[j + 1];
                        var pa = P(a);
                        var pb = P(b);
                        // Length is measured in plan, X and Z only. Two nodes directly above one
                        // another are skipped below.
                        double len = Math.Sqrt((pb.X - pa.X) * (pb.X - pa.X) + (pb.Z - pa.Z) * (pb.Z - pa.Z));
                        if (len < 1e-6)
                        {
                            continue;
                        }
                        // A node with no stored support defaults to all released. The pair is then
                        // dropped unless both ends carry supports sharing a fixed translation.
                        string code = Both(restraints.TryGetValue(a, out var ca) ? ca : "RRRRRR",
                                           restraints.TryGetValue(b, out var cb) ? cb : "RRRRRR");
                        // The first three characters are the translations.
                        if (code.Substring(0, 3).IndexOf('F') < 0)
                        {
                            continue; // no translation fixed at both ends
                        }
                        // Candidates are the footings under either end plus any whose top lies
                        // within EdgeBandM of either end's height.
                        var fp = strips.Values.Where(f => f == onStrip[a] || f == onStrip[b]
                                                          || Math.Abs(f.TopY - pa.Y) <= EdgeBandM
                                                          || Math.Abs(f.TopY - pb.Y) <= EdgeBandM).ToList();
                        // E.g. len 1.1 gives 5 steps, with stations at t = 0, 0.2, ..., 1, ends
                        // included. Each station may fall in a different candidate, and the loop
                        // stops at the first station outside all of them.
                        int steps = Math.Max(1, (int)Math.Ceiling(len / SampleSpacingM));
                        bool on = true;
                        for (int s = 0; s <= steps && on; s++)
                        {
                            double t = (double)s / steps;
                            double x = pa.X + (pb.X - pa.X) * t;
                            double z = pa.Z + (pb.Z - pa.Z) * t;
                            on = fp.Any(f => LevelGridLattice.InPlan(x, z, f.Footprint, planToleranceM));
                        }
                        if (!on)
                        {
                            r.SegmentsOffFooting++;
                            continue;
                        }
                        model.LineSupports = model.LineSupports ?? new Dictionary<string, SkyCivLineSupport>();
                        model.LineSupports[next.ToString(CultureInfo.InvariantCulture)] = new SkyCivLineSupport
                        {
                            NodeA = a,
                            NodeB = b,
                            RestraintCode = code,
                            Plate = plateId,
                        };
                        next++;
                        nAdded++;
                        r.LengthM += len;
                    }
                }
                if (nAdded > 0)
                {
                    r.WallsWithLineSupports++;
                    r.LineSupportsAdded += nAdded;
                }
            }
            return r;
        }

        /// <summary>Maximal runs of straight bottom edge, in ring order, never crossing a node off the
        /// bottom band; a run is further split wherever it bends.</summary>
        private static List<List<int>> BottomPieces(List<int> ring, bool[] low, Func<int, SkyCivNode> P)
        {
            int n = ring.Count;
            var pieces = new List<List<int>>();
            // A ring with every node in the bottom band has no off-band node to start from, so it
            // yields no pieces.
            if (low.All(x => x))
            {
                return pieces;
            }
            // Starting just after an off-band node keeps a run that wraps past the end of the ring
            // in one piece. The walk ends back on that node, which flushes the last run.
            int start = Array.FindIndex(low, x => !x);
            List<int> run = null;
            for (int t = 1; t <= n; t++)
            {
                int i = (start + t) % n;
                if (!low[i])
                {
                    AddRun();
                    continue;
                }
                if (run == null)
                {
                    run = new List<int>();
                }
                run.Add(ring[i]);
            }
            AddRun();
            return pieces;

            void AddRun()
            {
                // A single-node run gives no segment and is dropped.
                if (run != null && run.Count >= 2)
                {
                    // Split the run where it BENDS; the corner node also starts the next piece.
                    var cur = new List<int> { run[0], run[1] };
                    for (int k = 2; k < run.Count; k++)
                    {
                        var a = P(cur[cur.Count - 2]);
                        var b = P(cur[cur.Count - 1]);
                        var c = P(run[k]);
                        double ux = b.X - a.X, uz = b.Z - a.Z, vx = c.X - b.X, vz = c.Z - b.Z;
                        double lu = Math.Sqrt(ux * ux + uz * uz), lv = Math.Sqrt(vx * vx + vz * vz);
                        // Cross product over both lengths is the sine of the turn; a negative dot
                        // product marks a turn of more than 90°. A zero-length leg never splits a
                        // run.
                        if (lu > 1e-9 && lv > 1e-9
                            && (Math.Abs(ux * vz - uz * vx) / (lu * lv) > StraightSin || ux * vx + uz * vz < 0))
                        {
                            pieces.Add(cur);
                            cur = new List<int> { cur[cur.Count - 1] };
                        }
                        cur.Add(run[k]);
                    }
                    pieces.Add(cur);
                }
                run = null;
            }
        }

        private static string Both(string a, string b)
        {
            var c = new char[6];
            for (int i = 0; i < 6; i++)
            {
                // A position missing from either string counts as released, so the result is
                // always six characters.
                c[i] = i < a.Length && i < b.Length && a[i] == 'F' && b[i] == 'F' ? 'F' : 'R';
            }
            return new string(c);
        }
    }
}
