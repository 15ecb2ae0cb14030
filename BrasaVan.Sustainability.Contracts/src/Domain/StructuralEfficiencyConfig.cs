namespace BrasaVan.Sustainability.Contracts.Domain;

/// <summary>
/// Structural efficiency configuration for carbon/cost shadow pricing: maps a member's
/// capacity ratio to a penalty multiplier so under-utilised members carry a higher
/// carbon-equivalent cost.
/// </summary>
public class StructuralEfficiencyConfig
{
    /// <summary>
    /// Lower bound of the optimal capacity window. 0.8 means 80%.
    /// </summary>
    public double OptimalCapacityRatioMin { get; set; } = 0.8;

    /// <summary>
    /// Upper bound of the optimal capacity window. 1.0 means 100%.
    /// </summary>
    public double OptimalCapacityRatio { get; set; } = 1.0;

    /// <summary>Penalty multiplier at design efficiency (1.0 = no penalty).</summary>
    public double PenaltyAtOptimal { get; set; } = 1.0;

    /// <summary>Penalty multiplier at 50% utilisation.</summary>
    public double PenaltyAt50Percent { get; set; } = 1.25;

    /// <summary>Penalty multiplier below the minimum acceptable ratio.</summary>
    public double PenaltyBelowMinimum { get; set; } = 1.5;

    /// <summary>
    /// Below this ratio the penalty is held at <see cref="PenaltyBelowMinimum"/>.
    /// </summary>
    public double MinimumAcceptableRatio { get; set; } = 0.3;

    /// <summary>
    /// Master switch for the carbon/cost penalty. When false, the multiplier is
    /// neutral (1.0) for every element.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Right-sizing recommendation switch. Default false (opt-in).
    /// </summary>
    public bool RightSizingEnabled { get; set; } = false;

    /// <summary>
    /// When true, the carbon of a recommended section is recalculated rather than
    /// scaled linearly from the source element.
    /// </summary>
    public bool RightSizingIncludeCarbon { get; set; } = false;

    /// <summary>
    /// Reserved for element-type gating (e.g. columns / beams only).
    /// </summary>
    public bool ApplyOnlyToStructuralElements { get; set; } = true;

    /// <summary>
    /// True when the ordering constraints hold so the penalty curve is well-defined:
    /// 0 &lt; optimal min &lt; optimal max ≤ 1.0.
    /// </summary>
    public bool HasValidRange =>
        OptimalCapacityRatioMin > 0
        && OptimalCapacityRatioMin < OptimalCapacityRatio
        && OptimalCapacityRatio <= 1.0;

    /// <summary>
    /// Structural-efficiency carbon penalty multiplier for a given capacity ratio.
    /// Piecewise-linear through 0, MinimumAcceptableRatio, 50% and OptimalCapacityRatioMin;
    /// held at <see cref="PenaltyAtOptimal"/> above that.
    /// Returns 1.0 when <see cref="Enabled"/> is false or the ratio is negative.
    /// </summary>
    public double CalculatePenaltyMultiplier(double capacityRatio)
    {
        // A negative ratio is treated as no data and gets the neutral multiplier, not
        // PenaltyBelowMinimum.
        if (!Enabled || capacityRatio < 0)
            return 1.0;

        // Knots must be in ascending X order for the interpolation to be piecewise-linear. With
        // defaults they are 0, 0.3, 0.5, 0.8, which requires MinimumAcceptableRatio ≤ 0.5 ≤
        // OptimalCapacityRatioMin. The (0, PenaltyBelowMinimum) anchor repeats the held value, so
        // 0..0.3 stays flat at 1.5.
        var knots = new (double X, double Y)[]
        {
            (0.0, PenaltyBelowMinimum),          // anchor below the lower clamp
            (MinimumAcceptableRatio, PenaltyBelowMinimum),
            (0.5, PenaltyAt50Percent),
            (OptimalCapacityRatioMin, PenaltyAtOptimal),
        };

        // Worked with defaults: 0.4 → 1.5 + (1.25 − 1.5) × 0.5 = 1.375, and 0.65 → 1.25 + (1.0 −
        // 1.25) × 0.5 = 1.125. Any ratio from 0.8 up, including overstressed ratios above 1.0,
        // gets PenaltyAtOptimal.
        return InterpolateKnots(knots, capacityRatio);
    }

