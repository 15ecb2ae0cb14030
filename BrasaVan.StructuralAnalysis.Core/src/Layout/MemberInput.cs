using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Validation;

namespace BrasaVan.StructuralAnalysis.Core.Layout
{
    /// <summary>
    /// Reads a layout from the structural API request: either the compact
    /// <c>columns</c> / <c>beams</c> / <c>slab_levels</c> tables, or the full
    /// <c>members</c> array with per-member objects. Both can be sent together.
    /// This is the input boundary of the structural calculation — everything past it is <see cref="Pipeline"/>.
    /// </summary>
    public static class MemberInput
    {
        private static readonly System.Text.RegularExpressions.Regex TrailingCommas =
            new System.Text.RegularExpressions.Regex(@",\s*([}\]])");

        public static List<PlacedMember> ParseInput(JObject input, out string error)
        {
            error = "";
            var list = new List<PlacedMember>();

            // Members are parsed before the rows, so the tags generated for rows avoid every tag
            // the members already use. An empty 'members' array is skipped rather than treated as
            // an error.
            var memberArray = Array(input, "members");
            if (memberArray != null && memberArray.Count > 0)
            {
                var parsed = ParseMembers(memberArray, out error);
                if (parsed == null) return null;
                list.AddRange(parsed);
            }

            // Any row error discards everything, including members already parsed.
            if (!AddRows(input, list, out error)) return null;

            // The request is rejected only when members, columns, beams and slab_levels together
            // give nothing.
            if (list.Count == 0)
            {
                error = "No members: send 'columns' / 'beams' rows and 'slab_levels', or 'members'.";
                return null;
            }

            // Short reason codes become the full sentence describing what the member is for.
            foreach (var m in list) m.Reason = ExpandReason(m.Type, m.Reason);
            return list;
        }

        /// <summary>
        /// Tags the column and beam rows (reused from <paramref name="reserved"/> and the members
        /// already in the list, so an edited tag stays free), then appends their members.
        /// </summary>
        private static bool AddRows(JObject input, List<PlacedMember> list, out string error,
            IEnumerable<PlacedMember> reserved = null)
        {
            error = "";
            // Tags are compared ignoring case, so "c1" in use blocks "C1".
            var tags = new HashSet<string>(
                list.Concat(reserved ?? Enumerable.Empty<PlacedMember>())
                    .Where(m => !string.IsNullOrWhiteSpace(m.Tag)).Select(m => m.Tag),
                StringComparer.OrdinalIgnoreCase);

            var columns = Array(input, "columns");
            if (columns != null)
                foreach (var token in columns)
                {
                    var r = token as JArray;
                    if (r == null || r.Count < 4) { error = "Each 'columns' row is [x, y, base_z, top_z, width_m, depth_m, reason, rotation_deg] — width, depth, reason and rotation optional."; return false; }
                    list.Add(ColumnFromRow(r, NextTag(tags, "C")));
                }

            var beams = Array(input, "beams");
            if (beams != null)
                foreach (var token in beams)
                {
                    var r = token as JArray;
                    if (r == null || r.Count < 5) { error = "Each 'beams' row is [x1, y1, x2, y2, z, reason, width_m, depth_m] — reason, width and depth optional."; return false; }
                    list.Add(BeamFromRow(r, NextTag(tags, "B")));
                }

            var levels = Array(input, "slab_levels");
            if (levels != null)
                foreach (var z in levels) list.Add(SlabAtLevel(z, NextTag(tags, "S")));
            return true;
        }

        private static PlacedMember ColumnFromRow(JArray r, string tag)
        {
            // SizeM is the larger side, so the default 0.25 × 0.6 column has SizeM 0.6.
            var width = Optional(r, 4, 0.25);   // default 0.25 × 0.6
            var depth = Optional(r, 5, 0.6);
            var m = new PlacedMember
            {
                Type = PlacedMemberType.Column, Tag = tag, Material = "concrete",
                Start = new Vec3(D(r[0]), D(r[1]), D(r[2])), End = new Vec3(D(r[0]), D(r[1]), D(r[3])),
                WidthM = width, DepthM = depth, SizeM = Math.Max(width, depth),
                Reason = OptionalText(r, 6),
                RotationDeg = Optional(r, 7, 0)
            };
            StructuralLayoutValidator.NormalizeRotation(m);
            return m;
        }

