/*
 * Holds one layout finding: severity, code, member tag and message; the factories build errors,
 * the default severity, or warnings.
 */
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Validation
{
    public sealed class LayoutViolation
    {
        public string Severity { get; set; } = "error";
        public string Code { get; set; } = "";
        public string Member { get; set; } = "";
        public string Message { get; set; } = "";

        internal static LayoutViolation Error(string code, string member, string message)
            => new LayoutViolation { Code = code, Member = member, Message = message };

        internal static LayoutViolation Warning(string code, string member, string message)
            => new LayoutViolation { Severity = "warning", Code = code, Member = member, Message = message };

        /// <summary>
        /// Formats as "[warning] CODE C1: text".
        /// </summary>
        public override string ToString() => "[" + Severity + "] " + Code + " " + Member + ": " + Message;
    }
}
