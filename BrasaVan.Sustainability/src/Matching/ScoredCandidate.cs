using System;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Contracts.Units;

namespace BrasaVan.Sustainability.Matching
{
    /// <summary>
    /// One candidate record as scored for a query: how well it fits the material, how good its data is, and the
    /// composite, kept separately so the trade-off can be read back.
    /// </summary>
    public sealed class ScoredCandidate
    {
        /// <summary>
        /// The review's excluded-record reason is quoted from ExclusionReason; the alternatives'
        /// warning counts only exclusions that carry one.
        /// </summary>
        public MaterialData Candidate { get; set; }

        /// <summary>True when the candidate was removed by a hard gate; the reason is in <see cref="ExclusionReason"/> and the candidate is never chosen, only reported.</summary>
        public bool Excluded { get; set; }
        public string ExclusionReason { get; set; }

        /// <summary>How well the record's attributes (grade, class, unit) fit the material. 0..1.</summary>
        public double Attribute { get; set; }

        /// <summary>The name as a plain string similarity, 0 to 1.</summary>
        public double Lexical { get; set; }

        /// <summary>The data-quality tier of the record, 0..1.</summary>
        public double Tier { get; set; }

        /// <summary>Whether the record is counted in the unit the material is measured in; null when not known.</summary>
        public bool? InPreferredUnit { get; set; }

        /// <summary>
        /// Whether the record names the product the material states. Null when the material states no product.
        /// </summary>
        public bool? CoversStatedProduct { get; set; }

        /// <summary>
        /// The composite of fit and data-quality tier that ranks candidates; reviews compare
        /// against it while reporting Fit.
        /// </summary>
        public double Score { get; set; }

        /// <summary>The fit component of the score, without the data-quality tier, for every candidate, excluded ones included although they are never chosen.</summary>
        public double Fit { get; set; }

        /// <summary>True when the candidate was ruled out by the material's structural form rather than merely scored lower.</summary>
        internal bool FormGated { get; set; }

        /// <summary>The <see cref="Lexical"/> value the candidate had before the form gate applied.</summary>
        internal double FormGatedScore { get; set; }
    }
}
