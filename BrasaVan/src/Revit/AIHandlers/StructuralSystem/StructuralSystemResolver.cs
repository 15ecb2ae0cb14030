using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using BrasaVan.StructuralAnalysis.Core.Layout;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Systems;

namespace BrasaVan.Revit.AIHandlers.StructuralSystem
{
    /// <summary>
    /// Shared plumbing for the structural-system tools: resolvers that turn the
    /// AI's string arguments into core types, and a Revit ElementId.
    /// </summary>
    internal static class StructuralSystemResolver
    {
        /// <summary>Resolve a catalog system by name. Returns false with an error string.</summary>
        public static bool TryResolve(string systemName, StructuralGrid grid, double? targetSpanM,
            out StructuralSystemType type, out double estDepthM, out string error)
        {
            type = default;
            estDepthM = 0;
            error = "";

            if (string.IsNullOrWhiteSpace(systemName))
            {
                error = "No system specified. Pass one of the catalog 'system' values.";
                return false;
            }
            // The match ignores case. Enum.TryParse also accepts numeric strings, even ones that
            // match no defined member.
            if (!Enum.TryParse(systemName, true, out type))
            {
                error = $"Unknown system '{systemName}'.";
                return false;
            }
            // An out parameter cannot be captured in a lambda, so the predicate uses this copy.
            var resolved = type;

            // Depth = span / depth_ratio (override > grid); without a ratio, span / 25 with a 0.2 m floor.
            var spec = StructuralSystemCatalog.Default.FirstOrDefault(s => s.Type == resolved);
            double span = targetSpanM ?? SystemRecommender.GoverningSpan(grid);
            // A span of zero or less falls back to the grid's max span, else to 6.0 m.
            if (span <= 0) span = grid.MaxSpan > 0 ? grid.MaxSpan : 6.0;
            // With no depth ratio, a 7.5 m span gives 0.3 m. A 4 m span gives 0.16, which is
            // raised to the 0.2 m floor.
            estDepthM = spec != null && spec.DepthRatio > 0 ? span / spec.DepthRatio : Math.Max(0.2, span / 25.0);

            return true;
        }

        /// <summary>Parse the AI's member references into PlacedMember (delegates to the core).</summary>
        public static List<PlacedMember> ParseMembers(Newtonsoft.Json.Linq.JToken membersToken, out string error)
            => MemberInput.ParseMembers(membersToken, out error);

        /// <summary>ElementId from a raw int64.</summary>
        public static ElementId ToElementId(long raw)
        {
            return new ElementId(raw);
        }
    }
}