        private static PlacedMember BeamFromRow(JArray r, string tag) => new PlacedMember
        {
            Type = PlacedMemberType.Beam, Tag = tag, Material = "concrete",
            Start = new Vec3(D(r[0]), D(r[1]), D(r[4])), End = new Vec3(D(r[2]), D(r[3]), D(r[4])),
            Reason = OptionalText(r, 5),
            WidthM = Optional(r, 6, 0.25),      // default 0.25 × 0.5
            DepthM = Optional(r, 7, 0.5)
        };

        /// <summary>
        /// Slabs from slab_levels have no outline, a fixed 0.2 m thickness and the "floor" reason
        /// that ExpandReason recognizes.
        /// </summary>
        private static PlacedMember SlabAtLevel(JToken z, string tag) => new PlacedMember
            { Type = PlacedMemberType.Slab, Tag = tag, Material = "concrete", ElevationZ = D(z), ThicknessM = 0.2, Reason = "floor" };

        /// <summary>
        /// NextTag takes the lowest free number and fills gaps. With C1 and C3 in use, the next two
        /// calls return C2 and then C4. Each returned tag is reserved at once.
        /// </summary>
        private static string NextTag(HashSet<string> used, string prefix)
        {
            int i = 1;
            while (used.Contains($"{prefix}{i}")) i++;
            used.Add($"{prefix}{i}");
            return $"{prefix}{i}";
        }

        // ---------------------------------------------------------------- edits
        // The project may already have structure. Then the layout is EDITED,
        // not redrawn: "edits": { "remove": ["B7"], "restore": ["C2"],
        //                         "move": [["C3", 1.25, 4.5]], "resize": [["C3", 0.4, 0.4]] } —
        //                         resize rows are [tag, width_m, depth_m]
        // applied to the last layout — plus a FULL members / columns / beams /
        // slab_levels input, which keeps the members the edits leave.
        // Foundations are never taken over by an edit: they belong to the columns.

        /// <summary>True when the request carries an edit — that routes it to the layout edit.</summary>
        public static bool HasEdits(JObject input) => Edits(input) != null;

        /// <summary>
        /// What to report when the request says it carries edits but they could not be
        /// read at all — null when the edits section was absent or parsed.
        /// </summary>
        public static string EditsError(JObject input)
        {
            var el = input?["edits"];
            // An absent or JSON-null 'edits' is no error. Any other value that does not read as an
            // object (a number, an array, or text that fails to parse) is one.
            if (el == null || el.Type == JTokenType.Null) return null;
            if (Edits(input) != null) return null;
            return "'edits' could not be read as a JSON object, so nothing was changed and the last layout is kept. "
                 + "Send it as an object, e.g. {\"move\": [[\"C3\", 1.25, 4.5]], \"resize\": [[\"C3\", 0.25, 0.6]], \"remove\": [\"B7\"]}, "
                 + "with no comma after its closing brace.";
        }

