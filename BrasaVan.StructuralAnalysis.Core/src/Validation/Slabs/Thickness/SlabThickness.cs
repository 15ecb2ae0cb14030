using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Validation.Slabs;

namespace BrasaVan.StructuralAnalysis.Core.Validation.Slabs.Thickness
{
    /// <summary>
    /// Slab thickness from span. Each slab derives its required thickness from the span it
    /// bridges and any cantilever, under its slab system's rule; depending on the level mode
    /// the planner then sizes the slabs of a level.
    /// </summary>
    public static class SlabThickness
    {
        /// <summary>The minimum slab thickness, metres.</summary>
        public const double MinThicknessM = 120.0 / 1000.0;

        /// <summary>
        /// The default span-to-thickness ratio, kept for a caller that does not name one.
        /// </summary>
        public const double SpanToThickness = 30.0;

        /// <summary>The longest cantilever taken without a declared rule, metres.</summary>
        public const double MaxUndeclaredCantileverM = 2.5;

        /// <summary>"At beams and bearing walls" — the default level mode.</summary>
        public const string PerLevelChangeAtBeams = "change_at_beams";

        /// <summary>"One thickness per level."</summary>
        public const string PerLevelOne = "one_per_level";

        /// <summary>A slab's thickness from the span it bridges, under the solid-slab rule.</summary>
        public static double RequiredM(double governingSpanM) => RequiredM(governingSpanM, SlabThicknessFormula.Solid);

        /// <summary>
        /// A slab's thickness from the span it bridges, under <paramref name="rule"/>'s
        /// divisor, minimum and practical sizes, without a cantilever.
        /// </summary>
        public static double RequiredM(double governingSpanM, SlabSystemRule rule) =>
            RequiredM(governingSpanM, rule, 0);

        /// <summary>
        /// A slab's thickness from the span it bridges and from any cantilever, each under
        /// <paramref name="rule"/> — the thicker of the two, rounded up, in metres.
        /// </summary>
        public static double RequiredM(double governingSpanM, SlabSystemRule rule, double cantileverM) =>
            SlabThicknessFormula.RequiredM(governingSpanM, rule, cantileverM);

        /// <summary>
        /// The governing span of <paramref name="slab"/> under the solid-slab rule, in metres;
        /// <paramref name="fromPanels"/> tells whether it was read from the slab's largest panel.
        /// </summary>
        public static double GoverningSpanM(PlacedMember slab, IReadOnlyList<PlacedMember> members,
            IReadOnlyList<StructuralLayoutValidator.WallLine>? walls, out bool fromPanels)
        {
            double span = GoverningSpanM(slab, members, walls, SlabThicknessFormula.Solid, out string basis);
            // This flag depends on the basis text starting with exactly this wording. If the basis
            // text changes, the flag silently reads false.
            fromPanels = basis.StartsWith("its largest panel");
            return span;
        }

        /// <summary>
        /// The governing span of <paramref name="slab"/> under <paramref name="rule"/>, in metres,
        /// and the basis it was read from.
        /// </summary>
        public static double GoverningSpanM(PlacedMember slab, IReadOnlyList<PlacedMember> members,
            IReadOnlyList<StructuralLayoutValidator.WallLine>? walls, SlabSystemRule rule, out string basis)
        {
            return SlabSpans.Governing(slab, members, walls, rule, out basis);
        }

        /// <summary>
        /// The cantilever span of <paramref name="slab"/>, in metres, and where it lies.
        /// </summary>
        public static double CantileverSpanM(PlacedMember slab, IReadOnlyList<PlacedMember> members,
            IReadOnlyList<StructuralLayoutValidator.WallLine>? walls, out string at)
        {
            return SlabSpans.Cantilever(slab, members, walls, out at);
        }

        /// <summary>
        /// The per-level mode a slab system declares, normalised. <c>one_per_level</c>,
        /// <c>uniform</c>, <c>one</c> and <c>single</c> read as <see cref="PerLevelOne"/>;
        /// anything else runs by <see cref="PerLevelChangeAtBeams"/>.
        /// </summary>
        public static string NormalizeMode(string? mode)
        {
            // Null becomes empty, and case, surrounding spaces, hyphens and inner spaces are
            // normalised. So "One-Per-Level" and "one per level" both match. Empty or unknown
            // modes fall back to changing at beams.
            string key = (mode ?? "").Trim().ToLowerInvariant().Replace('-', '_').Replace(' ', '_');
            return key == PerLevelOne || key == "uniform" || key == "one" || key == "single" ? PerLevelOne : PerLevelChangeAtBeams;
        }

