/*
 * A plain mutable container: the collections start empty, the strategy strings start null, and any
 * setter can replace them.
 */
using System;
using System.Collections.Generic;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Layout
{
    /// <summary>
    /// Holds previously generated placements and reuse tracking.
    /// </summary>
    public sealed class LayoutMemory
    {
        public List<PlacedMember> Previous { get; set; } = new List<PlacedMember>();
        public List<PlacedMember> Suppressed { get; set; } = new List<PlacedMember>();
        /// <summary>
        /// Tags that differ only in letter case count as the same entry.
        /// </summary>
        public HashSet<string> UsedTags { get; set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public string Strategy { get; set; }
        public string StrategyModel { get; set; }
    }
}
