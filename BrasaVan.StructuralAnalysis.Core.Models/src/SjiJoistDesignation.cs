using System.Text.RegularExpressions;

namespace BrasaVan.StructuralAnalysis.Core.Models
{
    /// <summary>
    /// Steel Joist Institute designations embedded in Revit/IFC element names,
    /// e.g. "20LH06", "18K2".
    /// </summary>
    public static class SjiJoistDesignation
    {
        /// <summary>
        /// Needs a word boundary on both sides, so "20LH06" and "18k2" match but "W18K2" and
        /// "18K2A" do not.
        /// </summary>
        public static readonly Regex Pattern = new Regex(
            @"\b(\d+)(K|LH|DLH)(\d+)\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static bool IsJoistName(string name) =>
            !string.IsNullOrWhiteSpace(name) && Pattern.IsMatch(name);
    }
}
