/*
 * Holds one row of a section shape table: its designation and family, optional dimensions and
 * area, and source and note text.
 */
namespace BrasaVan.StructuralAnalysis.Integrations
{
    /// <summary>One section shape row.</summary>
    public sealed class SectionRow
    {
        public string Designation { get; set; } = "";
        public string Family { get; set; } = "";
        /// <summary>
        /// Nullable dimensions let a missing value stay null, apart from zero.
        /// </summary>
        public double? H { get; set; }
        public double? B { get; set; }
        public double? Tw { get; set; }
        public double? Tf { get; set; }
        public double? R { get; set; }
        public double? A { get; set; }
        public string Source { get; set; } = "";
        /// <summary>
        /// Note alone starts null; the other text properties start empty.
        /// </summary>
        public string Note { get; set; }
    }
}