        /// <summary>
        /// Applies the edits to the previous layout and returns the EDITED layout — the
        /// input the pipeline then runs on, whole, exactly like a full send. Members the
        /// request does not mention are KEPT (never invented/duplicated), so this is the
        /// same as a full send except edited spans make the pipeline rebuild them whole.
        /// Null with <paramref name="error"/> when the edits leave nothing.
        /// </summary>
        public static List<PlacedMember> ApplyEdits(IReadOnlyList<PlacedMember> previous, JObject input,
            List<string> report, out string error,
            IReadOnlyList<PlacedMember> lastLayout = null, List<PlacedMember> suppressed = null)
        {
            error = "";
            // Edits work on clones, so the caller's previous layout keeps its original positions.
            // Those positions are read again for newMoves and as reserved tags.
            var list = previous.Select(m => m.Clone()).ToList();

            // "remove", "restore", "move" and "resize" identify their members by tag.
            var edits = Edits(input);

            bool Is(PlacedMember p, string tag) => string.Equals(p.Tag, tag, StringComparison.OrdinalIgnoreCase);
            string NoMember(string op, string tag) => $"{op} {tag}: no member with that tag in your last input or the last layout";
            PlacedMember Find(string tag) => list.FirstOrDefault(p => Is(p, tag));

            // A member of the last layout (not a foundation) that is not in the input is
            // taken over into it, so a move or resize applies to it.
            PlacedMember Take(string tag)
            {
                var fromModel = lastLayout?.FirstOrDefault(x => Is(x, tag) && x.Type != PlacedMemberType.Foundation);
                if (fromModel == null) return null;
                var copy = fromModel.Clone();
                list.Add(copy);
                // The taken member now lives in the input, so the engine's own placement of it is
                // held out. It goes into suppressed only once per tag.
                if (suppressed != null && !suppressed.Any(x => Is(x, tag))) suppressed.Add(fromModel.Clone());
                report.Add($"took over {tag} (placed by the engine) into your input so the edit applies to it");
                return copy;
            }
            // Edits always run in the order remove, restore, move, resize. A resize therefore sees
            // the position a move in the same request gave the member.
            var removeArr = edits?["remove"] as JArray;
            if (removeArr != null)
                foreach (var t in removeArr)
                {
                    var tag = t.ToString();
                    var target = Find(tag);
                    if (target != null) { list.Remove(target); report.Add($"removed {tag}"); continue; }
                    // Not in the input: a member of the last layout is held out; any other
                    // tag is reported, so a wrong tag never looks like a success.
                    var fromModel = lastLayout?.FirstOrDefault(x => Is(x, tag));
                    // Without a suppressed list nothing can be held out, so the tag is reported as
                    // not found even when the last layout has it.
                    if (fromModel == null || suppressed == null)
                        report.Add($"remove {tag}: no member with that tag in your last input or the last layout");
                    else
                    {
                        // A member of the calculation's own placement: keep it
                        // suppressed, so the next rebuild does not place it back until
                        // it is restored with "restore".
                        if (!suppressed.Any(x => Is(x, tag))) suppressed.Add(fromModel.Clone());
                        report.Add($"held out {tag} (placed by the engine): it is no longer placed — restore: [\"{tag}\"] brings it back");
                    }
                }
            // "restore": takes a held-out member back, so the engine places it again.
            var restoreArr = edits?["restore"] as JArray;
            // When suppressed is null, restore rows are skipped without any report line.
            if (restoreArr != null && suppressed != null)
                foreach (var t in restoreArr)
                {
                    var tag = t.ToString();
                    report.Add(suppressed.RemoveAll(x => Is(x, tag)) > 0
                        ? $"restored {tag}: the engine places it again"
                        : $"restore {tag}: it was not held out");
                }
            var moves = edits?["move"] as JArray;
            if (moves != null)
            {
                // A column moved with "move" brings the beam ends sitting on it along,
                // or the span driver would see a "different end" and draw an extra
                // column. A member that is itself being moved keeps its own position.
                var movedTags = new HashSet<string>(moves.OfType<JArray>().Where(r => r.Count > 0)
                    .Select(r => r[0].ToString()), StringComparer.OrdinalIgnoreCase);
                foreach (var r in moves.OfType<JArray>())
                {
                    var tag = r.Count > 0 ? r[0].ToString() : "";
                    var m = Find(tag) ?? Take(tag);
                    if (m == null)
                    {
                        report.Add(NoMember("move", tag));
                        continue;
                    }
                    // The riding ends, the old x/y and the old top are captured before Move
                    // overwrites Start. dx, dy and dz are the differences from these values.
                    var riding = m.Type == PlacedMemberType.Column ? EndsOn(m, list, movedTags) : new List<Vec3>();
                    var ox = m.Start?.X ?? 0; var oy = m.Start?.Y ?? 0;
                    var servicedTop = m.Start == null ? 0 : StructuralLayoutValidator.ColumnTopZ(m);
                    if (!Move(m, r)) { report.Add($"move {tag}: a column is [tag, x, y] or [tag, x, y, base_z, top_z]; a beam [tag, x1, y1, x2, y2] or [tag, x1, y1, x2, y2, z]; a slab [tag, elevation_z]"); continue; }
                    var dx = (m.Start?.X ?? ox) - ox; var dy = (m.Start?.Y ?? oy) - oy;
                    // A column lifted or lowered takes the beam ends on its top with it.
                    var dz = m.Type == PlacedMemberType.Column
                        ? StructuralLayoutValidator.ColumnTopZ(m) - servicedTop : 0;
                    foreach (var e in riding) { e.X += dx; e.Y += dy; e.Z += dz; }
                    report.Add($"moved {tag}" + (riding.Count > 0 ? $" (and the {riding.Count} beam end(s) resting on it)" : ""));
                }
            }
            var resize = edits?["resize"] as JArray;
            if (resize != null)
                foreach (var r in resize.OfType<JArray>())
                {
                    var tag = r.Count > 0 ? r[0].ToString() : "";
                    var m = Find(tag) ?? Take(tag);
                    if (m == null) { report.Add(NoMember("resize", tag)); continue; }
                    if (r.Count < 3) { report.Add($"resize {tag}: the row is [tag, width_m, depth_m]"); continue; }
                    // A width or depth that does not read as a number keeps the member's current
                    // value.
                    m.WidthM = D(r[1], m.WidthM); m.DepthM = D(r[2], m.DepthM);
                    // Only columns carry SizeM, which stays the larger side. For example, 0.4 ×
                    // 0.6 gives 0.6.
                    if (m.Type == PlacedMemberType.Column) m.SizeM = Math.Max(m.WidthM, m.DepthM);
                    report.Add($"resized {tag} to {m.WidthM} x {m.DepthM} m");
                }

            // The pipeline runs on this layout whole — as if sent whole itself — so it
            // must hold what the main (full-send) path would keep: the edited members
            // plus what the request adds. Spans rebuild around edited members.
            int preSize = list.Count;
            // Reserving the previous tags means a tag that was just removed is not handed to a new
            // row in the same request. An added row can therefore never inherit an edited member's
            // identity.
            if (!AddRows(input, list, out error, reserved: previous)) return null;
            bool IsMoved(PlacedMember p) => moves.OfType<JArray>()
                .Any(r => r.Count > 0 && Is(p, r[0].ToString()));
            // previous still holds the members as they were before the edits, because list only
            // ever held clones. So for a moved member this picks up its old position, and a
            // re-sent row at that old spot is caught below as a repeat instead of becoming a
            // second column.
            var newMoves = moves != null ? previous.Where(IsMoved).ToList() : new List<PlacedMember>();
            // Tag-sameness of the source columns (a moved/resized column keeps its tag);
            // merging a full send's new columns over this returns the edited ones whole.
            var mergedOut = list.Take(preSize).Concat(newMoves).ToList();
            // Re-sent layout (the previous layout echoed back): drop the columns the
            // source already placed — a second column on a column would push upward.
            foreach (var m in list.Skip(preSize).ToList())
            {
                var dup = SameColumn(m, mergedOut);
                if (dup != null)
                {
                    list.Remove(m);
                    // The format 0.### prints at most three decimals. For example, 1.23456 prints
                    // as 1.235 and 2.5 as 2.5.
                    report.Add($"not added: the column at ({m.Start.X:0.###}, {m.Start.Y:0.###}) repeats {dup.Tag}, already in your last input");
                    continue;
                }
                // Only newly added members are expanded here. The kept ones went through
                // ExpandReason when they were first parsed.
                m.Reason = ExpandReason(m.Type, m.Reason);
                report.Add($"added {m.Tag}");
            }
            if (list.Count == 0) { error = "Nothing is left after the edits: send the layout again in full."; return null; }
            return list;
        }