        /// <summary>
        /// Plans each slab's target thickness; delegates to <see cref="SlabLevelPlanner"/>.
        /// </summary>
        public static List<Planned> Plan(IReadOnlyList<PlacedMember> members,
            IReadOnlyList<StructuralLayoutValidator.WallLine>? walls, SlabSystemRule? rule = null,
            string? levelMode = null, ICollection<PlacedMember>? keep = null)
        {
            return SlabLevelPlanner.Plan(members, walls, rule, levelMode, keep);
        }

        /// <summary>
        /// The faces two slabs meet on, and whether each lies on a beam; delegates to
        /// <see cref="SlabJoints"/>.
        /// </summary>
        public static List<Joint> Joints(IReadOnlyList<PlacedMember> slabs, IEnumerable<PlacedMember>? beams,
            IEnumerable<PlacedMember>? columns, IReadOnlyList<StructuralLayoutValidator.WallLine>? walls)
        {
            return SlabJoints.Find(slabs, beams, columns, walls);
        }

        /// <summary>
        /// Groups items into levels by elevation; delegates to <see cref="SlabLevelPlanner"/>.
        /// </summary>
        internal static List<List<T>> Levels<T>(IEnumerable<T> items, Func<T, double> elevation)
        {
            return SlabLevelPlanner.Levels<T>(items, elevation);
        }

        /// <summary>
        /// Size every slab that is neither kept nor on grade by its span and the solid-slab rule,
        /// changing a slab only when its thickness differs.
        /// </summary>
        public static List<Action> Apply(
            List<PlacedMember> members,
            IReadOnlyList<StructuralLayoutValidator.WallLine>? walls,
            ICollection<PlacedMember>? keep = null)
        {
            // This key matches the entry the solid-slab rule is read from.
            return Apply(members, walls, keep, SlabThicknessFormula.Solid, "solid_slab", levelMode: null);
        }

        /// <summary>
        /// Size every slab that is neither kept nor on grade under <paramref name="rule"/> and
        /// <paramref name="levelMode"/>, changing a slab only when its thickness differs, and
        /// return one action per changed slab.
        /// </summary>
        public static List<Action> Apply(
            List<PlacedMember> members,
            IReadOnlyList<StructuralLayoutValidator.WallLine>? walls,
            ICollection<PlacedMember>? keep,
            SlabSystemRule? rule,
            string? systemKey,
            string? levelMode = null)
        {
            var actions = new List<Action>();
            // A null member list yields no actions rather than throwing.
            if (members is null) return actions;
            // A null rule falls back to the solid-slab rule, both for planning and for the change
            // reason.
            rule ??= SlabThicknessFormula.Solid;

            foreach (Planned planned in Plan(members, walls, rule, levelMode, keep))
            {
                PlacedMember slab = planned.Slab;
                // Kept and on-grade slabs are never changed, even when the plan gives them a
                // target.
                if (SlabLevelPlanner.IsKept(keep, slab) || slab.OnGrade) continue;
                // The old thickness must be read before the assignment below, because the action
                // text reports it.
                double before = slab.ThicknessM;
                // The tolerance is 0.001 mm, so float noise between equal thicknesses produces no
                // action.
                if (Math.Abs(before - planned.TargetM) < 1e-6) continue;
                // This updates the member in place, so callers holding the same list see the new
                // thickness.
                slab.ThicknessM = planned.TargetM;
                actions.Add(new Action
                {
                    Member = SlabCommon.Tag(slab),
                    What = $"thickness {SlabCommon.Mm(before)} → {SlabCommon.Mm(planned.TargetM)} mm ({systemKey}): {ChangeReason(planned, rule)}",
                });
            }
            return actions;
        }

        private static string ChangeReason(Planned planned, SlabSystemRule rule)
        {
            // A slab with no meaningful span (0.1 mm or less) and no cantilever gets no working
            // text.
            string why = planned.SpanM > 0.0001 || planned.CantileverM > 0
                ? Explain(planned.SpanM, planned.Basis, rule, planned.CantileverM, planned.CantileverAt)
                : "";
            // A target above the required thickness means the level plan raised this slab. The
            // planner's own reason is appended so the change is not explained by the span alone.
            if (planned.TargetM > planned.RequiredM + 1e-6)
                why = (why.Length > 0 ? why + "; " : "") + planned.Why;
            return why;
        }

