using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Validation;

namespace BrasaVan.StructuralAnalysis.Core.Layout
{
    /// <summary>
    /// How good a proposed layout is, as one comparable value.
    ///
    /// The two kinds of finding stay separate. The errors, which the guard must
    /// not worsen, are counted per rule code. The warnings are weighted by how
    /// serious each is: a broken load path costs more than a column's exact line.
    /// The material the layout uses is added to the warnings: the length of every
    /// beam and the number of columns. Compares against another result the way the
    /// guard needs: no new error kind, no worse count of one already present.
    /// </summary>
    public static class LayoutScore
    {
        /// <summary>
        /// Warning codes not listed here weigh 0 and leave quality unchanged. One broken load path
        /// (5) costs as much as five misaligned columns (1).
        /// </summary>
        private static readonly Dictionary<string, double> WarningWeights = new Dictionary<string, double>
        {
            ["load_path_broken"] = 5.0,
            ["column_on_transfer_beam"] = 4.0,
            ["beam_low_headroom"] = 4.0,
            ["beam_on_secondary_beam"] = 3.0,
            ["beam_span_uneconomical"] = 3.0,
            ["column_span_too_long"] = 3.0,
            ["beam_too_deep"] = 3.0,
            ["wall_not_on_beam"] = 3.0,
            ["slab_edge_unsupported"] = 3.0,
            ["slab_load_path_partial"] = 3.0,
            ["beam_cuts_opening"] = 2.0,
            ["slab_panel_not_enclosed"] = 2.0,
            ["column_no_frame_action"] = 2.0,
            ["beams_side_by_side"] = 2.0,
            ["opening_edge_unframed"] = 2.0,
            ["stair_opening_edge_unframed"] = 2.0,
            ["column_turned_across_its_wall"] = 2.0,
            ["column_not_aligned_with_beam"] = 1.0,
        };

        /// <summary>
        /// The material cost of the structure: a weight per metre of beam and a
        /// weight per column.
        /// </summary>
        private const double BeamMetreWeight = 0.02;
        /// <summary>
        /// At 0.02 per metre, 50 m of beam costs as much as one column. Ten 6 m beams add 1.2.
        /// </summary>
        private const double ColumnWeight = 1.0;

        /// <summary>
        /// Errors count per rule, as the guard measures; quality is the warning sum
        /// plus the material cost.
        /// </summary>
        public static Result Of(IReadOnlyList<LayoutViolation> violations, IReadOnlyList<PlacedMember> scope)
        {
            // Only the exact severity "error" counts as an error. Every other severity is scored
            // as a warning.
            var errorCodes = violations.Where(v => v.Severity == "error")
                .GroupBy(v => v.Code).ToDictionary(g => g.Key, g => g.Count());
            var warnings = violations.Where(v => v.Severity != "error")
                .Sum(v => WarningWeights.TryGetValue(v.Code, out var w) ? w : 0.0);
            // A beam missing either end adds no length. Every column counts once, whatever else it
            // holds.
            var steel = scope.Where(m => m.Type == PlacedMemberType.Beam && m.Start != null && m.End != null)
                .Sum(b => StructuralLayoutValidator.Dist2(b.Start!, b.End!)) * BeamMetreWeight
                + scope.Count(m => m.Type == PlacedMemberType.Column) * ColumnWeight;
            // Errors is the total across all codes. Quality is rounded to two places: warnings of
            // 7 plus material of 3.456 gives 10.46.
            return new Result(errorCodes.Values.Sum(), Math.Round(warnings + steel, 2), errorCodes);
        }

        /// <summary>One scoring result, kept for the audit the layout returns.</summary>
        public sealed record Result(int Errors, double Quality, Dictionary<string, int> ErrorCodes)
        {
            /// <summary>
            /// Hard ceiling the guard checks: no error kind this layout does not
            /// have already, and no worse count of a kind it does.
            /// </summary>
            public bool NoWorseThan(Result other) =>
                ErrorCodes.All(e => e.Value <= (other.ErrorCodes.TryGetValue(e.Key, out var n) ? n : 0));
        }
    }
}