        /// <summary>
        /// A same-level, same-point column of <paramref name="others"/>, if any — told
        /// apart from new columns stacked across several levels.
        /// </summary>
        private static PlacedMember SameColumn(PlacedMember m, List<PlacedMember> others)
        {
            if (!(m.Type == PlacedMemberType.Column && m.Start != null) || m.End == null) return null;
            var lo = Math.Min(m.Start.Z, m.End.Z);
            var hi = Math.Max(m.Start.Z, m.End.Z);
            return others.FirstOrDefault(o =>
                o.Type == PlacedMemberType.Column && o.Start != null && o.End != null &&
                StructuralLayoutValidator.Dist2(o.Start, m.Start) <= 0.05 &&
                Math.Abs(Math.Min(o.Start.Z, o.End.Z) - lo) <= 0.05 + 0.25 + 1e-6 &&
                Math.Abs(Math.Max(o.Start.Z, o.End.Z) - hi) <= 0.05 + 0.25 + 1e-6);
        }

        /// <summary>
        /// The beam ENDS riding on a column's top end (within 0.30 m so a hanging end
        /// moves with it, not grows). Other members keep their own beam-end state; only
        /// the beam end that actually sits on this column moves with it. Ends of a
        /// member that is itself being moved are left out — its own position rules, and
        /// an end sitting exactly on a moved column would otherwise travel twice.
        /// </summary>
        private static List<Vec3> EndsOn(PlacedMember column, List<PlacedMember> list, HashSet<string> movedTags)
        {
            var riding = new List<Vec3>();
            if (column.Start == null) return riding;
            var top = StructuralLayoutValidator.ColumnTopZ(column);
            // Beams whose tag is in movedTags are skipped. A null tag is looked up as "", so
            // untagged beams can still ride.
            foreach (var b in list.Where(b => b.Type == PlacedMemberType.Beam && b.Start != null && b.End != null
                                              && !movedTags.Contains(b.Tag ?? "")))
                foreach (var e in new[] { b.Start, b.End })
                    if (Math.Abs(e.Z - top) <= 0.3 && StructuralLayoutValidator.ColumnCarriesBeamEnd(column, e, 0.05))
                        riding.Add(e);
            return riding;
        }

