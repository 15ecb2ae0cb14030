/*
 * Builds a readable explanation for one proposed mapping. The entry point picks a sentence builder
 * by the candidate's goal, then adds an optional leading warning and a trailing grade note. Every
 * piece passes through Join, so absent optional sentences simply disappear.
 */
using System;
using System.Globalization;

namespace BrasaVan.AI.Mapping
{
    // One sentence trail for every proposed mapping: what the row records now,
    // what it would become, and why this record was chosen.
    public static class MappingProposalReasoning
    {
        /// <summary>
        /// Used by Score, Number and Signed, so decimal and group separators are the same on every
        /// machine.
        /// </summary>
        static readonly CultureInfo Ci = CultureInfo.InvariantCulture;

        public static string For(MappingRowFacts row, MappingCandidate c, string loweredProperty = null, bool gradeNotStated = false)
        {
            string head;
            switch (c.Goal)
            {
                case MappingGoal.LowerCarbon: head = LowerCarbon(row, c); break;
                case MappingGoal.LowerCost: head = LowerCost(row, c); break;
                // Any other goal falls back to the plain now/proposed text, with no factors or
                // costs.
                default: head = Gap(row, c); break;
            }
            return Join(
                string.IsNullOrWhiteSpace(loweredProperty)
                    ? null
                    : "Warning: this record has a lower " + loweredProperty + ". Changing it is a design decision for the engineer, not a mapping fix.",
                head,
                gradeNotStated
                    ? "The proposed record states no strength class or grade, so it cannot be compared with the current one."
                    : null);
        }

        /// <summary>
        /// A blank current record reads "Now: no record." rather than an empty name followed by
        /// parentheses.
        /// </summary>
        static string Gap(MappingRowFacts row, MappingCandidate c) => Join(
            string.IsNullOrWhiteSpace(row.Record) ? "Now: no record." : "Now: " + Record(row.Record, row.Database) + ".",
            "Proposed: " + Record(c.Record, c.Database, c.RecordId) + ", match score " + Score(c) + ".",
            c.Notes);

        /// <summary>
        /// A null carbon change means the row has no quantity in the candidate's unit. A null cost
        /// change means the record leaves cost as it is.
        /// </summary>
        static string LowerCarbon(MappingRowFacts row, MappingCandidate c) => Join(
            "Now: " + Record(row.Record, row.Database) + ", " + Number(row.NowFactor) + " " + row.Unit + ".",
            "Proposed: " + Record(c.Record, c.Database, c.RecordId) + ", " + Number(c.Factor) + " " + c.Unit + ", match score " + Score(c) + ".",
            c.CarbonChangeKg.HasValue ? "Carbon of this row: " + Signed(c.CarbonChangeKg.Value) + " kgCO2e (" + Percent(row.NowFactor, c.Factor) + ")." : "Carbon change not available: the row has no quantity in this unit.",
            c.CostChangeEur.HasValue ? "Cost of this row: " + Signed(c.CostChangeEur.Value) + " EUR." : "Cost: not changed by this record.",
            c.Notes);

        /// <summary>
        /// The text always states that carbon is unchanged, because this path only swaps the cost
        /// product.
        /// </summary>
        static string LowerCost(MappingRowFacts row, MappingCandidate c) => Join(
            "Now: " + Product(row.NowCostProduct, row.NowCostSource) + ", " + Number(row.NowCostEurPerM3) + " EUR/m3.",
            "Proposed: " + Product(c.CostProduct, c.CostSource) + ", " + Number(c.CostEurPerM3) + " EUR/m3, match score " + Score(c) + ".",
            c.CostChangeEur.HasValue ? "Cost of this row: " + Signed(c.CostChangeEur.Value) + " EUR." : "Cost change not available: the row has no volume.",
            "Carbon: not changed by this product.",
            c.Notes);

        static string Record(string name, string database, string id = null)
            => name + " (" + database + (string.IsNullOrWhiteSpace(id) ? "" : ", id " + id) + ")";

        static string Product(string name, string source) => string.IsNullOrWhiteSpace(name) ? "no product" : name + " (" + source + ")";
        static string Score(MappingCandidate c) => c.Score.ToString("0.00", Ci);
        /// <summary>
        /// Prints up to four decimals and drops trailing zeros, so 0.12500 prints as 0.125.
        /// </summary>
        static string Number(double v) => v.ToString("0.####", Ci);
        /// <summary>
        /// Rounds to whole units and adds "+" only for positive values: 1234.6 gives +1,235 and
        /// -40.2 gives -40.
        /// </summary>
        static string Signed(double v) => (v > 0 ? "+" : "") + Math.Round(v, 0).ToString("N0", Ci);
        /// <summary>
        /// Computes the relative change against the current factor, so now 2.0 and new 1.5 gives
        /// -25%. A current factor of zero or less yields "from no value" instead of dividing by it.
        /// </summary>
        static string Percent(double nowFactor, double newFactor) => nowFactor > 0
            ? string.Format("{0:+0;-0;0}%", (newFactor - nowFactor) / nowFactor * 100d)
            : "from no value";
        /// <summary>
        /// Null or blank parts are dropped before joining, so missing sentences leave no double
        /// spaces.
        /// </summary>
        static string Join(params string[] parts) => string.Join(" ", Array.FindAll(parts, p => !string.IsNullOrWhiteSpace(p)));
    }
}