    /// <summary>
    /// Linear interpolation over knots sorted by X. Inputs outside the first or last knot are
    /// clamped to that knot's Y, never extrapolated.
    /// </summary>
    private static double InterpolateKnots((double X, double Y)[] knots, double x)
    {
        var last = knots.Length - 1;
        if (x <= knots[0].X) return knots[0].Y;
        if (x >= knots[last].X) return knots[last].Y;

        for (var i = 1; i <= last; i++)
        {
            var (xi, yi) = knots[i];
            if (x <= xi)
            {
                var (x0, y0) = knots[i - 1];
                var span = xi - x0;
                // A zero or negative span (coincident knots, e.g. MinimumAcceptableRatio set to
                // 0.5) returns the right-hand value rather than dividing by zero.
                if (span <= 0) return yi;
                var t = (x - x0) / span;
                return y0 + (yi - y0) * t;
            }
        }
        // Every path must return. After the two bounds checks the loop always returns at or before
        // the last knot, so this is only a fallback.
        return knots[last].Y;
    }

    /// <summary>
    /// Capacity-utilisation grade used for colour coding. At or above
    /// <see cref="OptimalCapacityRatio"/> the grade rises through the overstress shades in
    /// steps of 0.2; the optimal band [<see cref="OptimalCapacityRatioMin"/>,
    /// <see cref="OptimalCapacityRatio"/>) splits at its midpoint; below it the ratio relative
    /// to OptimalCapacityRatioMin is banded at 15 %, 45 % and 75 %.
    /// A negative ratio maps to <see cref="CapacityUtilizationGrade.SeverelyUnderutilised"/>.
    /// </summary>
    public CapacityUtilizationGrade GetColorGrade(double capacityRatio)
    {
        // Negative ratios are graded as the lowest utilisation, matching the neutral treatment in
        // the penalty, not an error grade.
        if (capacityRatio < 0.0) return CapacityUtilizationGrade.SeverelyUnderutilised;

        var minR = OptimalCapacityRatioMin;  // lower edge of the optimal band (0.8 by default)
        var maxR = OptimalCapacityRatio;     // upper edge of the optimal band (1.0 by default)

        // At or above full capacity ⇒ overstress grades (+20 %, +40 %, beyond).
        if (capacityRatio >= maxR)
        {
            // Defaults give 1.0 to 1.2 ApproachingLimit, 1.2 to 1.4 Overstressed, 1.4 and above
            // Critical. A ratio of exactly 1.0 lands here, not in the optimal band, because that
            // band is half-open.
            if (capacityRatio < maxR + 0.2) return CapacityUtilizationGrade.ApproachingLimit;
            if (capacityRatio < maxR + 0.4) return CapacityUtilizationGrade.Overstressed;
            return CapacityUtilizationGrade.Critical;
        }

        // Optimal band [minR, maxR) splits at its midpoint into two grades of equal width.
        // A collapsed band (minR == maxR) returns Optimal.
        if (capacityRatio >= minR)
        {
            var span = maxR - minR;
            // Guards a collapsed band. The half-width comparison below would otherwise always be
            // false.
            if (span <= 0.0) return CapacityUtilizationGrade.Optimal;
            // With defaults the midpoint is 0.9: 0.85 grades ApproachingOptimal and 0.9 or 0.95 grades
            // Optimal.
            return capacityRatio - minR < span * 0.5
                ? CapacityUtilizationGrade.ApproachingOptimal // lower half of the optimal band
                : CapacityUtilizationGrade.Optimal;           // upper half of the optimal band
        }

        // Below the optimal band: four grades by the fraction of minR reached.
        if (minR <= 0.0) return CapacityUtilizationGrade.SeverelyUnderutilised;
        var ratio = capacityRatio / minR;   // 0..1 fraction of the path to minR
        // With minR 0.8 the absolute cut-offs are 0.12, 0.36 and 0.6. For example, 0.2 gives 0.25
        // of the way and grades VeryUnderutilised.
        if (ratio < 0.15) return CapacityUtilizationGrade.SeverelyUnderutilised;
        if (ratio < 0.45) return CapacityUtilizationGrade.VeryUnderutilised;
        if (ratio < 0.75) return CapacityUtilizationGrade.Underutilised;
        return CapacityUtilizationGrade.SlightlyUnderutilised;
    }
}