        /// <summary>
        /// The working behind a slab's required thickness; delegates to <see cref="SlabThicknessReport"/>.
        /// </summary>
        internal static string Explain(double span, string basis, SlabSystemRule rule, double cantileverM, string cantileverAt)
        {
            return SlabThicknessReport.Explain(span, basis, rule, cantileverM, cantileverAt);
        }

        /// <summary>
        /// Each level's slabs grouped by thickness; delegates to <see cref="SlabThicknessReport"/>.
        /// </summary>
        public static object LevelReport(IReadOnlyList<PlacedMember> members, string? levelMode)
        {
            return SlabThicknessReport.LevelReport(members, levelMode);
        }

        /// <summary>A change made to one slab.</summary>
        public sealed class Action
        {
            public string Member { get; set; } = "";

            public string What { get; set; } = "";
        }

        /// <summary>A slab's planned thickness and how it was reached.</summary>
        public sealed class Planned
        {
            public double SpanM { get; set; }

            public double CantileverM { get; set; }

            public double RequiredM { get; set; }

            public double TargetM { get; set; }

            public PlacedMember Slab { get; set; } = null!;

            public string Basis { get; set; } = "";

            public string CantileverAt { get; set; } = "";

            public string Why { get; set; } = "";
        }

        /// <summary>A face two slabs meet on.</summary>
        public sealed class Joint
        {
            public bool OnBeam { get; set; }

            public PlacedMember A { get; set; } = null!;

            public PlacedMember B { get; set; } = null!;

            public Vec3 From { get; set; } = null!;

            public Vec3 To { get; set; } = null!;
        }
    }

    /// <summary>
    /// The slab thickness formula: a system's divisor, minimum and practical sizes, and the
    /// rounding that reads them.
    /// </summary>
    internal static class SlabThicknessFormula
    {
        /// <summary>The step the calculation rounds up by past a rule's practical sizes when the rule names none.</summary>
        private const double DefaultStepMm = 25.0;

        /// <summary>Comparison tolerance when matching a practical size, millimetres.</summary>
        private const double Tolerance = 1e-6;

        /// <summary>The system's span-to-thickness ratio, defaulting to <see cref="SlabThickness.SpanToThickness"/>.</summary>
        public static double SpanDivisor(SlabSystemRule rule) =>
            rule.SpanDivisor > 0 ? rule.SpanDivisor : SlabThickness.SpanToThickness;

        /// <summary>The thickness from the span alone, millimetres, without rounding or minimum.</summary>
        public static double FromSpanMm(double spanM, SlabSystemRule rule) =>
            spanM * 1000.0 / SpanDivisor(rule);

        /// <summary>Indicates whether a cantilever counts: it is positive and the rule declares a cantilever divisor.</summary>
        public static bool UsesCantilever(SlabSystemRule rule, double cantileverM) =>
            cantileverM > 0 && rule.CantileverDivisor > 0;

        /// <summary>The cantilever alone, the system's divisor, millimetres.</summary>
        public static double FromCantileverMm(double cantileverM, SlabSystemRule rule) =>
            cantileverM * 1000.0 / rule.CantileverDivisor;

        /// <summary>
        /// The thickness the system's calculation names, metres: the thicker of the span rule
        /// (at least the minimum) and the cantilever rule, rounded up to a practical size.
        /// </summary>
        public static double RequiredM(double governingSpanM, SlabSystemRule rule, double cantileverM)
        {
            rule ??= Solid;
            // The minimum applies before rounding, and a negative minimum counts as zero. For
            // example, a 4.5 m span with divisor 30 gives 150 mm, which already clears a 120 mm
            // minimum; a 3 m span gives 100 mm and is lifted to the minimum.
            double raw = Math.Max(FromSpanMm(governingSpanM, rule), Math.Max(rule.MinThicknessMm, 0));
            // A cantilever raises the thickness only when it is positive and the rule declares a
            // cantilever divisor. Otherwise it is ignored, and that divisor is never divided by.
            if (UsesCantilever(rule, cantileverM)) raw = Math.Max(raw, FromCantileverMm(cantileverM, rule));
            return RoundUpMm(raw, rule) / 1000.0;
        }

