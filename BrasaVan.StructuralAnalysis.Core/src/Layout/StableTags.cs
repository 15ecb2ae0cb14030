using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Validation;

namespace BrasaVan.StructuralAnalysis.Core.Layout
{
    /// <summary>
    /// Keeps generated tags stable across SA runs to avoid losing user tags when LLM
    /// does not provide stable tags. Members are matched geometrically to
    /// previous run layout memory.
    /// </summary>
    public static class StableTags
    {
        // Geometric persistence thresholds.
        private const double ColumnReachM = 0.35;
        private const double BeamAcrossM = 0.15;
        private const double MinOverlapShare = 0.6;
        private const double LevelM = 0.3;
        /// <summary>
        /// This is a 2 cm tolerance on position and level before Diff reports a member as changed.
        /// </summary>
        private const double MovedM = 0.02;

        /// <summary>One difference between two layout collections: the tag, whether
        /// it was added, removed or changed, and a short description.</summary>
        public sealed class Change
        {
            public string Tag { get; set; } = "";
            public string Kind { get; set; } = "";
            public string What { get; set; } = "";
        }

        /// <summary>
        /// Retags in place the members of scope that are not in fromInput, and returns the map from
        /// each replaced tag to its new one. Members from fromInput keep their tags and only block
        /// those tags for the rest.
        /// </summary>
        public static Dictionary<string, string> Assign(List<PlacedMember> scope, ICollection<PlacedMember> fromInput, LayoutMemory memory)
        {
            var rename = new Dictionary<string, string>();
            var previous = memory?.Previous ?? new List<PlacedMember>();
            // Still reserved even when the member that carried the tag has gone — a
            // tag removed from the model must not be handed out again as a new
            // number, or two different members end up sharing it.
            var reserved = new HashSet<string>(memory?.UsedTags ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            foreach (var p in previous.Where(p => !string.IsNullOrWhiteSpace(p.Tag))) reserved.Add(p.Tag);
            // Case is ignored here, so "c1" in the input blocks "C1" as well.
            var taken = new HashSet<string>(scope.Where(fromInput.Contains).Where(m => !string.IsNullOrWhiteSpace(m.Tag)).Select(m => m.Tag), StringComparer.OrdinalIgnoreCase);
            // Tags several members of the scope share. A holder of such a tag is
            // re-minted rather than keeping it, and no rename is recorded from it,
            // since the old tag names no single member.
            var duplicated = new HashSet<string>(
                scope.Where(m => !string.IsNullOrWhiteSpace(m.Tag))
                     .GroupBy(m => m.Tag).Where(g => g.Count() > 1).Select(g => g.Key));
            var open = scope.Where(m => !fromInput.Contains(m)).ToList();
            var free = previous.Where(p => !string.IsNullOrWhiteSpace(p.Tag) && !taken.Contains(p.Tag)).ToList();

            // Coordinate matching is what carries a tag across a regenerated model:
            // the proposal's members are unlabelled, but the previous run's tagged
            // members are sitting in the same place. The best matches are taken first.
            var geo = open
                .SelectMany(m => free.Select(p => (m, p, s: Score(m, p))))
                .Where(t => t.s > 0)
                .OrderByDescending(t => t.s)
                .ToList();
            var named = new HashSet<PlacedMember>();
            var used = new HashSet<PlacedMember>();
            foreach (var (m, p, _) in geo)
            {
                // Each new member and each previous member is used at most once; the
                // highest-scoring pair wins.
                if (named.Contains(m) || used.Contains(p)) continue;
                // Two previous members may share a tag. Once one match has stamped it, the other
                // is skipped so the tag goes to a single member.
                if (taken.Contains(p.Tag)) continue;
                Stamp(m, p.Tag); named.Add(m); used.Add(p);
            }

            // Renumber what matched nothing, read along rows: type first, then
            // level, then across, then along. A tag the classifier derived is kept
            // while it is free; anything else gets the lowest number not taken in
            // this run and not reserved from earlier runs.
            foreach (var m in open.Where(m => !named.Contains(m))
                                  .OrderBy(m => m.Type).ThenBy(Level).ThenBy(m => m.Start?.X ?? 0).ThenBy(m => m.Start?.Y ?? 0))
            {
                var held = m.Tag ?? "";
                // Added to taken so that no later member in this loop is numbered onto the same
                // tag.
                if (Derived(held) && !taken.Contains(held) && !duplicated.Contains(held)) { taken.Add(held); continue; }
                var prefix = Prefix(m);
                var n = 1;
                while (taken.Contains(prefix + n) || reserved.Contains(prefix + n)) n++;
                Stamp(m, prefix + n);
            }

            // A foundation that sits under its column carries the column's tag so
            // the two can be told apart. If the column was retagged, follow it.
            foreach (var f in scope.Where(m => m.Type == PlacedMemberType.Foundation && m.ColumnTag != null))
                if (rename.TryGetValue(f.ColumnTag, out var moved)) f.ColumnTag = moved;

            return rename;

            void Stamp(PlacedMember member, string tag)
            {
                // A rename is recorded only when a real, single-holder tag actually changes. An
                // untagged member being stamped adds nothing to the map.
                if (!string.IsNullOrWhiteSpace(member.Tag) && member.Tag != tag && !duplicated.Contains(member.Tag)) rename[member.Tag] = tag;
                member.Tag = tag;
                taken.Add(tag);
            }
        }

        /// <summary>
        /// Replaces every renamed tag found in the text by its new tag, using the
        /// pattern built by <see cref="Pattern"/>.
        /// </summary>
        public static string Rewrite(string text, Dictionary<string, string> rename, Regex pattern)
        {
            if (pattern == null || string.IsNullOrEmpty(text)) return text;
            // The rename lookup is case-sensitive, like the pattern, so only the exact spelling of
            // an old tag is replaced.
            return pattern.Replace(text, m => rename.TryGetValue(m.Value, out var to) ? to : m.Value);
        }

        public static Regex Pattern(Dictionary<string, string> rename)
        {
            if (rename.Count == 0) return null;
            // Longest keys first, so that "C12" is tried before "C1" and is not cut short to "C1"
            // followed by "2".
            var alternation = string.Join("|", rename.Keys.OrderByDescending(k => k.Length).Select(Regex.Escape));
            // A tag is not matched inside a longer token: "AC1", "x.C1" and "-C1" are left alone.
            const string start = @"(?<![A-Za-z0-9_.^\-])";
            // A trailing sentence dot is still allowed, as in "see C1.", but "C1.5" is not treated
            // as C1.
            const string end = @"(?![A-Za-z0-9_^]|\.[0-9])";
            return new Regex(start + "(?:" + alternation + ")" + end, RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// What changed between two layout collections, keyed by tag. A member
        /// present in only one of them is an addition or a removal; a member
        /// present in both but not equal has been changed.
        /// </summary>
        public static List<Change> Diff(IReadOnlyList<PlacedMember> previous, IReadOnlyList<PlacedMember> current)
        {
            var changes = new List<Change>();
            // If several members share a tag, only the first one is compared.
            var before = previous.Where(m => !string.IsNullOrWhiteSpace(m.Tag)).GroupBy(m => m.Tag).ToDictionary(g => g.Key, g => g.First());
            var after = current.Where(m => !string.IsNullOrWhiteSpace(m.Tag)).GroupBy(m => m.Tag).ToDictionary(g => g.Key, g => g.First());
            foreach (var kv in after.Where(kv => !before.ContainsKey(kv.Key)))
                changes.Add(new Change { Tag = kv.Key, Kind = "added", What = Describe(kv.Value) });
            foreach (var kv in before.Where(kv => !after.ContainsKey(kv.Key)))
                changes.Add(new Change { Tag = kv.Key, Kind = "removed", What = Describe(kv.Value) });
            foreach (var kv in after.Where(kv => before.ContainsKey(kv.Key)))
            {
                var moved = Moved(before[kv.Key], kv.Value);
                if (moved != null) changes.Add(new Change { Tag = kv.Key, Kind = "changed", What = moved });
            }
            // Kinds sort alphabetically, so added comes first, then changed, then removed.
            return changes.OrderBy(c => c.Kind).ThenBy(c => c.Tag, StringComparer.OrdinalIgnoreCase).ToList();
        }

        public static bool SameMember(PlacedMember a, PlacedMember b) => Score(a, b) > 0;

        /// <summary>
        /// A digest of the SUBSTANTIVE layout - what each member IS, not what it
        /// is called. Two collections with one fingerprint are the same structure
        /// under possibly different tags. Rounded so a saved-and-reloaded layout
        /// still matches.
        /// </summary>
        public static string Fingerprint(IEnumerable<PlacedMember> members)
        {
            // The type goes in as its number and the tag is left out. Sorting the keys makes the
            // result independent of member order.
            var keys = members.Select(m => string.Join("|",
                (int)m.Type, Xyz(m.Start), Xyz(m.End), F(m.WidthM), F(m.DepthM), F(m.ThicknessM),
                F(m.ElevationZ), m.OnGrade ? "g" : "",
                string.Join(";", (m.Outline ?? new List<Vec3>()).Select(Xyz)),
                string.Join("/", (m.Holes ?? new List<List<Vec3>>()).Select(h => string.Join(";", h.Select(Xyz)))))
            ).OrderBy(k => k, StringComparer.Ordinal);
            using (var sha = SHA256.Create())
            {
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\n", keys)));
                // Only the first 8 bytes of the hash are used, giving 16 lowercase hex characters.
                return BitConverter.ToString(bytes, 0, 8).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// A missing point prints as "-", so a null still contributes a fixed token to the
        /// fingerprint.
        /// </summary>
        private static string Xyz(Vec3 v) => v == null ? "-" : F(v.X) + "," + F(v.Y) + "," + F(v.Z);

        /// <summary>
        /// How alike two same-kind members are: 1 is the same place, 0 is nothing
        /// alike. Plan position matters most for columns and foundations. For beams
        /// it is a blend of closeness and how much the two members occupy the same
        /// span - a beam that was only extended a little still matches, because the
        /// overlap stays high.
        /// </summary>
        private static double Score(PlacedMember a, PlacedMember b)
        {
            if (a.Type != b.Type) return 0;
            switch (a.Type)
            {
                case PlacedMemberType.Column:
                case PlacedMemberType.Foundation:
                {
                    if (a.Start == null || b.Start == null) return 0;
                    var reach = Plan(a.Start, b.Start);
                    if (reach > ColumnReachM) return 0;
                    if (a.Type == PlacedMemberType.Column &&
                        (Math.Abs(Bottom(a) - Bottom(b)) > LevelM || Math.Abs(Top(a) - Top(b)) > LevelM)) return 0;
                    if (a.Type == PlacedMemberType.Foundation && Math.Abs(a.ElevationZ - b.ElevationZ) > LevelM) return 0;
                    // Within the 0.35 reach the score is always between 0.65 and 1. A 0.1 offset
                    // scores 0.9.
                    return 1 - reach;
                }
                case PlacedMemberType.Beam:
                {
                    if (a.Start == null || a.End == null || b.Start == null || b.End == null) return 0;
                    if (Math.Abs(StructuralLayoutValidator.BeamZ(a) - StructuralLayoutValidator.BeamZ(b)) > 0.05) return 0;
                    // Beams along a grid axis: same axis, nearly the same offset
                    // across it, and enough shared span along it.
                    if (StructuralLayoutValidator.TryAxis(a, out var ax, out var va, out var a0, out var a1) &&
                        StructuralLayoutValidator.TryAxis(b, out var bx, out var vb, out var b0, out var b1))
                    {
                        if (ax != bx || Math.Abs(va - vb) > BeamAcrossM) return 0;
                        // The overlap is divided by the longer span. For spans 0..6 and 0..5 that
                        // is 5/6 = 0.83, and with a 0.05 offset the score is 0.78. The 1e-6 floor
                        // keeps a zero-length beam from dividing by zero.
                        var shared = (Math.Min(a1, b1) - Math.Max(a0, b0)) / Math.Max(1e-6, Math.Max(a1 - a0, b1 - b0));
                        return shared < MinOverlapShare ? 0 : shared - Math.Abs(va - vb);
                    }
                    // Diagonal: fall back to the distance between the end points.
                    var sign = Math.Min(Plan(a.Start, b.Start) + Plan(a.End, b.End),
                                        Plan(a.Start, b.End) + Plan(a.End, b.Start));
                    // A summed end distance of at most 0.3 gives a score of 0.7 or more.
                    return sign > LevelM ? 0 : 1 - sign;
                }
                case PlacedMemberType.Slab:
                {
                    if (Math.Abs(a.ElevationZ - b.ElevationZ) > 0.05 || a.Outline.Count < 3 || b.Outline.Count < 3) return 0;
                    var (ax0, ay0, ax1, ay1) = Box(a.Outline);
                    var (bx0, by0, bx1, by1) = Box(b.Outline);
                    var iw = Math.Min(ax1, bx1) - Math.Max(ax0, bx0);
                    var ih = Math.Min(ay1, by1) - Math.Max(ay0, by0);
                    if (iw <= 0 || ih <= 0) return 0;
                    // The overlap is measured against the larger bounding box. A 10x8 slab lying
                    // inside a 10x10 one scores 80/100 = 0.8, which passes the 0.7 bar.
                    var share = iw * ih / Math.Max((ax1 - ax0) * (ay1 - ay0), (bx1 - bx0) * (by1 - by0));
                    return share < 0.7 ? 0 : share;
                }
            }
            return 0;
        }

        private static string Moved(PlacedMember a, PlacedMember b)
        {
            var parts = new List<string>();
            if (a.Type == PlacedMemberType.Slab)
            {
                if (Math.Abs(a.ElevationZ - b.ElevationZ) > MovedM) parts.Add("level " + F(a.ElevationZ) + " -> " + F(b.ElevationZ));
                if (Math.Abs(a.ThicknessM - b.ThicknessM) > 0.001) parts.Add("thickness " + F(a.ThicknessM) + " -> " + F(b.ThicknessM) + " m");
                if (a.Outline.Count >= 3 && b.Outline.Count >= 3)
                {
                    var x = Box(a.Outline); var y = Box(b.Outline);
                    // The boxes are rounded to the millimetre, so floating noise from a reload is
                    // not reported as an outline change.
                    if (x.x0 != y.x0 || x.y0 != y.y0 || x.x1 != y.x1 || x.y1 != y.y1) parts.Add("outline changed");
                }
                return parts.Count == 0 ? null : string.Join(", ", parts);
            }
            // A beam reports its whole new line. Other members report the plan distance and their
            // new start point.
            if (a.Start != null && b.Start != null && (Plan(a.Start, b.Start) > MovedM || (a.End != null && b.End != null && Plan(a.End, b.End) > MovedM)))
                parts.Add(a.Type == PlacedMemberType.Beam ? "now " + Line(b) : "moved " + F(Plan(a.Start, b.Start)) + " m to (" + F(b.Start.X) + ", " + F(b.Start.Y) + ")");
            if (a.Type == PlacedMemberType.Column && a.Start != null && b.Start != null && (Math.Abs(Bottom(a) - Bottom(b)) > MovedM || Math.Abs(Top(a) - Top(b)) > MovedM))
                parts.Add("z " + F(Bottom(b)) + ".." + F(Top(b)));
            if (Math.Abs(a.WidthM - b.WidthM) > 0.001 || Math.Abs(a.DepthM - b.DepthM) > 0.001)
                parts.Add("section " + F(a.WidthM) + " x " + F(a.DepthM) + " -> " + F(b.WidthM) + " x " + F(b.DepthM) + " m");
            return parts.Count == 0 ? null : string.Join(", ", parts);
        }

        private static string Describe(PlacedMember m)
        {
            switch (m.Type)
            {
                case PlacedMemberType.Beam:
                    return m.Start == null || m.End == null ? "beam" : "beam " + Line(m);
                case PlacedMemberType.Slab:
                    return "slab at z = " + F(m.ElevationZ);
            }
            return m.Start == null
                ? m.Type.ToString().ToLowerInvariant()
                : m.Type.ToString().ToLowerInvariant() + " at (" + F(m.Start.X) + ", " + F(m.Start.Y) + ")"
                    + (m.Type == PlacedMemberType.Column ? ", z " + F(Bottom(m)) + ".." + F(Top(m)) : "");
        }

        private static string Line(PlacedMember b) =>
            "(" + F(b.Start.X) + ", " + F(b.Start.Y) + ")-(" + F(b.End.X) + ", " + F(b.End.Y) + ") at z = " + F(StructuralLayoutValidator.BeamZ(b));

        // A tag the classifier itself produces carries a '^' or '_'; such a tag is
        // kept as it is while free, anything else is renumbered.
        private static bool Derived(string tag) => tag.IndexOf('^') >= 0 || tag.IndexOf('_') >= 0;

        private static string Prefix(PlacedMember m)
        {
            var tag = m.Tag ?? "";
            // Any tag starting with CW keeps exactly "CW", so "CWA3" renumbers as CW1 and not
            // CWA1.
            if (tag.StartsWith("CW", StringComparison.OrdinalIgnoreCase)) return "CW";
            // Leading letters give the prefix: "b12" renumbers under "B".
            var letters = new string(tag.TakeWhile(char.IsLetter).ToArray());
            if (letters.Length > 0) return letters.ToUpperInvariant();
            switch (m.Type)
            {
                case PlacedMemberType.Column: return "C";
                case PlacedMemberType.Beam: return "B";
                case PlacedMemberType.Slab: return "S";
                default: return "F";
            }
        }

        /// <summary>
        /// Used only for ordering. A member without a start point sorts as level 0.
        /// </summary>
        private static double Level(PlacedMember m) =>
            m.Type == PlacedMemberType.Slab ? m.ElevationZ : (m.Start == null ? 0 : (m.End == null ? m.Start.Z : Math.Min(m.Start.Z, m.End.Z)));

        private static double Plan(Vec3 a, Vec3 b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
        /// <summary>
        /// Requires Start to be non-null. Bottom and Top are only reached after a null check on
        /// Start.
        /// </summary>
        private static double Bottom(PlacedMember c) => c.End == null ? c.Start.Z : Math.Min(c.Start.Z, c.End.Z);
        private static double Top(PlacedMember c) => c.End == null ? c.Start.Z : Math.Max(c.Start.Z, c.End.Z);

        private static (double x0, double y0, double x1, double y1) Box(List<Vec3> o) =>
            (Math.Round(o.Min(p => p.X), 3), Math.Round(o.Min(p => p.Y), 3), Math.Round(o.Max(p => p.X), 3), Math.Round(o.Max(p => p.Y), 3));

        /// <summary>
        /// Rounds to the millimetre, drops trailing zeros (2.50 becomes "2.5") and always uses '.'
        /// as the decimal mark.
        /// </summary>
        private static string F(double v) => Math.Round(v, 3).ToString("0.###", CultureInfo.InvariantCulture);
    }
}