        /// <summary>Applies a "move" row — x/y for a column or a beam, or z for a slab — to the member's own geometry. False if the row does not fit the member's type.</summary>
        private static bool Move(PlacedMember m, JArray row)
        {
            switch (m.Type)
            {
                case PlacedMemberType.Column:
                    // [tag, x, y] moves the column; [tag, x, y, base_z, top_z] also
                    // lifts or lowers it, so a column whose level drifted can be put
                    // back without a resize.
                    if (row.Count < 3 || m.Start == null || m.End == null) return false;
                    // Setting both ends to the same x and y keeps the column vertical. A
                    // five-value row also replaces both levels.
                    m.Start.X = m.End.X = D(row[1]);
                    m.Start.Y = m.End.Y = D(row[2]);
                    if (row.Count >= 5) { m.Start.Z = D(row[3]); m.End.Z = D(row[4]); }
                    return true;
                case PlacedMemberType.Beam:
                    // [tag, x1, y1, x2, y2] keeps its level; [tag, x1, y1, x2, y2, z] also moves it up or down.
                    if (row.Count < 5 || m.Start == null || m.End == null) return false;
                    m.Start.X = D(row[1]); m.Start.Y = D(row[2]); m.End.X = D(row[3]); m.End.Y = D(row[4]);
                    // The six-value form writes one z to both ends, so a sloped beam becomes
                    // level.
                    if (row.Count >= 6) m.Start.Z = m.End.Z = D(row[5]);
                    return true;
                case PlacedMemberType.Slab:
                    if (row.Count < 2) return false;
                    m.ElevationZ = D(row[1]);
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Replaces the span driver's fixed, typical-code sentence with a conception one —
        /// the same idea for each line it would otherwise repeat: what the member is FOR.
        /// Unknown codes pass through unchanged, so a specific reason survives.
        /// </summary>
        public static string ExpandReason(PlacedMemberType type, string reason)
        {
            // Null, empty and whitespace reasons pass through unchanged.
            if (string.IsNullOrWhiteSpace(reason)) return reason;
            // Codes are normalized before lookup. For example, " Wall-Junction " becomes
            // "wall_junction". Text that matches no code is returned in its original form, not the
            // normalized one.
            var code = reason.Trim().ToLowerInvariant().Replace('-', '_').Replace(' ', '_');
            switch (type)
            {
                case PlacedMemberType.Column:
                    return ColumnReason(code) ?? reason;
                case PlacedMemberType.Beam:
                    return BeamReason(code) ?? reason;
                case PlacedMemberType.Slab:
                    // New slabs arrive as bare slab_levels rows with the "floor" reason.
                    return code == "floor"
                        ? "the slab of this level, following its Revit floor, carried by the beams and load-bearing walls along its edges"
                        : reason;
                default:
                    return reason;
            }
        }

        private static string ColumnReason(string code)
        {
            switch (code)
            {
                case "corner":
                    return "building corner: carries the beams meeting there and the slab they frame, down to the column below / the foundation";
                case "junction":
                case "wall_junction":
                    return "wall junction: carries the beams of the walls meeting there, down to the column below / the foundation";
                case "crossing":
                case "beam_crossing":
                    return "beam crossing: carries both beams crossing here, down to the column below / the foundation";
                case "span":
                case "span_break":
                    return "breaks a beam span that would otherwise be too long, carrying it down to the column below / the foundation";
                case "stair":
                case "stair_corner":
                    return "stair corner: carries the beams framing the stair opening and its landing, down to the column below / the foundation";
                case "wall_end":
                    return "free wall end: carries the beam along the wall, down to the column below / the foundation";
                case "transfer":
                    return "carries the load from above where no column stands below it — on a transfer beam";
                default:
                    return null;
            }
        }

        private static string BeamReason(string code)
        {
            switch (code)
            {
                case "wall":
                    return "carries the wall along its line, spanning between its supports";
                case "opening":
                case "trimmer":
                    return "frames the opening (stair / shaft / void) — a trimmer beam carrying the slab edge around it";
                case "secondary":
                case "span":
                case "span_break":
                    return "secondary beam: breaks a slab panel span that is too long, resting on the primary beams";
                case "edge":
                    return "edge beam: carries the slab edge to the columns at its ends";
                case "transfer":
                    return "transfer beam: carries the column or load-bearing wall above to the supports below";
                case "landing":
                    return "carries the stair landing to its supports";
                case "stair":
                    return "frames the stair opening, carrying the stair and the slab edge to its supports";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Parses the member list from a JSON token. Returns null and sets <paramref name="error"/> on a malformed payload.
        /// </summary>
        public static List<PlacedMember> ParseMembers(JToken membersToken, out string error)
        {
            error = "";
            var list = new List<PlacedMember>();
            var arr = membersToken as JArray;
            if (arr == null || arr.Count == 0)
            {
                error = "No 'members' provided. Pass a non-empty array of beam/column/slab members.";
                return null;
            }
            foreach (var t in arr)
            {
                var m = ParseMember(t, out error);
                if (m == null) return null;
                list.Add(m);
            }
            return list;
        }

        private static PlacedMember ParseMember(JToken t, out string error)
        {
            error = "";
            var typeStr = t["type"]?.ToString() ?? "";
            // Enum.TryParse ignores case, so "Beam" and "BEAM" both work. An empty or missing type
            // fails.
            if (!Enum.TryParse<PlacedMemberType>(typeStr, ignoreCase: true, out var type))
            {
                error = $"Unknown member type '{typeStr}'. Use beam, column or slab.";
                return null;
            }
            // Foundations are derived from the columns, never sent by the client.
            if (type == PlacedMemberType.Foundation)
            {
                error = "Foundations are generated automatically under the first column batch — do not send them. Use beam, column or slab.";
                return null;
            }
            var m = new PlacedMember
            {
                Type = type,
                Material = t["material"]?.ToString() ?? "concrete",
                Tag = t["tag"]?.ToString(),
                Reason = t["reason"]?.ToString()
            };
            if (type == PlacedMemberType.Slab)
            {
                if (!ReadSlab(t, m, out error)) return null;
            }
            else
            {
                if (!ReadLineMember(t, m, typeStr, out error)) return null;
            }
            return m;
        }

        private static bool ReadSlab(JToken t, PlacedMember m, out string error)
        {
            error = "";
            var outline = t["outline"] as JArray;
            // An empty outline counts as no outline. One or two points are rejected.
            if (outline != null && outline.Count > 0 && outline.Count < 3)
            {
                error = "A slab 'outline' needs at least 3 points (or omit it to take the Revit Floor of its level).";
                return false;
            }
            // No outline: the boundary comes from the project's Floor at this level.
            // With one it is what the designer drew.
            if ((outline == null || outline.Count == 0) && t["elevation_z"] == null)
            {
                error = "A slab needs 'elevation_z' — and an 'outline' unless its level has a Revit Floor or flat Roof to take it from.";
                return false;
            }
            if (outline != null) m.Outline.AddRange(PlanPoints(outline));
            m.ElevationZ = D(t["elevation_z"]);
            m.ThicknessM = D(t["thickness_m"], 0.25);
            var holes = t["holes"] as JArray;
            if (holes != null)
                foreach (var hole in holes)
                    if (hole is JArray h && h.Count >= 3) m.Holes.Add(PlanPoints(h));
            return true;
        }

        private static bool ReadLineMember(JToken t, PlacedMember m, string typeStr, out string error)
        {
            error = "";
            m.Start = ReadVec(t["start"]);
            m.End = ReadVec(t["end"]);
            if (m.Start == null || m.End == null) { error = $"A {typeStr} needs 'start' and 'end' points {{x,y,z}}."; return false; }
            if (m.Type == PlacedMemberType.Column)
            {
                // When size_m is given, it becomes the default for both width and depth. Without
                // it, width and depth default to 0.25 × 0.6 while SizeM keeps 0.4.
                var hasSize = t["size_m"] != null;                  // back-compat: single 'size_m'
                m.SizeM = D(t["size_m"], 0.4);
                m.WidthM = D(t["width_m"], hasSize ? m.SizeM : 0.25);
                m.DepthM = D(t["depth_m"], hasSize ? m.SizeM : 0.6);
            }
            else { m.WidthM = D(t["width_m"], 0.3); m.DepthM = D(t["depth_m"], 0.5); }
            return true;
        }

        // ------------------------------------------------------------- shared

        private static JArray Array(JObject input, string key)
        {
            var t = Parsed(input?[key]);
            return t as JArray;
        }

        private static JObject Edits(JObject input)
        {
            var t = Parsed(input?["edits"]);
            return t as JObject;
        }

        /// <summary>
        /// A section some connectors SERIALISE AS TEXT instead of nested JSON —
        /// "edits": "{\"remove\": [\"B7\"]}". Read it as the JSON it holds; the token
        /// itself when it is not a string, does not look like JSON or does not parse.
        /// </summary>
        private static JToken Parsed(JToken t)
        {
            // Only string tokens are re-parsed. A nested object or array is returned as it is.
            if (t == null || t.Type != JTokenType.String) return t;
            var s = t.ToString().Trim();
            if (!s.StartsWith("[") && !s.StartsWith("{")) return t;
            try { return JToken.Parse(s); }
            catch
            {
                // A trailing comma (after the whole text, or before a closing
                // brace or bracket) is what JToken.Parse refuses; drop it, parse again.
                var cleaned = TrailingCommas.Replace(s.TrimEnd(',', ';', ' ', '\t', '\r', '\n'), "$1");
                try { return JToken.Parse(cleaned); } catch { return t; }
            }
        }

        /// <summary>
        /// Plan points always get z = 0. The height comes from ElevationZ.
        /// </summary>
        private static List<Vec3> PlanPoints(JArray points) =>
            points.Select(pt => new Vec3(D(pt["x"]), D(pt["y"]), 0)).ToList();

        private static Vec3 ReadVec(JToken t) =>
            t == null ? null : new Vec3(D(t["x"]), D(t["y"]), D(t["z"]));

        /// <summary>
        /// A missing position and a value that is not a number both give the fallback.
        /// </summary>
        private static double Optional(JArray r, int index, double fallback) =>
            r.Count > index ? D(r[index], fallback) : fallback;

        private static string OptionalText(JArray r, int index) =>
            r.Count > index ? r[index]?.ToString() : null;

        private static double D(JToken t, double fallback = 0)
        {
            // NumberStyles.Any with the invariant culture accepts "1.5" and also "1,000", which
            // reads as 1000. Anything unparsable, including a null token, gives the fallback.
            if (t != null && double.TryParse(t is JValue v && v.Value is IFormattable f
                    ? f.ToString(null, System.Globalization.CultureInfo.InvariantCulture) : t.ToString(),
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var d)) return d;
            return fallback;
        }
    }
}