        private static double RoundUpMm(double mm, SlabSystemRule rule)
        {
            // A null list of sizes counts as empty, and sizes of zero or below are dropped before
            // sorting.
            var candidates = (rule.PracticalThicknessesMm ?? new List<double>())
                .Where(v => v > 0).OrderBy(v => v).ToList();
            foreach (double candidate in candidates)
                if (mm <= candidate + Tolerance) return candidate;
            double step = rule.ThenEveryMm > 0 ? rule.ThenEveryMm : DefaultStepMm;
            double top = candidates.Count > 0 ? candidates[candidates.Count - 1] : 0;
            // Past the largest practical size the thickness climbs in whole steps above that size.
            // With sizes 150 and 200 and a 25 mm step, 212 mm gives 200 + 25 × ceil(0.48) = 225
            // mm. With no sizes, top is 0, so 130 mm gives 150 mm. The small subtraction keeps an
            // exact step, such as 250 mm, from rising one step further because of floating-point
            // noise.
            return top + step * Math.Ceiling((mm - top) / step - 1e-9);
        }

        public static readonly SlabSystemRule Solid = SlabSystemRule.Defaults()["solid_slab"];
    }

    /// <summary>
    /// Reads a slab thickness calculation as working, and reports slab thicknesses per level.
    /// </summary>
    internal static class SlabThicknessReport
    {
        /// <summary>A slab's thickness calculation as working, from the span and basis and the cantilever, ending in the rounded thickness.</summary>
        public static string Explain(double span, string basis, SlabSystemRule rule, double cantileverM, string cantileverAt)
        {
            rule ??= SlabThicknessFormula.Solid;
            double spanMm = SlabThicknessFormula.FromSpanMm(span, rule);
            bool usesCantilever = SlabThicknessFormula.UsesCantilever(rule, cantileverM);
            double cantileverMm = usesCantilever ? SlabThicknessFormula.FromCantileverMm(cantileverM, rule) : 0;
            // The span, divisor and millimetre figures here are rounded for display only.
            // Math.Round rounds halves to even, so 162.5 mm shows as 162.
            string note = $"governing span {Math.Round(span, 2)} m ({basis}) / {Math.Round(SlabThicknessFormula.SpanDivisor(rule), 2)} = {Math.Round(spanMm)} mm";
            if (usesCantilever) note += $"; CANTILEVER {Math.Round(cantileverM, 2)} m ({cantileverAt}) / {Math.Round(rule.CantileverDivisor, 2)} = {Math.Round(cantileverMm)} mm";
            // When the cantilever is unused its figure is 0, so only the span figure is compared
            // with the minimum.
            if (Math.Max(spanMm, cantileverMm) < rule.MinThicknessMm) note += $", below the {Math.Round(rule.MinThicknessMm)} mm minimum";
            // The final figure is recomputed with the same formula that sizes the slab, so the
            // text agrees with the thickness that is set.
            return note + $", rounded up to {SlabCommon.Mm(SlabThicknessFormula.RequiredM(span, rule, cantileverM))} mm";
        }

        /// <summary>
        /// The normalised <paramref name="levelMode"/>, its description, and each level's slabs
        /// grouped by thickness with their area and tags.
        /// </summary>
        public static object LevelReport(IReadOnlyList<PlacedMember> members, string? levelMode)
        {
            string mode = SlabThickness.NormalizeMode(levelMode);
            // Slabs without an outline of at least three points are left out, since they have no
            // area to report.
            var slabs = members.Where(m => m.Type == PlacedMemberType.Slab && m.Outline is not null && m.Outline.Count >= 3).ToList();
            return new
            {
                Mode = mode,
                Method = mode == SlabThickness.PerLevelOne
                    ? "one thickness per level — the thickest any slab of the level needs"
                    : "one thickness per level — the thickness most of the level needs; a slab whose own span needs more is thicker, and the thickness changes only on a beam or load-bearing wall",
                Levels = SlabLevelPlanner.Levels(slabs, s => s.ElevationZ)
                    .Select(level => new
                    {
                        Elevation = Math.Round(level[0].ElevationZ, 3),
                        Plans = level
                            .GroupBy(s => Math.Round(s.ThicknessM, 4))
                            .OrderBy(g => g.Key)
                            .Select(g => new
                            {
                                ThicknessMm = Math.Round(g.Key * 1000.0),
                                AreaM2 = Math.Round(g.Sum(SlabCommon.Area), 1),
                                Slabs = g.Select(SlabCommon.Tag).ToList(),
                            }).ToList<object>(),
                    })
                    .ToList<object>(),
            };
        }
    }
}
