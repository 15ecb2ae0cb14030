using System.Collections.Generic;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.WPF.Views
{
    /// <summary>The handful of counts the interoperabilityStudyPanel review section shows.</summary>
    public sealed class StructuralReviewSummary
    {
        public string ProjectName { get; set; }
        public int MemberCount { get; set; }
        public int PlateCount { get; set; }

        /// <summary>The structural-similarity gate's waived elements, when the audit gave a reason per element.</summary>
        public List<FlaggedElementRef> NonStructuralExcludedElements { get; set; }
            = new List<FlaggedElementRef>();
        /// <summary>
        /// This is set independently of the list above, which is filled only when the audit gave
        /// per-element reasons, so the two need not agree.
        /// </summary>
        public int NonStructuralExcludedCount { get; set; }

        /// <summary>Elements carrying a structurally-similar but non-canonical material (a labelling audit).</summary>
        public List<FlaggedElementRef> DefaultMaterialElements { get; set; }
            = new List<FlaggedElementRef>();
        /// <summary>
        /// This is likewise set apart from its list, and both lists start empty rather than null.
        /// </summary>
        public int DefaultMaterialElementCount { get; set; }
    }
}
